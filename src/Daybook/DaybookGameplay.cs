/*
 * Adds a ledger panel under the header's resource panel and lets a gamepad page through older day
 * records. ControllerLedger holds the input action paths and Harmony prefixes that take over the
 * game's PauseToggle and ChangeGameSpeed presses when Plugin.CanPageWithController allows it,
 * turning them into PageHistory(1) or PageHistory(-1); it also finds button sprites for the
 * on-screen hints. DaybookPanel is built by Attach, which copies the resource panel's font and
 * backing image and then builds a compact net strip and a detailed book of rows. SelectRows
 * rebuilds the rows when the ledger revision or chosen record changes, SyncView switches and fits
 * the view, Refresh repaints cell text, and UpdateControllerHints shows the Older and Newer hints.
 * Before each canvas render, PlaceTooltip hides the panel while an overlay covers it.
 */
using System.Collections.Generic;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Daybook {
    /// <summary>
    /// Plugin must be assigned for any press to be captured; while it is null every prefix below
    /// lets the game's own handler run.
    /// </summary>
    internal static class ControllerLedger {
        internal const string Details = "Game/WorkerMenu";
        internal const string Older = "Game/PauseToggle";
        internal const string Newer = "Game/ChangeGameSpeed";
        internal static DaybookPlugin Plugin;

        /// <summary>
        /// Returns null unless a GamepadManager exists and reports a gamepad in use, so keyboard
        /// play never gets a player to draw hints for.
        /// </summary>
        internal static PlayerInput ActivePlayer() {
            GamepadManager gamepad = GamepadManager.Instance;
            return gamepad == null || !gamepad.IsGamepadInUse() ? null : gamepad.GetPlayerInput();
        }

        /// <summary>
        /// Looks the action up without throwing, then takes the first of its controls that belongs
        /// to a Gamepad and has a binding index, so keyboard bindings are never used for the glyph.
        /// A missing, disabled or keyboard-only action returns null with an empty binding name. The
        /// sprite can still be null after a binding is found, and the caller then falls back to
        /// bindingName as text.
        /// </summary>
        internal static Sprite Glyph(PlayerInput player, string actionPath, out string bindingName) {
            InputAction action =
                player.actions.FindAction(actionPath, false);
            bindingName = "";
            if (action == null || !action.enabled) return null;

            int index = -1;
            foreach (InputControl control in action.controls) {
                if (control.device is Gamepad) {
                    index = action.GetBindingIndexForControl(control);
                    if (index >= 0) break;
                }
            }
            if (index < 0) return null;

            bindingName = action.GetBindingDisplayString(index);
            InputBinding binding = action.bindings[index];
            string path = binding.effectivePath;
            // Bindings with processors get a separate prompt key, so GetButtonPrompt can return a
            // different sprite for them than for the plain path.
            if (!string.IsNullOrEmpty(binding.effectiveProcessors)) path += "Processor";
            return GamepadManager.Instance.GetButtonPrompt(path);
        }

        /// <summary>
        /// Only the performed phase of a gamepad press counts, so started and canceled callbacks
        /// and keyboard presses always reach the game unchanged.
        /// </summary>
        private static bool Captures(InputAction.CallbackContext context) {
            return context.performed && context.control?.device is Gamepad &&
                Plugin != null && Plugin.CanPageWithController();
        }

        /// <summary>
        /// Returning false skips the game's PauseToggle handler, so a captured press pages one
        /// record older instead; __0 binds the handler's first argument by position.
        /// </summary>
        [HarmonyPatch(typeof(GameInputManager), "PauseToggle")]
        internal static class OlderAction {
            private static bool Prefix(InputAction.CallbackContext __0) {
                if (!Captures(__0)) return true;
                Plugin.PageHistory(1);
                return false;
            }
        }

        /// <summary>
        /// Same capture rule as OlderAction, but on TimeButton, paging one record newer.
        /// </summary>
        [HarmonyPatch(typeof(GameInputManager), "TimeButton")]
        internal static class NewerAction {
            private static bool Prefix(InputAction.CallbackContext __0) {
                if (!Captures(__0)) return true;
                Plugin.PageHistory(-1);
                return false;
            }
        }

        /// <summary>
        /// Keeps UIButtonPrompt.OnActionPerformed from running for the two paging actions when a
        /// press is captured. Actions are matched by map and action name, so other prompts keep
        /// working.
        /// </summary>
        [HarmonyPatch(typeof(UIButtonPrompt), "OnActionPerformed")]
        internal static class HudAction {
            private static bool Prefix(InputAction.CallbackContext __0) {
                InputAction action = __0.action;
                if (action.actionMap?.name == "Game" &&
                    (action.name == "PauseToggle" || action.name == "ChangeGameSpeed") &&
                    Captures(__0)) return false;
                return true;
            }
        }
    }

    public sealed class DaybookPanel : MonoBehaviour {
        private static readonly Color32 Ink = new Color32(48, 35, 24, 255), Gold = new Color32(255, 224, 158, 255);
        private static readonly Color32 Gain = new Color32(162, 243, 137, 255), Loss = new Color32(255, 169, 151, 255);
        private RectTransform frame, strip, book, viewport;
        /// <summary>
        /// One Row per entry of the current build; SelectRows clears and refills it.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private Text fontSource, historyCaption, coverageNote;
        private float bookHeight;
        /// <summary>
        /// Starts at -1 so the first SelectRows call normally rebuilds, since selected is also null
        /// then.
        /// </summary>
        private int revision = -1;
        private DayRecord selected;
        private bool detailed, historyHintsVisible, noteVisible;
        private readonly LedgerTooltipLayout tooltipLayout = new LedgerTooltipLayout();
        private CanvasGroup visibility;
        private ButtonHint older, newer;

        /// <summary>
        /// willRenderCanvases is a static event, so the handler is added on enable and removed on
        /// disable to stop it calling a disabled or destroyed panel.
        /// </summary>
        private void OnEnable() {
            Canvas.willRenderCanvases += PlaceTooltip;
        }

        private void OnDisable() {
            Canvas.willRenderCanvases -= PlaceTooltip;
            tooltipLayout.Restore();
        }

        /// <summary>
        /// Returns early until Attach has set frame, viewport and visibility; viewport stays null
        /// when the header has no parent Canvas. The panel counts as covered when it overlaps the
        /// open overlay's selection parent or its tabs. Alpha is written only when it changes, and
        /// Place receives null whenever the panel is compact or covered.
        /// </summary>
        private void PlaceTooltip() {
            if (frame == null || viewport == null || visibility == null) return;
            OverlayManager overlays = OverlayManager.Instance;
            bool covered = false;
            if (overlays != null && overlays.IsOpen()) {
                RectTransform panel = overlays.GetOverlaySelection()?.parent as RectTransform;
                RectTransform tabs = overlays.GetOverlayTabsSelection() as RectTransform;
                covered = tooltipLayout.OverlapsVisible(frame, panel, viewport) ||
                    tooltipLayout.OverlapsVisible(frame, tabs, viewport);
            }
            float targetAlpha = covered ? 0f : 1f;
            if (visibility.alpha != targetAlpha) visibility.alpha = targetAlpha;
            tooltipLayout.Place(detailed && !covered ? frame : null, viewport);
        }

        /// <summary>
        /// Creates nothing and returns null when the resource panel lacks a Text or an Image. The
        /// Wood amount text is preferred as the font source; otherwise any child Text, inactive
        /// ones included, is used.
        /// </summary>
        internal static DaybookPanel Attach(UIHeader header, ResourceLedger ledger) {
            Transform resources = header.transform.Find("PanelResources");
            Text source = resources?.Find("Wood/Amount")?.GetComponent<Text>();
            if (source == null && resources != null) source = resources.GetComponentInChildren<Text>(true);
            Image backing = resources?.GetComponent<Image>();
            if (source == null || backing == null) return null;

            var root = new GameObject("Daybook", typeof(RectTransform), typeof(LayoutElement));
            // ignoreLayout keeps the resource panel's layout group from moving or resizing the
            // ledger.
            root.GetComponent<LayoutElement>().ignoreLayout = true;
            var panel = root.AddComponent<DaybookPanel>();
            panel.visibility = root.AddComponent<CanvasGroup>();
            // With raycasts off, the panel never takes clicks meant for the game behind it.
            panel.visibility.blocksRaycasts = false;
            panel.visibility.interactable = false;
            panel.fontSource = source;
            panel.frame = (RectTransform)root.transform;
            panel.frame.SetParent(resources, false);
            panel.frame.anchorMin = Vector2.zero;
            // Anchors span the bottom edge of the resource panel, so the frame's width follows
            // that panel.
            panel.frame.anchorMax = Vector2.right;
            panel.frame.pivot = new Vector2(0.5f, 1f);
            panel.frame.anchoredPosition = new Vector2(0f, -4f);

            Canvas canvas = header.GetComponentInParent<Canvas>();
            if (canvas != null) panel.viewport = (RectTransform)canvas.rootCanvas.transform;

            var paper = root.AddComponent<Image>();
            paper.raycastTarget = false;
            paper.sprite = backing.sprite;
            paper.type = backing.type;
            paper.pixelsPerUnitMultiplier = backing.pixelsPerUnitMultiplier;
            paper.color = backing.color;
            // Strip and book both fill the frame with a 5-unit inset; SetView keeps only one of
            // them active.
            panel.strip = panel.Inset("Daily changes");
            panel.book = panel.Inset("Daily ledger");
            // SelectRows must run before SetView, because SetView uses the hints and coverage note
            // that BuildRows creates.
            panel.SelectRows(ledger, null);
            panel.SetView(false, false);
            return panel;
        }

        private RectTransform Inset(string name) {
            Image image = GraphicChild<Image>(frame, name);
            image.color = Ink;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(5f, 5f); rect.offsetMax = new Vector2(-5f, -5f);
            return rect;
        }

        /// <summary>Rebuilds only when the live ledger or selected history record changes; refresh updates cells.</summary>
        internal bool SelectRows(ResourceLedger ledger, DayRecord history) {
            // Record identity and ledger revision are the only change checks; when both match,
            // existing cells are left for Refresh to update.
            if (selected == history && revision == ledger.Revision) return false;
            selected = history; revision = ledger.Revision;
            foreach (RectTransform layer in new[] { strip, book }) {
                foreach (Transform child in layer) {
                    // Destroy is deferred to the end of the frame, so deactivating first keeps old
                    // rows from drawing under the new ones this frame.
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }
            }
            rows.Clear();
            // The live view uses ledger.Entries with HeaderCount compact strip cells; a history
            // record gets zero, leaving the strip empty.
            BuildRows(history == null ? ledger.Entries : ledger.HistoryRows(history),
                history == null ? ledger.HeaderCount : 0);
            // Newly built objects start active, so the current view state is applied again.
            SetView(detailed, historyHintsVisible);
            return true;
        }

        /// <summary>
        /// Columns are anchor fractions of the book's width, and y is the distance in units from
        /// its top. Each group heading adds 26 and each row 24, so two groups with three rows give
        /// y = 124 and bookHeight = 160.
        /// </summary>
        private void BuildRows(List<LedgerEntry> entries, int headerCount) {
            ColumnTitle("Dawn", 0.33f, 0.46f);
            ColumnTitle("Earned", 0.46f, 0.62f);
            ColumnTitle("Spent", 0.62f, 0.76f);
            ColumnTitle("Now", 0.76f, 0.88f);
            ColumnTitle("Net", 0.88f, 1f);
            float y = 0;
            string group = null;
            for (int index = 0; index < entries.Count; index++) {
                LedgerEntry entry = entries[index];
                // A heading is added whenever the group differs from the previous entry's, so a
                // group that appears again later gets a second heading.
                if (entry.Group != group) {
                    group = entry.Group;
                    string heading = group switch {
                        "Food and supplies" => "Food and Supplies",
                        "Other stock" => "Other Stock",
                        "Archived stock" => "Archived Stock",
                        _ => group
                    };
                    Text divider = Label(book, heading, 24, TextAnchor.MiddleLeft);
                    Place(divider.rectTransform, 0, .33f, y, 26, 5, 2);
                    divider.color = Gold; y += 26;
                }
                var row = new Row { Entry = entry };
                // Header entries split the strip evenly: with headerCount 4, index 1 spans 0.25 to
                // 0.5.
                if (index < headerCount) {
                    float left = (float)index / headerCount, right = (index + 1f) / headerCount;
                    row.Compact = Label(strip, "Net " + entry.Type, 26, TextAnchor.MiddleCenter);
                    Place(row.Compact.rectTransform, left, right, 0, 26);
                }
                Image icon = GraphicChild<Image>(book, entry.Type + " icon");
                icon.sprite = entry.Icon;
                icon.enabled = icon.sprite != null;
                icon.preserveAspect = true;
                // Zero-width anchors with insets 3 and -27 give a 24-unit icon at the left edge;
                // the title starts at 30 beside it, or at 5 without an icon.
                Place(icon.rectTransform, 0, 0, y, 24, 3, -27);
                row.Title = Label(book, entry.Label, 23, TextAnchor.MiddleLeft);
                Place(row.Title.rectTransform, 0, .33f, y, 24, icon.enabled ? 30 : 5, 2);
                row.Dawn = Number("Dawn", .33f, .46f, y);
                row.Earned = Number("Earned", .46f, .62f, y);
                row.Spent = Number("Spent", .62f, .76f, y);
                row.Now = Number("Now", .76f, .88f, y);
                row.Net = Number("Net", .88f, 1f, y);
                rows.Add(row); y += 24;
            }
            // Caption sits just below the last row; the coverage note's position is set in SetView
            // because it depends on whether hints are shown.
            historyCaption = Label(book, "", 21, TextAnchor.MiddleCenter); historyCaption.color = Gold;
            Place(historyCaption.rectTransform, 0, 1, y, 26);
            coverageNote = Label(book, "* Counts start at first observation and exclude gaps.", 20, TextAnchor.MiddleCenter);
            coverageNote.color = Gold;
            bookHeight = y + 36;
            // Hints go one 26-unit line below the caption and take space only when SetView adds
            // hintSpace.
            older = MakeHint(book, ControllerLedger.Older, "Older", .18f, .5f, y + 26);
            newer = MakeHint(book, ControllerLedger.Newer, "Newer", .55f, .9f, y + 26);
        }

        /// <summary>
        /// The hint's label is laid out again by ShowHint once it is known whether a glyph is
        /// shown.
        /// </summary>
        private ButtonHint MakeHint(RectTransform parent, string action, string verb, float left, float right, float top) {
            var row = new GameObject(verb, typeof(RectTransform)).transform;
            row.SetParent(parent, false);
            Place((RectTransform)row, left, right, top, 26);
            Image icon = GraphicChild<Image>((RectTransform)row, "Button");
            icon.preserveAspect = true;
            Place(icon.rectTransform, 0, 0, 0, 24, 0, -26);
            Text label = Label((RectTransform)row, verb, 20, TextAnchor.MiddleLeft);
            return new ButtonHint { Root = (RectTransform)row, Icon = icon, Label = label,
                Action = action, Verb = verb };
        }

        /// <summary>
        /// player must be non-null whenever either flag is true, because Glyph reads
        /// player.actions.
        /// </summary>
        internal void UpdateControllerHints(PlayerInput player, bool canGoOlder,
            bool canGoNewer) {
            ShowHint(older, player, canGoOlder);
            ShowHint(newer, player, canGoNewer);
        }

        /// <summary>
        /// A hint is hidden when paging that way is unavailable or when neither a sprite nor a
        /// binding name was found. Without a sprite, the binding name goes before the verb; with
        /// one, the label is inset 29 to clear the 24-unit icon.
        /// </summary>
        private static void ShowHint(ButtonHint hint, PlayerInput player, bool available) {
            string bindingName = "";
            Sprite glyph = available ? ControllerLedger.Glyph(
                player, hint.Action, out bindingName) : null;
            bool visible = glyph != null || !string.IsNullOrEmpty(bindingName);
            hint.Root.gameObject.SetActive(visible);
            if (!visible) return;
            hint.Icon.sprite = glyph;
            hint.Icon.enabled = glyph != null;
            hint.Label.text = glyph == null && !string.IsNullOrEmpty(bindingName)
                ? bindingName + "  " + hint.Verb
                : hint.Verb;
            Place(hint.Label.rectTransform, 0, 1, 0, 26, glyph != null ? 29 : 0, 2);
        }

        private void ColumnTitle(string title, float left, float right) {
            Text label = Label(book, title, 23, TextAnchor.MiddleRight);
            Place(label.rectTransform, left, right, 0, 26, 1, 5); label.color = Gold;
        }

        private Text Number(string name, float left, float right, float y) {
            Text cell = Label(book, name, 24, TextAnchor.MiddleRight);
            Place(cell.rectTransform, left, right, y, 24, 1, 5); return cell;
        }

        /// <summary>Applies view-state and note visibility, then fits the expanded height; true means the view changed.</summary>
        internal bool SyncView(bool expanded, bool showHistoryHints, bool recording) {
            // Note visibility is compared before it is stored, so a change in the note alone also
            // counts as a view change.
            bool changed = expanded != detailed ||
                historyHintsVisible != showHistoryHints ||
                noteVisible != (expanded && recording && rows.Exists(row => row.Entry.Balance.IsPartial));
            noteVisible = expanded && recording && rows.Exists(row => row.Entry.Balance.IsPartial);
            if (changed) SetView(expanded, showHistoryHints);
            if (expanded && viewport != null) {
                // Top of the frame and the parent's vertical scale are both measured in viewport
                // units. Available space runs down to the viewport bottom less an 8-unit margin,
                // and the scale only ever shrinks: a 300-unit frame at scale 1 with 240 available
                // gets 0.8.
                float top = viewport.InverseTransformPoint(frame.position).y;
                float localScale = Mathf.Abs(viewport.InverseTransformVector(
                    frame.parent.TransformVector(Vector3.up)).y);
                float available = top - viewport.rect.yMin - 8;
                if (available > 0 && localScale > 0)
                    frame.localScale = Vector3.one * Mathf.Min(1, available / (frame.sizeDelta.y * localScale));
            }
            return changed;
        }

        /// <summary>
        /// Height is bookHeight plus 26 for hints and 24 for the note when expanded, or 36 compact.
        /// The width adds 140 to the anchored span only when expanded.
        /// </summary>
        private void SetView(bool expanded, bool showHistoryHints) {
            detailed = expanded;
            historyHintsVisible = showHistoryHints;
            older.Root.gameObject.SetActive(showHistoryHints);
            newer.Root.gameObject.SetActive(showHistoryHints);
            strip.gameObject.SetActive(!expanded);
            book.gameObject.SetActive(expanded);
            coverageNote.gameObject.SetActive(noteVisible);
            float hintSpace = showHistoryHints ? 26 : 0;
            // Note sits 10 above the book's bottom line plus any hint row, so it follows the
            // hints.
            Place(coverageNote.rectTransform, 0, 1, bookHeight - 10 + hintSpace, 24, 5, 5);
            // Scale resets to 1 here; SyncView fits it again afterwards.
            frame.localScale = Vector3.one;
            frame.pivot = new Vector2(1, 1);
            frame.sizeDelta = new Vector2(expanded ? 140 : 0,
                expanded ? bookHeight + hintSpace + (noteVisible ? 24 : 0) : 36);
            // Pivot is the attached top-right corner.
            frame.anchoredPosition = new Vector2(0, -4);
        }

        /// <summary>
        /// Rows whose cached flags and values all match are skipped, so repeated calls touch only
        /// changed cells; the caption is always rewritten. Earned and Spent show only while
        /// recording and after a sample. Net is Now minus Dawn, lifted to null when either is
        /// missing, and computed as long to avoid int overflow: Dawn 120 and Now 95 give "-25" in
        /// Loss color, and equal values give "0" in white.
        /// </summary>
        internal void Refresh(string caption, bool recording) {
            historyCaption.text = caption;
            foreach (Row row in rows) {
                Balance balance = row.Entry.Balance;
                bool gross = recording && balance.HasSample;
                bool partial = gross && balance.IsPartial;
                if (row.Painted && row.ShowGross == gross && row.Partial == partial &&
                    row.LastDawn == balance.Dawn && row.LastNow == balance.Now &&
                    row.LastEarned == balance.Earned && row.LastSpent == balance.Spent) continue;
                if (!row.Painted || row.Partial != partial) {
                    // Asterisk marks partial rows, matching the coverage note's "*".
                    row.Title.text = partial ? row.Entry.Label + "*" : row.Entry.Label;
                }
                row.Painted = true; row.ShowGross = gross; row.Partial = partial;
                row.LastDawn = balance.Dawn; row.LastNow = balance.Now;
                row.LastEarned = balance.Earned; row.LastSpent = balance.Spent;
                row.Earned.text = gross ? balance.Earned.ToString() : "–";
                row.Spent.text = gross ? balance.Spent.ToString() : "–";
                long? signed = (long?)balance.Now - balance.Dawn;
                string change = signed?.ToString("+0;-0;0") ?? "–";
                Color32 color = signed > 0 ? Gain : signed < 0 ? Loss : Color.white;
                row.Dawn.text = balance.Dawn?.ToString() ?? "–";
                row.Now.text = balance.Now?.ToString() ?? "–";
                row.Net.text = change; row.Net.color = color;
                if (row.Compact != null) { row.Compact.text = change; row.Compact.color = color; }
            }
        }

        /// <summary>
        /// Hit testing is turned off on every created graphic, so the panel's parts never intercept
        /// clicks.
        /// </summary>
        private static T GraphicChild<T>(RectTransform parent, string name) where T : Graphic {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var graphic = gameObject.AddComponent<T>(); graphic.raycastTarget = false; return graphic;
        }

        /// <summary>
        /// Best fit shrinks text from the given size down to 12. Rich text is off, so labels show
        /// angle brackets literally, and the object is named after the initial text.
        /// </summary>
        private Text Label(RectTransform parent, string text, int size, TextAnchor alignment) {
            Text label = GraphicChild<Text>(parent, text);
            label.font = fontSource.font;
            label.fontStyle = fontSource.fontStyle;
            label.fontSize = label.resizeTextMaxSize = size; label.resizeTextMinSize = 12;
            label.resizeTextForBestFit = true; label.alignment = alignment;
            label.supportRichText = false; label.text = text; return label;
        }

        /// <summary>
        /// Anchors sit on the parent's top edge between the left and right fractions, and top
        /// counts downward. Place(r, .33f, .46f, 50, 24, 1, 5) spans -50 to -74 vertically, inset 1
        /// from the left anchor and 5 from the right.
        /// </summary>
        private static void Place(RectTransform rect, float left, float right, float top, float height,
            float insetLeft = 0, float insetRight = 0) {
            rect.anchorMin = new Vector2(left, 1); rect.anchorMax = new Vector2(right, 1);
            rect.offsetMin = new Vector2(insetLeft, -top - height); rect.offsetMax = new Vector2(-insetRight, -top);
        }

        private sealed class Row {
            internal LedgerEntry Entry;
            /// <summary>
            /// Last* fields cache what was painted, so Refresh can skip rows that have not changed.
            /// </summary>
            internal Text Title, Compact, Dawn, Earned, Spent, Now, Net; internal int? LastDawn, LastNow;
            internal long LastEarned, LastSpent; internal bool Painted, ShowGross, Partial;
        }

        private sealed class ButtonHint {
            internal RectTransform Root;
            internal Image Icon;
            internal Text Label;
            /// <summary>
            /// Action is the full action path passed to Glyph; Verb is the fixed label text.
            /// </summary>
            internal string Action, Verb;
        }
    }
}
