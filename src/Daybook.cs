/*
 * Hosts the main window of a schedule and to-do app and the process around it. A named mutex
 * allows one running instance per session, and a second launch wakes the first through a named
 * event instead of starting. The running instance lives in the notification area: closing the
 * window usually hides it, and only the tray menu, the quit event, session end or the
 * quit-on-close setting really end it. The tray also opens a small topmost strip with today's
 * lines, which rotates every five seconds and repositions when the foreground window changes.
 * Start with Windows lives in the per-user Run key, and a marker file keeps "off" in force.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal sealed partial class Daybook : Window
{
    // 「起動済み」を伝える名前付きイベント
    private const string ShowSignal = @"Local\Daybook.Show";
    /// <summary>
    /// Manual-reset and waited on only once, so a single Set ends the instance for good; the show
    /// event is auto-reset so each Set wakes it once.
    /// </summary>
    private const string QuitSignal = @"Local\Daybook.Quit";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Values here hold a byte array whose first byte AutoStart reads to tell whether the Run entry
    /// is turned off.
    /// </summary>
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Used both as the data folder name under LocalApplicationData and as a Run value name that
    /// SetAutoStart removes.
    /// </summary>
    private const string LegacyRunName = "Daybook";

    internal const int MaxDuration = 1435;

    internal const string PrivacyUrl = "https://daybook-pages.example/daybook-privacy";
    internal const string TermsUrl = "https://daybook-pages.example/daybook-terms";

    private const int SchedulePage = 4;
    private const double HourHeight = 52;
    private const int ShortEvent = 30;
    private const int SnapMinutes = 5;
    private const double EdgeGrip = 7;
    private const int LastMinute = 1439;
    private const int HoldMilliseconds = 400;
    private const double HoldWobble = 10;
    private const int SettingsPage = 5;
    private const int FullscreenDelay = 700;
    private const int GuidePages = 4;

    private readonly EntryStore store;
    private List<Entry> entries;
    private Theme theme;
    private Style scrollbarStyle;

    private int page;
    private int filter;
    private Priority? priorityFilter;
    private DateTime selectedDay = DateTime.Today;
    private DateTime month = FirstOfMonth(DateTime.Today);

    private Grid shell;
    private StackPanel sidebar;
    private StackPanel content;
    private ScrollViewer scroll;
    private string loadError;
    /// <summary>
    /// Set only when the tray icon exists; OnClosing hides instead of closing only while it is
    /// non-null.
    /// </summary>
    private Action hiddenInTray;
    /// <summary>
    /// Set by Quit and QuitForUpdate so OnClosing lets the close through and repeated quits do
    /// nothing.
    /// </summary>
    private bool quitting;

    private Window mini;
    /// <summary>
    /// Index into MiniLines for the strip's rotating text; reset to 0 each time a new strip is
    /// made.
    /// </summary>
    private int miniIndex;
    private Popup miniPopup;
    private TextBlock miniSummary;

    /// <summary>
    /// Kept in a field so the delegate passed to SetWinEventHook is not garbage-collected while the
    /// native hook can still call it.
    /// </summary>
    private WinEventProc foregroundHook;
    private bool miniOnLeft;

    /// <summary>
    /// Runs as a field initializer, so the client is loaded before the constructor body and
    /// StartGoogle.
    /// </summary>
    internal GoogleClient googleClient = GoogleDrive.LoadClient();
    internal Func<string, bool> confirmGoogle;
    private SyncStore syncStore;
    private GoogleLogin login;
    private GoogleDrive drive;
    private CancellationTokenSource syncSlot;
    private Task<bool> syncing;
    private bool syncDirty;
    /// <summary>
    /// Set on session end so OnClosing stops hiding the window and logoff can close it.
    /// </summary>
    private bool closeAllowed;
    private DateTime lastSync = DateTime.MinValue;
    private DateTime lastAttempt = DateTime.MinValue;
    private string syncError;
    private DispatcherTimer syncTimer;
    private DispatcherTimer syncSoon;

    private DateTime scheduleDay = DateTime.Today;
    private bool scheduleJump = true;
    private double scheduleOffset;
    private SizeChangedEventHandler scheduleFit;
    private FrameworkElement nowLine;
    private DateTime nowLineDay;
    private DispatcherTimer nowTimer;

    private AppSettings settings;
    private DateTime fullscreenSince = DateTime.MinValue;
    private GuideState guide;

    /// <summary>
    /// Win32 calls for bringing the running instance forward, checking for modal dialogs, placing
    /// the strip over other windows and watching the foreground window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int process);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out BarRect rect);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(System.Drawing.Point point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int length);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

    [STAThread]
    private static void Main(string[] args)
    {
        bool atStartup = args.Contains("--startup");
        using (var single = new Mutex(false, @"Local\Daybook.ScheduleAndTodo"))
        {
            bool owned;
            try
            {
                // Zero timeout: the test never blocks, so a second copy decides at once whether to
                // hand over.
                owned = single.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so a copy that died without
                // releasing it does not lock out new launches.
                owned = true;
            }
            if (!owned)
            {
                // A launch from the Run key stays silent when the app is already running.
                if (atStartup)
                    return;
                try
                {
                    // -1 lets any process take the foreground, so the running instance can bring
                    // its window forward when it handles the show signal.
                    AllowSetForegroundWindow(-1);
                    using (EventWaitHandle show = EventWaitHandle.OpenExisting(ShowSignal))
                        show.Set();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // Reached when the mutex is held but the show event does not exist, as when
                    // the running copy found no icon resource and runs without tray and events.
                    MessageBox.Show("Dayledge はすでに起動しています。", "Dayledge");
                }
                return;
            }
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyRunName, "entries.json");
                var window = new Daybook(new EntryStore(path));
                window.RunWithTray(atStartup);
            }
            finally
            {
                // Released on the thread that acquired it, after the message loop ends, so the
                // next launch can own it.
                single.ReleaseMutex();
            }
        }
    }

    internal Daybook(EntryStore store)
    {
        this.store = store;
        try
        {
            // Only the exact text "Left" puts the strip on the left; a missing or unreadable file
            // means right.
            miniOnLeft = File.Exists(store.MiniSidePath) && File.ReadAllText(store.MiniSidePath) == "Left";
        }
        catch (IOException)
        {
            miniOnLeft = false;
        }
        catch (UnauthorizedAccessException)
        {
            miniOnLeft = false;
        }
        settings = AppSettings.Load(store.FolderPath);
        try
        {
            entries = store.Load();
        }
        catch (Exception ex)
        {
            // A failed load starts with an empty list and keeps the message in loadError instead
            // of stopping startup.
            entries = new List<Entry>();
            loadError = ex.Message;
        }

        Title = "Dayledge";
        using (Stream icon = typeof(Daybook).Assembly.GetManifestResourceStream("Daybook.ico"))
        {
            if (icon != null)
                Icon = BitmapFrame.Create(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }
        Width = 1120;
        Height = 800;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI, Yu Gothic UI, Meiryo");
        UseLayoutRounding = true;

        // Runs when the window handle is created, after RefreshTheme at the end of the constructor
        // has set theme.
        SourceInitialized += (sender, args) => theme.ApplyCaption(this);
        SystemEvents.UserPreferenceChanged += PreferencesChanged;
        SystemParameters.StaticPropertyChanged += SystemParametersChanged;
        // SystemEvents and SystemParameters are static, so their handlers are removed on close to
        // stop them referencing this window afterwards.
        Closed += (sender, args) =>
        {
            SystemEvents.UserPreferenceChanged -= PreferencesChanged;
            SystemParameters.StaticPropertyChanged -= SystemParametersChanged;
        };

        StartGoogle();
        RefreshTheme();
    }

    private void RunWithTray(bool atStartup)
    {
        // The strip is a window with no owner, so the app ends when this window closes rather
        // than when the last window does. MainWindow is set here because the first window made
        // after the app (the first-run guide) would otherwise become it.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose, MainWindow = this };
        // Set before the windows receive close requests during logoff, so OnClosing does not
        // cancel them.
        app.SessionEnding += (sender, args) => closeAllowed = true;

        using (Stream iconStream = typeof(Daybook).Assembly.GetManifestResourceStream("Daybook.ico"))
        {
            if (iconStream == null)
            {
                // Without an icon resource there is no tray: the window runs as a plain app, and
                // hiddenInTray stays null so closing really closes.
                app.Run(this);
                return;
            }
            using (var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal))
            using (var quitSignal = new EventWaitHandle(false, EventResetMode.ManualReset, QuitSignal))
            using (var icon = new System.Drawing.Icon(iconStream, System.Windows.Forms.SystemInformation.SmallIconSize))
            using (var menu = new System.Windows.Forms.ContextMenuStrip())
            using (var tray = new System.Windows.Forms.NotifyIcon { Icon = icon, Text = "Dayledge", ContextMenuStrip = menu })
            {
                menu.Items.Add("今日のミニ表示", null, (sender, args) => ShowMini());
                menu.Items.Add("Dayledge を開く", null, (sender, args) => OpenFromTray());
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                var autoStart = new System.Windows.Forms.ToolStripMenuItem("Windows の起動時に自動で起動");
                autoStart.Click += (sender, args) =>
                {
                    try
                    {
                        SetAutoStart(!AutoStart);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("自動起動の設定を変更できませんでした。\n" + ex.Message, "Dayledge");
                    }
                };
                menu.Opening += (sender, args) => autoStart.Checked = AutoStart;
                menu.Items.Add(autoStart);
                menu.Items.Add("終了", null, (sender, args) => Quit());

                // The callback runs on a thread-pool thread, so it only queues OpenFromTray on the
                // window's dispatcher; executeOnlyOnce false keeps the wait for later launches.
                RegisteredWaitHandle showWait = ThreadPool.RegisterWaitForSingleObject(showSignal,
                    (state, timedOut) => Dispatcher.BeginInvoke(new Action(OpenFromTray)), null, -1, false);
                // executeOnlyOnce true, matching the manual-reset event that stays signaled.
                RegisteredWaitHandle quitWait = ThreadPool.RegisterWaitForSingleObject(quitSignal,
                    (state, timedOut) => Dispatcher.BeginInvoke(new Action(QuitForUpdate)), null, -1, true);

                hiddenInTray = () => ShowTrayHint(tray);

                tray.MouseClick += (sender, args) =>
                {
                    if (args.Button == System.Windows.Forms.MouseButtons.Left)
                        ShowMini();
                };

                var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                string lastSummary = null;
                DateTime lastDate = DateTime.MinValue;
                // lastSummary and lastDate are captured, so they live in the closure and
                // RefreshTray's changes through ref persist from one call to the next.
                Action refresh = () => RefreshTray(tray, ref lastSummary, ref lastDate);
                timer.Tick += (sender, args) => refresh();

                var stripTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                // Skips a tick while the strip is hovered or its popup is open, so text does not
                // change under the pointer. With 3 lines and index 2, (2 + 1) % 3 gives 0 and the
                // rotation starts over.
                stripTimer.Tick += (sender, args) =>
                {
                    if (mini == null)
                        return;
                    var button = mini.Content as Button;
                    if (button == null || button.IsMouseOver || miniPopup.IsOpen)
                        return;
                    PositionMini();
                    List<string> lines = MiniLines(DateTime.Today).ToList();
                    if (lines.Count > 1)
                    {
                        miniIndex = (miniIndex + 1) % lines.Count;
                        miniSummary.Text = lines[miniIndex];
                    }
                };

                StateChanged += (sender, args) => refresh();
                Activated += (sender, args) => refresh();
                Closed += (sender, args) =>
                {
                    timer.Stop();
                    stripTimer.Stop();
                };

                refresh();
                timer.Start();
                stripTimer.Start();
                if (settings.TaskbarMode == AppSettings.TaskbarAlways)
                    Dispatcher.BeginInvoke(new Action(ApplyTaskbarMode));

                tray.Visible = true;
                OfferSetupGuide();
                // The marker file reapplies "off" on every launch, removing Run entries again;
                // failures here are ignored.
                if (File.Exists(AutoStartOffPath))
                {
                    try
                    {
                        SetAutoStart(false);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (atStartup)
                {
                    // The window is never shown in this branch, so shutdown is made explicit and
                    // tied to this window's Closed event.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Closed += (sender, args) => app.Shutdown();
                    // Creates the handle without showing the window, so Quit's IsWindowEnabled
                    // check and other handle-based calls have a real window.
                    new WindowInteropHelper(this).EnsureHandle();
                    syncTimer.Start();
                    Dispatcher.BeginInvoke(new Action(SyncLater));
                    app.Run();
                }
                else
                {
                    app.Run(this);
                }

                // Runs after the message loop ends; hiding the tray icon keeps it from lingering
                // in the notification area.
                showWait.Unregister(null);
                quitWait.Unregister(null);
                tray.Visible = false;
            }
        }
    }

    private string AutoStartOffPath
    {
        get { return Path.Combine(store.FolderPath, "autostart-off.txt"); }
    }

    private static bool AutoStart
    {
        get
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(ApprovedKey))
            {
                byte[] state = approved == null ? null : approved.GetValue("Dayledge") as byte[];
                // Enabled only when the Run value exists and the approval value is missing, empty
                // or has an even first byte; a first byte of 3 reads as off.
                return run != null && run.GetValue("Dayledge") != null && (state == null || state.Length == 0 || state[0] % 2 == 0);
            }
        }
    }

    private void SetAutoStart(bool on)
    {
        if (on)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The quoted assembly path plus --startup lets Main recognize a login launch and
                // start hidden.
                run.SetValue("Dayledge", "\"" + typeof(Daybook).Assembly.Location + "\" --startup");
                run.DeleteValue(LegacyRunName, false);
            }
            // Removing the approval value clears any "disabled" flag that AutoStart would
            // otherwise still read as off.
            using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, true))
            {
                if (approved != null)
                    approved.DeleteValue("Dayledge", false);
            }
            if (File.Exists(AutoStartOffPath))
                File.Delete(AutoStartOffPath);
            return;
        }
        // The marker is written before touching the registry, so "off" holds at the next launch
        // even if the deletes fail.
        Directory.CreateDirectory(store.FolderPath);
        File.WriteAllText(AutoStartOffPath, "1");
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
        {
            if (run != null)
            {
                run.DeleteValue("Dayledge", false);
                run.DeleteValue(LegacyRunName, false);
            }
        }
    }

    protected override void OnClosing(CancelEventArgs args)
    {
        // While the tray exists, closing hides the window unless a quit is under way, the session
        // is ending or the setting asks to quit; pending changes are synced on hide.
        if (hiddenInTray != null && !quitting && !closeAllowed && !settings.QuitOnClose)
        {
            args.Cancel = true;
            Hide();
            if (syncDirty)
                SyncLater();
            hiddenInTray();
            return;
        }
        base.OnClosing(args);
    }

    private void Quit()
    {
        // A visible owned window or a disabled main window (as during a modal dialog) turns the
        // quit into bringing the app forward, so open dialogs are not cut off.
        if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible) || !IsWindowEnabled(new WindowInteropHelper(this).Handle))
        {
            OpenFromTray();
            return;
        }
        if (quitting)
            return;
        quitting = true;
        Close();
    }

    private void QuitForUpdate()
    {
        if (quitting)
            return;
        quitting = true;
        // Skips Quit's checks and closes owned windows first; ToList takes a snapshot because
        // closing changes OwnedWindows.
        foreach (Window owned in OwnedWindows.Cast<Window>().ToList())
            owned.Close();
        Close();
    }

    private void ShowTrayHint(System.Windows.Forms.NotifyIcon tray)
    {
        // The marker file limits the balloon to the first hide; if it cannot be written, no
        // balloon is shown.
        string path = Path.Combine(store.FolderPath, "tray-hint.txt");
        try
        {
            if (File.Exists(path))
                return;
            Directory.CreateDirectory(store.FolderPath);
            File.WriteAllText(path, "1");
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        tray.ShowBalloonTip(5000, "Dayledge は起動しています", "終了するときは、通知領域のアイコンを右クリックして「終了」を選びます。", System.Windows.Forms.ToolTipIcon.None);
    }

    private void CloseMiniOrList()
    {
        if (mini == null)
            return;
        // In TaskbarAlways mode the strip stays on screen and Escape only closes its popup list.
        if (settings.TaskbarMode == AppSettings.TaskbarAlways)
        {
            if (miniPopup != null)
                miniPopup.IsOpen = false;
        }
        else
        {
            mini.Close();
        }
    }

    private void ShowMini()
    {
        // A visible owned window, such as a dialog, is brought forward instead of opening the
        // strip.
        Window owned = OwnedWindows.Cast<Window>().FirstOrDefault(w => w.IsVisible);
        if (owned != null)
        {
            owned.Activate();
            return;
        }
        if (settings.TaskbarMode != AppSettings.TaskbarAlways && IsVisible && WindowState != WindowState.Minimized)
            WindowState = WindowState.Minimized;
        // One strip at a time: a second call only activates the existing one.
        if (mini != null)
        {
            mini.Activate();
            return;
        }

        miniIndex = 0;
        // ShowActivated false and no taskbar button keep the topmost strip from taking focus or
        // adding to the taskbar.
        mini = new Window
        {
            Title = "Dayledge · 今日",
            Width = 250,
            Height = 32,
            AllowsTransparency = true,
            ShowActivated = false,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            FontFamily = FontFamily
        };
        // Clearing the fields lets the next ShowMini create a fresh strip and makes the timers and
        // hook below stop acting on it.
        mini.Closed += (sender, args) =>
        {
            if (miniPopup != null)
                miniPopup.IsOpen = false;
            miniPopup = null;
            miniSummary = null;
            mini = null;
        };
        mini.PreviewKeyDown += (sender, args) =>
        {
            if (args.Key == Key.Escape)
                CloseMiniOrList();
        };
        DrawMini();
        mini.Show();
        PositionMini();

        var visibilityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        visibilityTimer.Tick += (sender, args) =>
        {
            // Every 100 ms, the strip is repositioned when KeepMiniVisible returns true and its
            // popup is closed.
            if (mini != null && KeepMiniVisible() && !miniPopup.IsOpen)
                PositionMini();
        };
        foregroundHook = (hook, kind, window, objectId, child, thread, time) =>
        {
            if (mini != null && mini.IsVisible && miniPopup != null && !miniPopup.IsOpen)
                PositionMini();
        };
        // Event 3 is the system foreground-change event, watched for all processes and threads;
        // flags 0 deliver it out of context on this thread's message loop.
        IntPtr hookHandle = SetWinEventHook(3, 3, IntPtr.Zero, foregroundHook, 0, 0, 0);
        // The timer and hook belong to this strip only and are released when it closes.
        mini.Closed += (sender, args) =>
        {
            visibilityTimer.Stop();
            if (hookHandle != IntPtr.Zero)
                UnhookWinEvent(hookHandle);
        };
        visibilityTimer.Start();
    }
}
