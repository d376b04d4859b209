// Stand-in for Unity's UnityEngine core types: only the members the Daybook plug-in, the example
// host and the tests call. There is no renderer: geometry is plain 2D boxes with position and
// scale, no rotation.
//
// Unity's host duties live in UnityHost:
//   UnityHost.Frame(seconds)  advances Time.unscaledTime, runs LateUpdate on active behaviours,
//                             raises Canvas.willRenderCanvases, clears the keys pressed this
//                             frame, then carries out the Destroy calls made during the frame.
//   UnityHost.Quit()          raises OnApplicationQuit on every live behaviour.
//   UnityHost.Reset()         destroys every object at once (OnDisable, OnDestroy) and sets the
//                             clock back to 0, for a clean scene between tests.
// AddComponent runs Awake then OnEnable, SetActive runs OnEnable/OnDisable down the hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace UnityEngine
{
    public static class UnityHost
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        private static readonly List<Object> doomed = new List<Object>();

        public static void Frame(float seconds = 1f / 60f)
        {
            Time.unscaledTime += seconds;
            // Only LateUpdate runs each frame. Unlike Unity, this host never calls Update,
            // FixedUpdate or Start on any behaviour.
            foreach (MonoBehaviour behaviour in Live().ToList())
                if (behaviour.isActiveAndEnabled) behaviour.Call("LateUpdate");
            Canvas.RaiseWillRender();
            InputSystem.ButtonControl.EndFrame();
            List<Object> pending = doomed.ToList();
            doomed.Clear();
            foreach (Object target in pending) DestroyNow(target);
        }

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Live().ToList()) behaviour.Call("OnApplicationQuit");
        }

        public static void Reset()
        {
            foreach (GameObject root in Scene.Where(o => o.transform.parent == null).ToList()) DestroyNow(root);
            doomed.Clear();
            Time.unscaledTime = 0f;
            InputSystem.ButtonControl.EndFrame();
        }

        private static IEnumerable<MonoBehaviour> Live() =>
            Scene.SelectMany(o => o.components).OfType<MonoBehaviour>();

        internal static void Defer(Object target) { if (!doomed.Contains(target)) doomed.Add(target); }

        private static void DestroyNow(Object target)
        {
            if (target == null) return;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) DestroyNow(component);
                gameObject.transform.SetParent(null);
                Scene.Remove(gameObject);
                gameObject.destroyed = true;
                return;
            }
            if (target is Component part)
            {
                if (part is Behaviour behaviour) { behaviour.destroying = true; behaviour.Sync(); }
                if (part is MonoBehaviour mono && mono.awake) mono.Call("OnDestroy");
                part.gameObject.components.Remove(part);
            }
            target.destroyed = true;
        }
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        /// <summary>Like Unity, destruction happens at the end of the current frame.</summary>
        public static void Destroy(Object target) { if (target != null) UnityHost.Defer(target); }

        public static T FindObjectOfType<T>() where T : Object =>
            UnityHost.Scene.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components).OfType<T>().FirstOrDefault();

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            UnityHost.Scene.Add(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform)))
                AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour mono && activeInHierarchy) mono.Wake();
            if (component is Behaviour behaviour) behaviour.Sync();
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Refresh();
        }

        internal void Refresh()
        {
            if (activeInHierarchy)
                foreach (MonoBehaviour mono in components.OfType<MonoBehaviour>().ToList()) mono.Wake();
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToList()) behaviour.Sync();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Refresh();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Components on inactive objects are returned too. Unity's overload without
        /// includeInactive looks only at active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 local;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get => local; set => local = value; }

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.Refresh();
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>Finds a child by name, or a descendant by a path such as "Wood/Amount".</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point);
        public Vector3 TransformVector(Vector3 vector) => Vector3.Scale(lossyScale, vector);
        public Vector3 InverseTransformPoint(Vector3 point) => InverseTransformVector(point - position);
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 s = lossyScale;
            return new Vector3(vector.x / s.x, vector.y / s.y, s.z == 0 ? 0 : vector.z / s.z);
        }
    }

    /// <summary>
    /// Unity's anchor model: the rect's size is the parent's size times the anchor span plus
    /// sizeDelta, and its pivot sits anchoredPosition away from the pivot-weighted anchor point.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float depth;

        private RectTransform Frame => parent as RectTransform;
        private Vector2 Anchor => Frame == null ? Vector2.zero :
            Frame.rect.position + Vector2.Scale(Frame.rect.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));

        public override Vector3 localPosition
        {
            get { Vector2 p = Anchor + anchoredPosition; return new Vector3(p.x, p.y, depth); }
            set { anchoredPosition = (Vector2)value - Anchor; depth = value.z; }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + (Frame == null ? Vector2.zero : Vector2.Scale(Frame.rect.size, anchorMax - anchorMin));
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        internal bool live, destroying;
        public bool enabled { get => on; set { on = value; Sync(); } }
        public bool isActiveAndEnabled => live;

        internal void Sync()
        {
            bool want = on && !destroying && gameObject.activeInHierarchy && (!(this is MonoBehaviour m) || m.awake);
            if (want == live) return;
            live = want;
            if (this is MonoBehaviour mono) mono.Call(want ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Call("Awake");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs a Unity message such as "Awake" (private or public, on this class or a base).</summary>
        internal void Call(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out MethodInfo found))
            {
                for (Type type = GetType(); found == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    found = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), message)] = found;
            }
            // An exception thrown by a message reaches the caller of Call, so it stops Frame,
            // AddComponent or SetActive midway. Unity logs such an exception and carries on with
            // the next object.
            try { found?.Invoke(this, null); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform at = transform.parent; at != null; at = at.parent)
                    root = at.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public class Sprite : Object { }
    public class Font : Object { }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>
    /// Advances only when UnityHost.Frame adds its seconds. Unity's unscaledTime follows real time
    /// since startup.
    /// </summary>
    public static class Time { public static float unscaledTime { get; internal set; } }

    /// <summary>
    /// Settable and "." by default, unlike Unity, where persistentDataPath is read-only and set by
    /// the platform.
    /// </summary>
    public static class Application { public static string persistentDataPath { get; set; } = "."; }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 right => new Vector2(1, 0);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) { Vector3 d = a - b; return d.x * d.x + d.y * d.y + d.z * d.z < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        /// <summary>
        /// Channels are not clamped here before the byte cast. Unity clamps each channel to 0..1
        /// before scaling, so a red of 1.2 gives 255 there.
        /// </summary>
        public static implicit operator Color32(Color c) =>
            new Color32((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    /// <summary>A small reader for flat JSON objects: fills public string, number and bool fields by name.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Reads only a flat object into public fields. Unlike Unity's JsonUtility, it does not
        /// handle nested objects, arrays or private [SerializeField] fields.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            object target = Activator.CreateInstance(typeof(T), true);
            int at = 0;
            Expect(json, ref at, '{');
            while (Skip(json, ref at) != '}')
            {
                string key = ReadString(json, ref at);
                Expect(json, ref at, ':');
                object value = Skip(json, ref at) == '"' ? ReadString(json, ref at) : ReadBare(json, ref at);
                FieldInfo field = typeof(T).GetField(key, BindingFlags.Instance | BindingFlags.Public);
                if (field != null && value != null)
                    field.SetValue(target, value is string s && field.FieldType == typeof(string) ? s :
                        Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
                if (Skip(json, ref at) == ',') at++;
            }
            return (T)target;
        }

        private static char Skip(string s, ref int at)
        {
            while (at < s.Length && char.IsWhiteSpace(s[at])) at++;
            if (at >= s.Length) throw new ArgumentException("JSON ended early.");
            return s[at];
        }

        private static void Expect(string s, ref int at, char c)
        {
            if (Skip(s, ref at) != c) throw new ArgumentException($"JSON parse error: expected '{c}' at {at}.");
            at++;
        }

        private static string ReadString(string s, ref int at)
        {
            Expect(s, ref at, '"');
            var text = new StringBuilder();
            for (char c; (c = s[at++]) != '"';)
            {
                if (c != '\\') { text.Append(c); continue; }
                c = s[at++];
                if (c == 'u') { text.Append((char)Convert.ToInt32(s.Substring(at, 4), 16)); at += 4; }
                else text.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c);
            }
            return text.ToString();
        }

        private static object ReadBare(string s, ref int at)
        {
            int start = at;
            while (at < s.Length && s[at] != ',' && s[at] != '}' && !char.IsWhiteSpace(s[at])) at++;
            string word = s.Substring(start, at - start);
            if (word == "null") return null;
            if (word == "true" || word == "false") return word == "true";
            return double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
