/*
 * Tracks one in-game day at a time and shows it on an overlay. Awake patches the game and
 * subscribes to the game's dawn, init, save and resource events. RecordDawn opens a journal for
 * the current run and starts the day. LateUpdate polls balances, limits how often the journal is
 * written, and redraws the panel. The handlers share the tracking, dirty, journal and ledger state
 * and check it before touching the ledger. Anything that changes balances only sets dirty, and
 * Flush writes the snapshot later. Paging through history swaps in an earlier saved DayRecord for
 * display while the live day keeps being tracked.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Daybook
{
    [BepInPlugin("sfk.daybook", "Daybook", "0.4.1")]
    public sealed class DaybookPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool> showOverlay;
        private ResourceLedger ledger;
        private CityManager detailedCity;
        private float nextRefresh;
        private DaybookPanel panel;
        private float nextBind;
        /// <summary>
        /// Holds this run's earlier day files, newest first. CloseDay empties it, and Browse prunes
        /// any entries it finds unreadable.
        /// </summary>
        private string[] previous = Array.Empty<string>();
        /// <summary>
        /// Position in previous of the saved day being shown; -1 means the live day.
        /// </summary>
        private int historyIndex = -1;
        private Journal journal;
        private DayRecord history;
        private int day;
        private Guid run;
        /// <summary>
        /// tracking is true from a successful dawn until CloseDay. dirty marks a snapshot that has
        /// not been written yet, and it stays set after a failed write so Flush tries again.
        /// </summary>
        private bool tracking, dirty;
        private float nextWrite, nextPoll, nextCatalog;
        private string lastError;
        private Harmony patches;
        /// <summary>
        /// RecordDawn reads this once to look up a checkpoint baseline, and CloseDay clears it.
        /// </summary>
        internal string LoadedHash;

        private void Awake()
        {
            showOverlay = Config.Bind("Display", "ShowOverlay", true, "Show resource balances and changes since dawn.");
            ControllerLedger.Plugin = this;
            GameCheckpoints.Plugin = this;
            patches = new Harmony("sfk.daybook.checkpoints");
            patches.PatchAll(typeof(GameCheckpoints.Load));
            patches.PatchAll(typeof(GameCheckpoints.Save));
            patches.PatchAll(typeof(ControllerLedger.OlderAction));
            patches.PatchAll(typeof(ControllerLedger.NewerAction));
            patches.PatchAll(typeof(ControllerLedger.HudAction));
            // Direct stock setters are patched as well as subscribing to OnResourceAmountChanged,
            // and both sources feed ResourceChanged.
            DirectStockChanges.Install(patches);
            DirectStockChanges.Changed += ResourceChanged;
            // A game init closes any open day, so the next dawn starts from clean state.
            GameManager.OnGameInit += CloseDay;
            GameManager.BeforeSave += CaptureAndFlush;
            ResourceManager.OnResourceAmountChanged += ResourceChanged;
            DaytimeManager.OnMorningStart += RecordDawn;
            CityManager.WorkerToggle += SetDetailedView;
            Logger.LogInfo("Daybook ready. Waiting for dawn.");
        }

        private void OnDestroy()
        {
            // Closing the day first writes any pending snapshot while the journal is still held,
            // before the handlers are removed.
            CloseDay();
            ControllerLedger.Plugin = null;
            GameCheckpoints.Plugin = null;
            DirectStockChanges.Changed -= ResourceChanged;
            patches?.UnpatchSelf();
            GameManager.OnGameInit -= CloseDay;
            GameManager.BeforeSave -= CaptureAndFlush;
            ResourceManager.OnResourceAmountChanged -= ResourceChanged;
            DaytimeManager.OnMorningStart -= RecordDawn;
            CityManager.WorkerToggle -= SetDetailedView;
            if (panel != null) Destroy(panel.gameObject);
        }

        /// <summary>
        /// The view counts as detailed only while this stored manager still equals
        /// CityManager.Instance, so a manager from an earlier scene is ignored.
        /// </summary>
        private void SetDetailedView(bool enabled) => detailedCity = enabled ? CityManager.Instance : null;
        private void OnApplicationQuit() { CaptureAndFlush(); tracking = false; }
        private void CaptureAndFlush()
        {
            // Uses the same guard as ResourceChanged: the ledger is read only when it belongs to
            // the live ResourceManager and the game is not unloading. Otherwise only what is
            // already pending gets written.
            if (tracking && ledger.Kingdom != null && ledger.Kingdom == ResourceManager.Instance &&
                GameManager.Instance != null && !GameManager.Instance.IsUnloading())
            {
                dirty |= ledger.RefreshCatalog();
                dirty |= ledger.Read();
            }
            Flush();
        }

        private void CloseDay()
        {
            // Flush runs before the state is cleared, so the day being closed is written to its
            // own file.
            Flush();
            tracking = dirty = false;
            journal = null;
            history = null;
            historyIndex = -1;
            previous = Array.Empty<string>();
            // This is cleared here, which is why RecordDawn copies it before calling CloseDay.
            LoadedHash = null;
        }

        private void RecordDawn(int newDay)
        {
            string restoredSave = LoadedHash;
            CloseDay();
            // Without the game managers there is nothing to read, so the day stays closed.
            if (!BindLedger()) return;
            day = newDay;
            ledger.RefreshCatalog();
            ledger.Read();
            DayRecord baseline = null;
            // If the run ID does not parse as a GUID, no journal is created. The day is still
            // tracked live, but Flush does nothing and there is no history to page through.
            if (Guid.TryParse(GameDataManager.Instance.GetRunID(), out run))
            {
                string root = Path.Combine(Application.persistentDataPath, "Daybook");
                // Files go under Daybook/profile+1/race/run, so each profile, race and run keeps
                // separate history.
                journal = new Journal(root, SettingsManager.Instance.GetProfile() + 1, (int)ledger.Race.GetRace(), run);
                try
                {
                    previous = journal.Previous();
                    // After a save is loaded, the checkpoint stored under that save's fingerprint
                    // becomes the baseline for BeginDay. The baseline stays null if no save was
                    // loaded, no file exists, or reading fails.
                    if (!string.IsNullOrEmpty(restoredSave))
                        baseline = journal.LoadCheckpoint(Journal.Fingerprint(restoredSave));
                }
                catch (Exception error) { ReportJournalError(error); }
            }
            ledger.BeginDay(day, baseline);
            tracking = dirty = true;
            // The zeroed timers make LateUpdate redraw and write on its next frame. The Flush
            // below writes the opening snapshot straight away.
            nextRefresh = nextWrite = 0f;
            Flush();
        }
        internal void ReportJournalError(Exception error)
        {
            // A message is logged only when it differs from the last one, so a write failing every
            // two seconds produces a single warning. A successful Flush resets lastError, so a
            // later failure is reported again.
            if (lastError != error.Message) Logger.LogWarning("Daybook journal: " + error.Message);
            lastError = error.Message;
        }

        private void Flush()
        {
            if (!dirty || journal == null || ledger == null) return;
            // dirty is cleared only after a successful save, so LateUpdate's loop retries a failed
            // write.
            try { journal.Save(ledger.Snapshot(day)); dirty = false; lastError = null; }
            catch (Exception error) { ReportJournalError(error); }
        }

        internal void Checkpoint(string savedRun, string hash)
        {
            // The checkpoint is skipped unless all of these hold: a day is tracked with a journal,
            // the ledger reads the live ResourceManager, and the saved run ID parses to the
            // current run's GUID. An empty hash also skips it, because it gives no file name.
            if (!tracking || journal == null || ledger.Kingdom != ResourceManager.Instance ||
                !Guid.TryParse(savedRun, out Guid active) || active != run || string.IsNullOrEmpty(hash)) return;
            dirty |= ledger.RefreshCatalog();
            dirty |= ledger.Read();
            // The file name comes from Fingerprint of the hash, so RecordDawn can later find this
            // snapshot when the same save is loaded.
            journal.SaveCheckpoint(Journal.Fingerprint(hash), ledger.Snapshot(day));
            Flush();
        }

        private void ResourceChanged(ResourceType type)
        {
            if (tracking && ledger.Kingdom != null && ledger.Kingdom == ResourceManager.Instance &&
                GameManager.Instance != null && !GameManager.Instance.IsUnloading())
                dirty |= ledger.Changed(type);
        }

        private bool CanBrowseHistory() => previous.Length > 0 && panel != null && panel.isActiveAndEnabled &&
            UIManager.Instance != null && UIManager.Instance.IsWorldInteractable();
        internal bool CanPageWithController()
        {
            PlayerInput player = ControllerLedger.ActivePlayer();
            PauseMenuManger pause = PauseMenuManger.Instance;
            // Controller paging needs all of the following: a player, the overlay switched on,
            // saved days, the worker view open on the current city, and WorkerMenu held. An open
            // pause menu then blocks it.
            if (player != null && showOverlay.Value && CanBrowseHistory() && detailedCity != null && detailedCity == CityManager.Instance &&
                player.actions.FindAction(ControllerLedger.Details, false)?.IsPressed() == true)
                return pause == null || (!pause.InMenu() && !pause.IsOpen());
            return false;
        }

        internal void PageHistory(int step)
        {
            // The target is clamped to -1..previous.Length-1. With three saved days, index 2 plus
            // step +1 stays at 2, and index 0 plus step -1 returns to -1, the live day. A positive
            // step moves to an older day because previous is ordered newest first.
            int target = Math.Max(-1, Math.Min(previous.Length - 1, historyIndex + step));
            // Zeroing nextRefresh makes the next LateUpdate redraw the panel.
            if (SelectHistory(target)) nextRefresh = 0f;
        }

        private bool SelectHistory(int target)
        {
            if (target == historyIndex) return false;
            if (target < 0)
            {
                history = null;
                historyIndex = -1;
                return true;
            }
            // Browse may skip and drop unreadable files, so previous and historyIndex can both
            // change, and the day reached can differ from target.
            return journal.Browse(ref previous, ref historyIndex, ref history, target, ReportJournalError);
        }

        private bool BindLedger()
        {
            ResourceManager kingdom = ResourceManager.Instance;
            RaceManager race = RaceManager.Instance;
            if (kingdom == null || race == null || CityManager.Instance == null) return false;
            // A new ResourceManager or RaceManager means the old panel is tied to a ledger that no
            // longer applies. The panel is destroyed and any open day is closed before the new
            // ledger is built.
            if (ledger == null || ledger.Kingdom != kingdom || ledger.Race != race)
            {
                if (panel != null) { panel.gameObject.SetActive(false); Destroy(panel.gameObject); panel = null; }
                if (tracking) CloseDay();
                ledger = new ResourceLedger(kingdom, race); nextRefresh = nextBind = 0f;
            }
            return true;
        }

        private void LateUpdate()
        {
            bool loaded = DaytimeManager.Instance != null && GameManager.Instance != null &&
                GameManager.Instance.IsGameLoaded() && !GameManager.Instance.IsUnloading() && BindLedger();
            if (loaded && Time.unscaledTime >= nextPoll)
            {
                // Polling uses unscaled time, so balances are read every 0.5 seconds even while
                // the game is paused. The catalog is refreshed every 2 seconds.
                nextPoll = Time.unscaledTime + 0.5f;
                bool catalog = false;
                if (Time.unscaledTime >= nextCatalog)
                {
                    nextCatalog = Time.unscaledTime + 2f;
                    catalog = ledger.RefreshCatalog();
                }
                // The non-short-circuit | makes Read run even when the catalog changed. A change
                // marks the record dirty only while a day is tracked.
                if ((ledger.Read() | catalog) && tracking) dirty = true;
            }
            // Journal writes happen at most once every 2 seconds, however often balances change.
            if (dirty && Time.unscaledTime >= nextWrite) { nextWrite = Time.unscaledTime + 2f; Flush(); }
            PauseMenuManger pause = PauseMenuManger.Instance;
            // While the overlay is off, the game is not loaded, or a pause menu is open, the panel
            // is hidden but kept.
            if (!showOverlay.Value || !loaded || (pause != null && (pause.InMenu() || pause.IsOpen())))
            {
                if (panel != null && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
                return;
            }
            if (panel == null)
            {
                // Attaching searches the scene for UIHeader, so it is tried at most once a second
                // until it succeeds.
                if (Time.unscaledTime < nextBind) return;
                nextBind = Time.unscaledTime + 1f;
                UIHeader header = FindObjectOfType<UIHeader>();
                if (header == null || (panel = DaybookPanel.Attach(header, ledger)) == null) return;
                Logger.LogInfo($"Resource HUD attached: {ledger.HeaderCount} header counters, {ledger.Entries.Count} ledger rows.");
                nextRefresh = 0f;
            }
            // opened forces a redraw on the frame the panel becomes visible.
            bool opened = !panel.gameObject.activeSelf;
            if (opened) panel.gameObject.SetActive(true);
            bool detailed = detailedCity != null && detailedCity == CityManager.Instance;
            PlayerInput player = ControllerLedger.ActivePlayer();
            // When a PlayerInput exists, the detailed view also needs WorkerMenu held. Without
            // one, the worker view alone is enough and the keyboard pages history.
            if (player != null) detailed &= player.actions.FindAction(ControllerLedger.Details, false)?.IsPressed() == true;
            bool controllerHistory = detailed && CanBrowseHistory();
            bool controllerDetail = controllerHistory && player != null;
            bool selected = false;
            Keyboard keyboard = Keyboard.current;
            // Leaving the detailed view always returns the panel to the live day.
            if (!detailed)
                selected |= SelectHistory(-1);
            else if (controllerHistory && player == null && keyboard != null)
            {
                if (keyboard.pageUpKey.wasPressedThisFrame) PageHistory(1);
                else if (keyboard.pageDownKey.wasPressedThisFrame) PageHistory(-1);
            }
            selected |= panel.SelectRows(ledger, history);
            bool browsing = tracking || history != null;
            selected |= panel.SyncView(detailed, controllerDetail, browsing);
            // Apart from opening or a change of selection, the panel redraws at most every 0.5
            // seconds.
            if (!opened && !selected && Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            // For example, historyIndex 0 with three saved days gives "Saved Day N (1/3)".
            string title = history == null ? (tracking ? $"Day {day}" : "Waiting for dawn") :
                $"Saved Day {history.Day} ({historyIndex + 1}/{previous.Length})";
            bool olderDay = historyIndex + 1 < previous.Length;
            // Newer is offered from every saved day, including index 0, because stepping back from
            // there returns to the live day.
            bool newerDay = historyIndex >= 0;
            if (controllerHistory && player == null && keyboard != null)
            {
                if (olderDay) title += "   PgUp Older";
                if (newerDay) title += olderDay ? " / PgDn Newer" : "   PgDn Newer";
            }
            panel.Refresh(title, browsing);
            if (controllerDetail) panel.UpdateControllerHints(player, olderDay, newerDay);
        }
    }
}
