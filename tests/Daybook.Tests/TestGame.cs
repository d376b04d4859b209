/*
 * Sets the game's static manager instances, the persistent data path and Console output before any
 * plug-in exists, so a test can configure more managers and then call Start. Dawn, Frames and the
 * save and quit calls on the game classes then drive the plug-in, and Days and Latest read back
 * what its journal wrote. Dispose resets UnityHost, nulls every manager instance the tests assign,
 * clears saved files, replaces the keyboard, restores Console and deletes the data folder.
 */
using System;
using System.IO;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// The tests share the game's static managers, Unity's scene and Harmony patches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daybook.Tests
{
    /// <summary>
    /// One game per test: its own data folder, the managers with Wood 100 and Stone 50 (materials)
    /// and Berries (food), and a 1920x1080 canvas holding the header, PanelResources and Wood/Amount.
    /// Dispose tears the scene down, clears the managers and deletes the folder.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        /// <summary>
        /// A unique temp path per game, so the day files of different tests never mix.
        /// </summary>
        internal readonly string Data = Path.Combine(Path.GetTempPath(), "daybook-tests-" + Guid.NewGuid().ToString("N"));
        internal readonly Guid Run = Guid.NewGuid();
        internal readonly ResourceManager Kingdom = new ResourceManager();
        internal readonly RaceManager Race = new RaceManager { Race = SuperFantasyKingdom.Race.Elves };
        internal readonly RectTransform Canvas, Resources;
        /// <summary>
        /// Log collects Console output; PluginTests looks in it for the ready message.
        /// </summary>
        internal readonly StringWriter Log = new StringWriter();
        internal DaybookPlugin Plugin;
        /// <summary>
        /// The original Console writer is kept so Dispose can restore it.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        internal TestGame()
        {
            // Set before Start, so the plug-in writes under Data.
            Application.persistentDataPath = Data;
            Console.SetOut(Log);
            ResourceManager.Instance = Kingdom;
            RaceManager.Instance = Race;
            CityManager.Instance = new CityManager();
            GameManager.Instance = new GameManager();
            DaytimeManager.Instance = new DaytimeManager();
            SettingsManager.Instance = new SettingsManager();
            UIManager.Instance = new UIManager();
            // GameDataManager gets the same run id that Folder and the save identities use.
            GameDataManager.Instance = new GameDataManager(Run.ToString());
            Race.MainResources.Add(Stock(ResourceType.Wood));
            Race.MainResources.Add(Stock(ResourceType.Stone));
            // Stock returns the ResourceData, so isFood is set on the stored entry.
            Stock(ResourceType.Berries).isFood = true;
            Kingdom.Foods.Add(ResourceType.Berries);
            // Amounts are added only after the stocks are registered, giving wood 100 and stone 50
            // at the first dawn.
            Kingdom.AddResource(ResourceType.Wood, 100);
            Kingdom.AddResource(ResourceType.Stone, 50);

            Canvas = Ui("Canvas", null, typeof(UnityEngine.Canvas));
            Canvas.sizeDelta = new Vector2(1920, 1080);
            // PanelResources sits under a UIHeader object; HudTests expects the panel to attach
            // directly to it.
            Resources = Ui("PanelResources", Ui("Header", Canvas, typeof(UIHeader)), typeof(Image));
            Ui("Amount", Ui("Wood", Resources), typeof(Text));
        }

        /// <summary>
        /// Stock replaces any earlier entry for the type and uses the enum name as both name and
        /// title.
        /// </summary>
        internal ResourceData Stock(ResourceType type) =>
            Race.Data[type] = new ResourceData { type = type, name = type.ToString(), stringTitle = type.ToString() };

        internal static RectTransform Ui(string name, Transform parent, params Type[] parts)
        {
            // Every element gets a RectTransform first, followed by any extra component types
            // passed in.
            var item = new GameObject(name, new[] { typeof(RectTransform) }.Concat(parts).ToArray());
            // Passing false keeps the local position, rotation and scale instead of the world
            // ones.
            item.transform.SetParent(parent, false);
            return (RectTransform)item.transform;
        }

        internal DaybookPlugin Start() => Plugin = new GameObject("BepInEx").AddComponent<DaybookPlugin>();
        internal void Dawn(int day) => DaytimeManager.Instance.StartMorning(day);
        /// <summary>
        /// One 0.25-second frame runs per started quarter: 0.25 gives 1, 0.5 gives 2, 1.75 gives 7,
        /// and 0 gives none. The 1e-4 margin stops float drift from adding a frame.
        /// </summary>
        internal static void Frames(float seconds) { for (float t = 0; t < seconds - 1e-4f; t += 0.25f) UnityHost.Frame(0.25f); }

        /// <summary>
        /// The path is Data/Daybook/1/race number/run id without dashes.
        /// </summary>
        internal string Folder => Path.Combine(Data, "Daybook", "1", ((int)Race.Race).ToString(), Run.ToString("N"));
        /// <summary>
        /// Files are sorted by ordinal name, and Latest takes the last one. The Journal here is
        /// used only to read them.
        /// </summary>
        internal DayRecord[] Days() => Directory.GetFiles(Folder, "day-*.json").OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => new Journal(Data, 0, 0, Run).Read(p)).ToArray();
        internal Balance Latest(ResourceType type) => Days().Last().Rows[(int)type];

        /// <summary>
        /// FindObjectOfType skips inactive objects, so Panel is null while the panel is hidden.
        /// </summary>
        internal static DaybookPanel Panel => UnityEngine.Object.FindObjectOfType<DaybookPanel>();
        /// <summary>
        /// The null-conditional gives a null Text for a missing path instead of throwing.
        /// </summary>
        internal static Text Cell(string path) => Panel.transform.Find(path)?.GetComponent<Text>();
        /// <summary>The book's caption: the label created with empty text.</summary>
        internal static string Caption => Cell("Daily ledger/").text;

        public void Dispose()
        {
            // UnityHost is reset before the managers are nulled.
            UnityHost.Reset();
            ResourceManager.Instance = null; RaceManager.Instance = null; CityManager.Instance = null;
            GameManager.Instance = null; DaytimeManager.Instance = null; SettingsManager.Instance = null;
            UIManager.Instance = null; GameDataManager.Instance = null; FaithManager.Instance = null;
            PauseMenuManger.Instance = null; GamepadManager.Instance = null; OverlayManager.Instance = null;
            TooltipManager.Instance = null;
            SaveManager.Files.Clear();
            // A new keyboard keeps key state from one test out of the next.
            Keyboard.current = new Keyboard();
            Console.SetOut(console);
            // The folder may never have been created if nothing was written.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }
    }
}
