/*
 * Decides at startup what kind of process this is, then runs that process until it quits. After
 * loading settings, OnStartup takes one of three paths: render UI previews and exit, open one clip
 * file in a player window, or become the single running instance. A later launch hands a
 * "settings" or "library" command to the running instance through SingleInstance and exits. In the
 * running instance, capture service events, hotkeys, tray menu items and balloon clicks all lead
 * to the Show* methods, SaveClipAsync, TakeScreenshotAsync and ShowBalloon, which move UI work
 * onto the dispatcher. The static Settings and fields such as _service, _library, _tray and the
 * log writer are shared throughout, and QuitAsync or QuitForUpdate tears them down before
 * releasing the instance mutex and calling Shutdown.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Telsavia.Core.Capture;
using Telsavia.Core.Clips;
using Telsavia.Core.Config;
using Telsavia.Core.Integrations;
using Telsavia.Core.Update;
using Telsavia.Core.Upload;
using System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;


namespace Telsavia.App;

public partial class App : Application
{
    /// <summary>
    /// Whichever launch first creates and owns a mutex with this name becomes the running instance.
    /// Without a Global\ prefix, Windows scopes the name to the current session.
    /// </summary>
    private const string SingleInstanceMutexName = "Telsavia.SingleInstance.v1";

    /// <summary>
    /// Holds defaults from new() until OnStartup replaces it with the loaded settings, so code that
    /// runs before loading sees default values.
    /// </summary>
    public static TelsaviaSettings Settings { get; private set; } = new();
    public static bool PreviewMode { get; private set; }
    /// <summary>
    /// Both accessors read the current App's fields with the null-forgiving operator, so they yield
    /// null before OnStartup sets the fields; in preview mode Library stays null, and in
    /// player-only mode Service stays null.
    /// </summary>
    public static ClipLibrary Library => ((App)Current)._library!;
    public static CaptureService Service => ((App)Current)._service!;
    /// <summary>
    /// Keyed by the recording flag, so the cache holds at most two icons: one coloured and one
    /// grey.
    /// </summary>
    private static readonly Dictionary<bool, Icon> IconCache = new();
    /// <summary>
    /// Cancelled on quit. CanOpenWindows and the dispatcher error handler check it, and its token
    /// stops the single-instance listener.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private Mutex? _instanceMutex;
    private NotifyIcon? _tray;
    private HotkeyManager? _hotkeys;
    private CaptureService? _service;
    private ClipLibrary? _library;
    private MainWindow? _window;
    private StreamWriter? _logFile;
    private readonly Lock _logLock = new();
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// True while the update dialog is open. It blocks a second dialog and makes
    /// CheckForUpdatesAsync return without checking.
    /// </summary>
    private bool _updatePromptOpen;
    /// <summary>
    /// The balloon-click handler for the latest update balloon, kept so ShowBalloon can detach it
    /// when any other balloon appears.
    /// </summary>
    private EventHandler? _updateBalloonClicked;
    private DiscordPresence? _presence;
    private DispatcherTimer? _presenceTimer;
    private string? _presenceGame;
    private string? _presenceGameIcon;
    private GameArtClient? _gameArt;
    /// <summary>
    /// Last time a game was seen in the foreground; the two-minute grace in UpdatePresenceAsync is
    /// measured from this time.
    /// </summary>
    private DateTime _presenceGameSeen;
    /// <summary>
    /// When the current game name first appeared. It is the start time shown in the presence while
    /// not streaming.
    /// </summary>
    private DateTime _presenceGameSince;
    /// <summary>
    /// Set on the first presence update of a stream and cleared when streaming stops, so each
    /// stream gets its own start time.
    /// </summary>
    private DateTime? _liveSince;
    private StreamingWindow? _streaming;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Process-wide crashes are written to crash.log as well as the regular log, because the
        // regular log is opened later and may not exist yet.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrash($"UNHANDLED (terminating={args.IsTerminating}): {args.ExceptionObject}");
        // SetObserved marks the task exception as handled once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteLog($"Unobserved task exception: {args.Exception}");
            args.SetObserved();
        };

        // Settings load first because every later path reads Settings. A failure shows a message
        // and shuts down before any mutex, tray or log exists.
        try { Settings = TelsaviaSettings.Load(); }
        catch (Exception ex)
        {
            WriteCrash($"Settings could not be loaded: {ex}");
            MessageBox.Show($"LensCap could not read its settings:\n\n{ex.Message}\n\nDetails are in {CrashLogPath}.", "LensCap", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // "--ui-preview out" gives previewIndex 0, and since Length 2 > 1 the output folder is
        // "out". When the flag is the last argument, the folder is ".".
        var previewIndex = Array.IndexOf(e.Args, "--ui-preview");
        if (previewIndex >= 0)
        {
            PreviewMode = true;
            // The service is created but never started, and no library, tray, mutex or log is set
            // up in this mode.
            _service = new CaptureService(Settings);
            await UiPreview.RenderAllAsync(e.Args.Length > previewIndex + 1 ? e.Args[previewIndex + 1] : ".");
            Shutdown();
            return;
        }

        // The first argument that does not start with '-' and names an existing file opens the
        // player. This returns before the mutex is created, so a clip can open even while another
        // instance runs.
        var fileArg = e.Args.FirstOrDefault(a => !a.StartsWith('-') && File.Exists(a));
        if (fileArg != null)
        {
            RunAsPlayerOnly(fileArg);
            return;
        }

        // initiallyOwned is true. firstInstance comes back false when another process already owns
        // the name, and that process stays the running instance.
        _instanceMutex = new Mutex(true, SingleInstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // Only --settings is forwarded as "settings"; any other argument set becomes
            // "library". When the signal fails, the message tells the user to look in the tray.
            var command = e.Args.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase)) ? "settings" : "library";
            if (!SingleInstance.TrySignal(command))
                MessageBox.Show("LensCap is already running, but it did not respond. Look for it in the system tray, or end the LensCap task and start it again.", "LensCap", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Handled = true keeps the app alive after exceptions on the UI thread. Once shutdown has
        // begun, errors are only logged so no dialog appears during teardown.
        DispatcherUnhandledException += (_, args) =>
        {
            WriteLog($"UNHANDLED: {args.Exception}");
            args.Handled = true;
            if (_shutdown.IsCancellationRequested) return;
            MessageBox.Show("LensCap hit an unexpected error:\n\n" + args.Exception.Message, "LensCap", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // Only the instance that keeps running gets this far, so only that process holds the log
        // file open.
        OpenLogFile();
        // A non-null result from Reconcile is logged; a null result writes nothing.
        var startupRepair = StartupRegistration.Reconcile();
        if (startupRepair != null) WriteLog(startupRepair);

        // When the setting is on but the registry entry is gone, the entry is recreated. A failure
        // is logged and startup continues.
        if (Settings.StartWithWindows && !StartupRegistration.HasEntry())
        {
            try
            {
                StartupRegistration.Apply(enabled: true);
                WriteLog("Start with Windows is on but the entry was missing; recreated it.");
            }
            catch (Exception ex) { WriteLog($"Could not recreate the Windows startup entry: {ex.Message}"); }
        }
        // The class handler applies the dark title bar to every Window as it loads, including
        // windows created later.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => { if (sender is Window w) DarkTitleBar.Apply(w); }));
        // The library is created before the tray and capture start because CanOpenWindows requires
        // it before any window opens.
        _library = new ClipLibrary(Settings);
        BuildTrayIcon();

        // A capture failure does not stop startup. StartCaptureAsync assigns _service before
        // StartAsync runs, so if only StartAsync throws, windows can still open.
        try { await StartCaptureAsync(); }
        catch (Exception ex)
        {
            WriteLog($"Startup failed: {ex}");
            ShowBalloon("LensCap could not start capturing", ex.Message, ToolTipIcon.Error);
        }
        RegisterHotkeys();
        // Not awaited: the method runs until its first HTTP await, and startup continues while the
        // config fetch is in progress.
        StartDiscordPresenceAsync();

        // No arguments shows the library. "--startup", or a relaunch marker less than 30 minutes
        // old, starts in the tray only. "--settings" alone opens only the settings dialog, and
        // "--library" forces the library in every case.
        var startedWithWindows = e.Args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase)) || ConsumeUpdateRelaunch();
        var hasDashboardMode = e.Args.Any(a => a.ToLowerInvariant() is "--settings" or "--streaming" or "--account");
        if (e.Args.Any(a => a.Equals("--library", StringComparison.OrdinalIgnoreCase)) || (!startedWithWindows && !hasDashboardMode))
            ShowLibrary();
        if (e.Args.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase))) ShowSettings();
        // InvokeAsync queues these windows until after OnStartup returns. The account dialog shows
        // details when an API key is saved and the sign-in window otherwise.
        if (e.Args.Any(a => a.Equals("--streaming", StringComparison.OrdinalIgnoreCase))) Current.Dispatcher.InvokeAsync(ShowStreaming);
        if (e.Args.Any(a => a.Equals("--account", StringComparison.OrdinalIgnoreCase)))
            Current.Dispatcher.InvokeAsync(() => { Window w = !string.IsNullOrWhiteSpace(Settings.ShareApiKey) ? new AccountDetailsWindow() : new AccountWindow(); w.ShowDialog(); });

        // Dispatcher.Invoke runs each forwarded command on the UI thread. "settings" opens
        // settings and any other command opens the library.
        SingleInstance.StartListener(command => Current.Dispatcher.Invoke(() => { if (command == "settings") ShowSettings(); else ShowLibrary(); }), _shutdown.Token);

        // Retention and download cleanup run on the thread pool without being awaited. The count
        // is logged only when clips were removed.
        _ = Task.Run(() =>
        {
            var removed = _library.ApplyRetention();
            if (removed > 0) WriteLog($"Retention removed {removed} clip(s).");
            UpdateChecker.CleanupDownloads();
        });

        StartUpdateChecks();
    }

    /// <summary>
    /// The handlers are attached before StartAsync so status and clip events raised during start-up
    /// are not missed.
    /// </summary>
    private async Task StartCaptureAsync()
    {
        _service = new CaptureService(Settings);
        _service.Log += WriteLog;
        _service.StatusChanged += OnStatusChanged;
        _service.ClipSaved += OnClipSaved;
        // Crash clips notify with their length rounded to whole seconds, then join the library
        // window if one is open.
        _service.CrashClipSaved += (clip, game) =>
        {
            if (Settings.ShowNotificationOnClip)
                ShowBalloon($"{game} crashed - clip saved", $"The last {clip.Duration.TotalSeconds:F0}s up to the crash are in your library.", ToolTipIcon.Info);
            Dispatcher.Invoke(() => _window?.AddClip(clip.Path));
        };
        // Earlier parts of a save arrive through a static event on ReplayBuffer rather than
        // through the service.
        ReplayBuffer.EarlierPartSaved += clip => Dispatcher.Invoke(() => _window?.AddClip(clip.Path));
        await _service.StartAsync();
    }

    /// <summary>
    /// The clip hotkey is always registered. The screenshot, replay and marker hotkeys are
    /// registered only when set. A failed registration shows a warning and registration continues
    /// with the next hotkey.
    /// </summary>
    private void RegisterHotkeys()
    {
        _hotkeys = new HotkeyManager();
        _hotkeys.Log += WriteLog;
        // The discard (_ =) fires the save without waiting for it; SaveClipAsync reports its own
        // outcome through balloons.
        if (!_hotkeys.Register(Settings.ClipHotkey, () => _ = SaveClipAsync()))
        {
            ShowBalloon("Hotkey unavailable", $"{Settings.ClipHotkey} is already taken by another app. Pick a different one in Settings.", ToolTipIcon.Warning);
        }
        if (!string.IsNullOrWhiteSpace(Settings.ScreenshotHotkey))
        {
            if (!_hotkeys.Register(Settings.ScreenshotHotkey, () => _ = TakeScreenshotAsync()))
                ShowBalloon("Screenshot hotkey unavailable", $"{Settings.ScreenshotHotkey} is already taken by another app. Pick a different one in Settings.", ToolTipIcon.Warning);
        }
        if (!string.IsNullOrWhiteSpace(Settings.ReplayHotkey))
        {
            // When no streaming window is open, _streaming?. makes this hotkey do nothing.
            if (!_hotkeys.Register(Settings.ReplayHotkey, () => _ = _streaming?.PlayReplayAsync()))
                ShowBalloon("Replay hotkey unavailable", $"{Settings.ReplayHotkey} is already taken by another app. Pick a different one in Settings.", ToolTipIcon.Warning);
        }
        if (!string.IsNullOrWhiteSpace(Settings.MarkerHotkey))
        {
            // Calls Highlights.Add with "bookmark" and 1f, logs the mark, and shows no balloon on
            // success.
            if (!_hotkeys.Register(Settings.MarkerHotkey, () => { Highlights.Add("bookmark", 1f); WriteLog("Moment marked"); })) ShowBalloon("Moment hotkey unavailable", $"{Settings.MarkerHotkey} is already taken by another app. Pick a different one in Settings.", ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Screenshot errors are caught here and reported as a log line and a warning balloon, so a
    /// hotkey press never raises an exception.
    /// </summary>
    public async Task TakeScreenshotAsync()
    {
        if (_service is null) return;
        try
        {
            // The game name is resolved from the service history over the last 5 seconds, with
            // "Desktop" as the fallback.
            var game = _service.History.Resolve(TimeSpan.FromSeconds(5), "Desktop");
            var path = await ScreenshotService.CaptureAsync(Settings, game);
            // The size is reported in whole KB by integer division: 153,600 bytes shows as 150 KB.
            var bytes = new FileInfo(path).Length;
            WriteLog($"Screenshot saved: {path}");
            if (Settings.PlaySoundOnClip) PlayClipSound();
            if (Settings.ShowNotificationOnClip)
                ShowBalloon("Screenshot saved", $"{game} • {bytes / 1024} KB", ToolTipIcon.Info);
            Dispatcher.Invoke(() => _window?.AddClip(path));
        }
        catch (Exception ex)
        {
            WriteLog($"Screenshot failed: {ex.Message}");
            ShowBalloon("Screenshot failed", ex.Message, ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// A null seconds value means the service uses the configured length. firstSeconds is used only
    /// for the early "Saving clip" balloon.
    /// </summary>
    public async Task SaveClipAsync(int? seconds = null)
    {
        if (_service is null) return;
        // The progress balloon appears only for clips longer than a minute: 90 shows as "1m 30s",
        // 125 as "2m 05s".
        var firstSeconds = seconds ?? Settings.ClipSeconds;
        if (firstSeconds > 60 && Settings.ShowNotificationOnClip)
            ShowBalloon("Saving clip", $"Writing the last {firstSeconds / 60}m {firstSeconds % 60:00}s...", ToolTipIcon.Info);
        // The original seconds value, which may be null, is passed to the service. A null clip
        // means nothing could be saved.
        var clip = await _service.SaveClipAsync(seconds);
        if (clip is null)
        {
            // The service status picks the explanation. An error or reconnect includes LastError
            // when there is one, and any other status falls through to "still warming up".
            var (title, message) = _service.Status switch
            {
                ServiceStatus.Error or ServiceStatus.Reconnecting => ("Recording isn't running",
                    string.IsNullOrWhiteSpace(_service.LastError)
                        ? "LensCap is restarting the recorder. Try again in a moment."
                        : $"LensCap is restarting the recorder: {_service.LastError}"),
                ServiceStatus.Paused => ("Recording is paused", $"Less than {Settings.MinFreeSpaceGb:F0}GB free where clips are saved."),
                ServiceStatus.WaitingForGame => ("Nothing to clip", "Recording only runs while a game is open (Settings > Record only in games)."),
                _ => ("Nothing to clip yet", "The replay buffer is still warming up."),
            };
            ShowBalloon(title, message, ToolTipIcon.Warning);
            return;
        }
        if (Settings.PlaySoundOnClip) PlayClipSound();
        if (Settings.ShowNotificationOnClip)
        {
            ShowBalloon("Clip saved", $"{clip.GameName} • {clip.Duration.TotalSeconds:F0}s • {clip.SizeBytes / 1024 / 1024}MB", ToolTipIcon.Info);
        }
        Dispatcher.Invoke(() => _window?.AddClip(clip.Path));
    }

    private void OnClipSaved(ClipResult clip) => WriteLog($"Clip saved: {clip.Path}");

    /// <summary>
    /// Status changes can come from capture threads while the NotifyIcon belongs to the UI thread,
    /// so all tray updates are moved onto the dispatcher.
    /// </summary>
    private void OnStatusChanged(ServiceStatus status)
    {
        Dispatcher.Invoke(() =>
        {
            if (_tray is null) return;
            _tray.Text = status switch
            {
                ServiceStatus.Recording => $"LensCap — buffering last {Settings.BufferSeconds}s",
                ServiceStatus.WaitingForGame => "LensCap — waiting for a game",
                ServiceStatus.Reconnecting => "LensCap — reconnecting to the display",
                ServiceStatus.Paused => "LensCap — paused, disk almost full",
                ServiceStatus.Error => "LensCap — error",
                _ => "LensCap — idle",
            };
            // Only Recording uses the coloured icon; every other status shows the grey one.
            _tray.Icon = BuildIcon(status == ServiceStatus.Recording);
            if (status == ServiceStatus.Paused)
            {
                ShowBalloon("Recording paused", $"Less than {Settings.MinFreeSpaceGb:F0}GB free where clips are saved.", ToolTipIcon.Warning);
            }
        });
    }

    /// <summary>
    /// The presence app id is fetched from the share server's public config. Any failure, or a
    /// missing or non-string discordAppId, leaves presence off without a message.
    /// </summary>
    private async Task StartDiscordPresenceAsync()
    {
        // The application id comes from the share server.
        string? appId = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var json = System.Text.Json.JsonDocument.Parse(
                await http.GetStringAsync($"{Settings.ShareServerUrl.TrimEnd('/')}/api/public-config"));
            if (json.RootElement.TryGetProperty("discordAppId", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
                appId = value.GetString();
        }
        catch (Exception) { }

        if (string.IsNullOrWhiteSpace(appId)) return;

        _presence = new DiscordPresence(appId);
        _presence.Log += WriteLog;
        // After the first update, the timer refreshes presence every 10 seconds.
        _presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _presenceTimer.Tick += async (_, _) => await UpdatePresenceAsync();
        _presenceTimer.Start();
        await UpdatePresenceAsync();
    }

    /// <summary>
    /// Presence state is recomputed on each tick from the foreground app and the streaming flag,
    /// then passed to SetAsync. A null status clears the presence.
    /// </summary>
    private async Task UpdatePresenceAsync()
    {
        if (_presence is null || _service is null) return;
        // When presence is turned off in Settings, each tick clears it; turning the setting back
        // on resumes updates on the next tick.
        if (!Settings.DiscordPresence) { await _presence.SetAsync(null); return; }

        var now = DateTime.UtcNow;
        var foreground = _service.CurrentApp;
        // The art lookup's name is preferred over the app's display name. If a game was last seen
        // at time t, the first tick after t plus 2 minutes with no game clears it.
        if (foreground is { IsGame: true })
        {
            _gameArt ??= new GameArtClient(Settings.ShareServerUrl, Settings.ShareApiKey);
            var art = await _gameArt.LookupAsync(foreground.ExecutablePath, foreground.DisplayName);
            var game = art?.Name ?? foreground.DisplayName;
            // The start time resets only when the name changes, so coming back within the grace
            // period keeps the elapsed time.
            if (game != _presenceGame) _presenceGameSince = now;
            _presenceGame = game;
            _presenceGameIcon = art?.IconUrl;
            _presenceGameSeen = now;
        }
        else if (_presenceGame is not null && now - _presenceGameSeen > TimeSpan.FromMinutes(2))
        {
            // Slight grace period so alt-tabbing out of a game does not flicker.
            _presenceGame = null;
            _presenceGameIcon = null;
        }

        var button = ("Get LensCap", "https://downloads.example");
        var badge = _presenceGame is null ? null : $"{_presenceGame} with LensCap";

        PresenceStatus? status;
        if (_service.Streaming)
        {
            // ??= keeps the first tick's time for the whole stream. The watch button is listed
            // first when the streaming window has a live link.
            _liveSince ??= now;
            var liveLink = _streaming?.LiveLink;
            var buttons = liveLink is not null
                ? new[] { ("Watch stream", liveLink), button }
                : new[] { button };
            status = new PresenceStatus(
                _presenceGame is null ? "Live now" : $"Live: {_presenceGame}",
                "Streaming with LensCap",
                _liveSince.Value,
                buttons, badge, _presenceGame, _presenceGameIcon);
        }
        else
        {
            // When not streaming and no game is known, status is null, which clears the presence.
            _liveSince = null;
            status = _presenceGame is null
                ? null
                : new PresenceStatus($"Clipping {_presenceGame}", "with LensCap", _presenceGameSince,
                    new[] { button }, badge, _presenceGame, _presenceGameIcon);
        }

        await _presence.SetAsync(status);
    }

    /// <summary>
    /// The tray menu forwards each item to the App methods; async actions are started with _ = so
    /// the menu returns at once.
    /// </summary>
    private void BuildTrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.ShowImageMargin = false;
        // "Recording mode" and "Open clips" both open the library window.
        menu.Items.Add("Save clip now", null, (_, _) => _ = SaveClipAsync());
        menu.Items.Add("Take screenshot", null, (_, _) => _ = TakeScreenshotAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Recording mode", null, (_, _) => ShowLibrary());
        menu.Items.Add("Streaming mode", null, (_, _) => ShowStreaming());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open clips", null, (_, _) => ShowLibrary());
        menu.Items.Add("Open clips folder", null, (_, _) => OpenClipsFolder());
        menu.Items.Add("Settings", null, (_, _) => ShowSettings());
        menu.Items.Add("Check for updates", null, (_, _) => _ = CheckForUpdatesAsync(userInitiated: true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit LensCap", null, (_, _) => QuitAsync());

        _tray = new NotifyIcon
        {
            // Branded logo when recording, greyscale when idle. This is what
            // shows on the taskbar notification area (system tray).
            Icon = BuildIcon(false),
            Text = "LensCap — starting",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => ShowLibrary();
    }

    /// <summary>
    /// The tray icon reads the branded logo from the embedded resource, falling
    /// back to the system default icon. Icons are cached per state and never
    /// disposed (the taskbar holds the Win32 handle for as long as the icon is
    /// displayed); the handful that exist live for the process.
    /// </summary>
    private static Icon BuildIcon(bool recording)
    {
        // Each state's icon is built once, so later status changes only read the cache.
        if (IconCache.TryGetValue(recording, out var cached)) return cached;

        Icon icon;
        try
        {
            var resource = Application.GetResourceStream(new Uri("lenscap.ico", UriKind.Relative))
                ?? throw new InvalidOperationException("The logo resource is missing from the build.");
            using var stream = resource.Stream;
            // SmallIconSize is DPI-correct, so the tray icon stays crisp on
            // high-scaling displays instead of being resampled from 16px.
            var full = new Icon(stream, SystemInformation.SmallIconSize);
            // The grey copy is drawn into its own bitmap, so the full icon is no longer needed and
            // is disposed for the idle state.
            icon = recording ? full : Desaturate(full);
            if (!recording) full.Dispose();
        }
        catch (Exception ex)
        {
            ((App)Current).WriteLog("Tray icon unavailable, using the system default: " + ex.Message);
            // Shared system icon - deliberately never disposed.
            icon = SystemIcons.Application;
        }
        // The fallback is cached as well, so a missing resource is logged once per state rather
        // than on every status change.
        IconCache[recording] = icon;
        return icon;
    }

    /// <summary>Greyscale copy of an icon for the idle (not recording) state.</summary>
    private static Icon Desaturate(Icon source)
    {
        using var bitmap = source.ToBitmap();
        using var grey = new Bitmap(bitmap.Width, bitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(grey))
        {
            // Each input row adds to every output colour, so the output grey = 0.299R + 0.587G +
            // 0.114B, and alpha is scaled by 0.55. Pure red (255,0,0) becomes grey about 76 and
            // opaque alpha becomes about 140, a dimmed, half-transparent logo.
            var matrix = new System.Drawing.Imaging.ColorMatrix(new float[][]
            {
                new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
                new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
                new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
                new[] { 0f, 0f, 0f, 0.55f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f },
            });
            using var attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetColorMatrix(matrix);
            g.Clear(System.Drawing.Color.Transparent);
            g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height,
                GraphicsUnit.Pixel, attributes);
        }
        return Icon.FromHandle(grey.GetHicon());
    }

    /// <summary>
    /// Public entry point for other windows; it always uses the warning icon.
    /// </summary>
    public void Notify(string title, string message) => ShowBalloon(title, message, ToolTipIcon.Warning);

    private void ShowBalloon(string title, string message, ToolTipIcon icon)
    {
        // The balloon shows for 4000 ms. A notification failure is only logged and never
        // interrupts clipping. A click on this balloon is not a click on an earlier update balloon.
        if (_tray is not null) _tray.BalloonTipClicked -= _updateBalloonClicked;
        // Removing a null or already removed handler does nothing, so the detach above is harmless
        // when no update balloon was shown.
        try { _tray?.ShowBalloonTip(4000, title, message, icon); }
        catch (Exception ex) { WriteLog($"Notification failed: {ex.Message}"); }
    }

    /// <summary>
    /// Sound failures are ignored so they never affect a saved clip or screenshot.
    /// </summary>
    private static void PlayClipSound()
    {
        try { System.Media.SystemSounds.Asterisk.Play(); }
        catch (Exception) { }
    }

    /// <summary>Launched with a clip file. Plays it without starting capture.</summary>
    private void RunAsPlayerOnly(string path)
    {
        // No mutex, tray, capture or log exists in this mode; the library is created so
        // App.Library is not null while the player runs.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => { if (sender is Window w) DarkTitleBar.Apply(w); }));
        _library = new ClipLibrary(Settings);
        var info = new FileInfo(path);
        // The game comes from the parent folder name: a path of C:\clips\Racing\run.mp4 gives Game
        // "Racing" and FileName "run". "Clip" is used when there is no folder name.
        var clip = new ClipInfo { Path = info.FullName, FileName = Path.GetFileNameWithoutExtension(info.Name), Game = Path.GetFileName(info.DirectoryName ?? "") is { Length: > 0 } folder ? folder : "Clip", Created = info.CreationTime, SizeBytes = info.Length };
        var window = new PlayerWindow(clip, null);
        // Closing the player ends the process, since it is the only window in this mode.
        window.Closed += (_, _) => Shutdown();
        window.Show();
    }

    /// <summary>
    /// Reports each step through the status callback. It returns the upload result only for a new
    /// upload; every other outcome returns null.
    /// </summary>
    public static async Task<UploadResult?> ShareClipAsync(ClipInfo clip, Action<string> status)
    {
        var app = (App)Current;
        if (string.IsNullOrWhiteSpace(Settings.ShareServerUrl))
        {
            status("No share server is configured. Set one up in Settings.");
            return null;
        }

        // A clip that was already uploaded copies its saved link instead of
        // being encoded and uploaded again.
        if (!string.IsNullOrWhiteSpace(clip.ShareUrl))
        {
            // This short path also returns null, so callers cannot tell a copied link from a
            // failure by the return value alone.
            CopyToClipboard(clip.ShareUrl);
            status("Link copied.");
            return null;
        }

        // prepared is declared outside the try so the finally block can remove any temporary
        // encode after a success or a failure.
        ShareEncodeResult? prepared = null;
        try
        {
            using var client = new ShareClient(Settings.ShareServerUrl, Settings.ShareApiKey);
            status("Checking your account...");
            var limits = (await client.GetAccountAsync())?.Limits;
            if (limits is not null) app.WriteLog($"Share limits from server: {limits.Summary}");
            // Account limits may be null when the account call gives nothing; the encoder is then
            // given null limits.
            prepared = await ShareEncoder.PrepareAsync(clip.Path, Settings, new Progress<string>(status), CancellationToken.None, limits);
            if (prepared.IsTemporary)
                app.WriteLog($"Share encode: {prepared.OriginalBytes / 1024 / 1024}MB -> {prepared.UploadBytes / 1024 / 1024}MB ({prepared.ReductionPercent:F0}% smaller)");

            var progress = new Progress<UploadProgress>(p =>
                status($"Uploading {p.Percent:F0}% ({p.BytesSent / 1024 / 1024}MB of {p.TotalBytes / 1024 / 1024}MB)"));

            var result = await client.UploadAsync(prepared.Path, clip.Game, clip.FileName, progress);
            // The link is stored on the clip and the index saved, so a later share of this clip
            // takes the copy-link path instead of uploading again.
            clip.ShareUrl = result.ShareUrl;
            App.Library.Remember(clip);
            await App.Library.SaveIndexAsync();
            if (Settings.CopyLinkAfterUpload) CopyToClipboard(result.ShareUrl);
            status($"Uploaded. Link copied: {result.ShareUrl}");
            return result;
        }
        catch (ClipTooLongException ex)
        {
            status(ex.Message);
            MessageBox.Show(ex.Message, "Clip too long to share", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        catch (Exception ex)
        {
            app.WriteLog($"Share failed: {ex}");
            status($"Share failed: {ex.Message}");
            return null;
        }
        finally
        {
            // Cleanup runs even after ClipTooLongException or an upload error.
            prepared?.Cleanup();
        }
    }

    /// <summary>Copies text, retrying because the clipboard is briefly locked by other apps.</summary>
    public static void CopyToClipboard(string text)
    {
        // Only COMException is retried. Five failures mean five 60 ms sleeps, about 300 ms in
        // total, after which the method returns without copying. Other exceptions reach the
        // caller.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                System.Threading.Thread.Sleep(60);
            }
        }
    }

    /// <summary>
    /// With AutoCheckUpdates off, neither the delayed first check nor the timer is started.
    /// </summary>
    private void StartUpdateChecks()
    {
        if (!Settings.AutoCheckUpdates) return;
        // Give startup and the first capture time to settle before asking the network.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(45));
            await CheckForUpdatesAsync(userInitiated: false);
        });
        // After the first check, later automatic checks run every 6 hours on the UI thread's
        // timer.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(userInitiated: false);
        _updateTimer.Start();
    }

    /// <summary>
    /// Can run on the thread pool or the UI thread, so all UI work here goes through
    /// Dispatcher.Invoke. Manual checks show their result in a balloon; automatic checks only log.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool userInitiated)
    {
        // While the update dialog is open, a check returns without touching the network.
        if (_updatePromptOpen) return;
        try
        {
            using var checker = new UpdateChecker(Settings.UpdateManifestUrl);
            var update = await checker.CheckAsync();
            // The check time is saved only after a check succeeds.
            Settings.LastUpdateCheckUtc = DateTime.UtcNow;
            Settings.Save();

            // A null result clears the pending update, and listeners are told through the event.
            if (update is null)
            {
                SetPendingUpdate(null);
                WriteLog($"Update check: running {UpdateChecker.CurrentVersion}, nothing newer.");
                if (userInitiated)
                    Dispatcher.Invoke(() => ShowBalloon("LensCap is up to date", $"You are running {UpdateChecker.CurrentVersion}.", ToolTipIcon.Info));
                return;
            }

            SetPendingUpdate(update);
            WriteLog($"Update available: {update.Version} ({update.SizeDisplay}).");

            // A skipped version is matched by its string form and suppresses only automatic
            // prompts; a manual check still shows the dialog.
            if (!userInitiated && Settings.SkippedUpdateVersion == update.Version.ToString())
            {
                WriteLog($"Version {update.Version} was skipped by the user; not prompting.");
                return;
            }
            Dispatcher.Invoke(() => PromptForUpdate(update, userInitiated));
        }
        catch (Exception ex)
        {
            WriteLog($"Update check failed: {ex.Message}");
            if (userInitiated)
                Dispatcher.Invoke(() => ShowBalloon("Could not check for updates", ex.Message, ToolTipIcon.Warning));
        }
    }

    /// <summary>The newest published release the running app has not installed yet, whether or not the user has acted on it.</summary>
    public UpdateInfo? PendingUpdate { get; private set; }

    public event Action<UpdateInfo?>? UpdateAvailabilityChanged;

    /// <summary>
    /// The event fires only when the version changes: finding the same version twice raises it
    /// once, and null followed by null raises nothing.
    /// </summary>
    private void SetPendingUpdate(UpdateInfo? update)
    {
        if (PendingUpdate?.Version == update?.Version) return;
        PendingUpdate = update;
        Dispatcher.Invoke(() => UpdateAvailabilityChanged?.Invoke(update));
    }

    /// <summary>Reopens the update prompt for an update that was seen earlier or skipped.</summary>
    public void ShowUpdatePrompt()
    {
        if (PendingUpdate is { } update) ShowUpdateDialog(update);
    }

    private void PromptForUpdate(UpdateInfo update, bool userInitiated)
    {
        // Automatic checks only show a balloon, and clicking it opens the dialog; manual checks
        // open the dialog directly.
        if (!userInitiated)
        {
            ShowBalloon($"LensCap {update.Version} is available", "Click to see what changed and install it.", ToolTipIcon.Info);
            if (_tray is not null)
                _tray.BalloonTipClicked += _updateBalloonClicked = OpenUpdateFromBalloon;
            return;
        }

        ShowUpdateDialog(update);

        // The handler removes itself after one click, and the next balloon of any kind removes it
        // (ShowBalloon), so a later balloon does not reopen this update.
        void OpenUpdateFromBalloon(object? s, EventArgs e)
        {
            _tray!.BalloonTipClicked -= OpenUpdateFromBalloon;
            ShowUpdateDialog(update);
        }
    }

    private void ShowUpdateDialog(UpdateInfo update)
    {
        if (_updatePromptOpen) return;
        // The flag is reset in finally, so an exception in the dialog does not block later prompts
        // or checks.
        _updatePromptOpen = true;
        try
        {
            var prompt = new UpdateWindow(update);
            prompt.ShowDialog();
        }
        finally
        {
            _updatePromptOpen = false;
        }
    }

    /// <summary>
    /// Writes the relaunch marker, stops hotkeys and timers, disposes the service, saves the clip
    /// index, then releases the mutex so the relaunched copy can become the running instance.
    /// </summary>
    public async void QuitForUpdate()
    {
        WriteLog("Shutting down for update.");
        // Lets the relaunched copy know to come back to the tray.
        try { File.WriteAllText(UpdateRelaunchMarker, DateTime.UtcNow.ToString("O")); }
        catch (Exception) { }
        _shutdown.Cancel();
        if (_tray is not null) _tray.Visible = false;
        _updateTimer?.Stop();
        _hotkeys?.Dispose();
        _presenceTimer?.Stop();
        _presence?.Dispose();
        // The service is disposed before the index is saved so that clips written during disposal
        // are included.
        if (_service is not null) await _service.DisposeAsync();
        if (_library is not null) await _library.SaveIndexAsync();
        _tray?.Dispose();
        _shutdown.Cancel();
        // Releasing the mutex before Shutdown lets a relaunched process that starts meanwhile take
        // ownership.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        WriteLog("Closed for update.");
        _logFile?.Dispose();
        _logFile = null;
        Shutdown();
    }

    /// <summary>
    /// Player-only mode has a library but no service, and preview mode has a service but no
    /// library, so both return false here. The check also returns false once shutdown has begun.
    /// </summary>
    private bool CanOpenWindows() => _service is not null && _library is not null && !_shutdown.IsCancellationRequested;

    /// <summary>
    /// The window is reused while still loaded. A closed window has IsLoaded false and its Closed
    /// handler has cleared the field, so a new one is made.
    /// </summary>
    public void ShowStreaming()
    {
        if (!CanOpenWindows()) return;
        Dispatcher.Invoke(() =>
        {
            // IsLoaded also catches a window that was created but has not finished loading or was
            // closed.
            if (_streaming is null || !_streaming.IsLoaded)
            {
                _streaming = new StreamingWindow();
                _streaming.Closed += (_, _) => _streaming = null;
            }
            _streaming.Show();
            if (_streaming.WindowState == WindowState.Minimized) _streaming.WindowState = WindowState.Normal;
            _streaming.Activate();
        });
    }

    public void ShowLibrary()
    {
        if (!CanOpenWindows()) return;
        Dispatcher.Invoke(() =>
        {
            if (_window is null || !_window.IsLoaded)
            {
                _window = new MainWindow();
                _window.Closed += (_, _) => _window = null;
            }
            _window.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        });
    }

    /// <summary>
    /// Settings open as a fresh modal dialog on the UI thread.
    /// </summary>
    private void ShowSettings()
    {
        if (!CanOpenWindows()) return;
        Dispatcher.Invoke(() =>
        {
            // Modal and short-lived, so a fresh window each time keeps it simple.
            var window = new SettingsWindow();
            window.ShowDialog();
            // Hotkeys are re-registered after the dialog closes, however it closed, so changed
            // hotkeys take effect and conflicts are reported again.
            RefreshHotkeys();
        });
    }

    public void RefreshHotkeys()
    {
        // Disposing the old manager first unregisters its hotkeys, so the new registration does not
        // collide with them, and frees its message window.
        _hotkeys?.Dispose();
        RegisterHotkeys();
    }

    private void OpenClipsFolder()
    {
        try
        {
            // The folder is created first so the shell can open it on first run.
            Directory.CreateDirectory(Settings.ClipDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Settings.ClipDirectory, UseShellExecute = true });
        }
        catch (Exception ex) { WriteLog($"Could not open clips folder: {ex.Message}"); }
    }

    private void OpenLogFile()
    {
        try
        {
            Directory.CreateDirectory(TelsaviaSettings.ConfigDirectory);
            var path = Path.Combine(TelsaviaSettings.ConfigDirectory, "telsavia.log");
            // Past 2 MiB the log is moved to telsavia.log.old, overwriting any older copy, so at
            // most one previous log is kept.
            if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) File.Move(path, path + ".old", overwrite: true);
            // AutoFlush writes each line to disk at once. A failure here leaves _logFile null, and
            // WriteLog then writes nothing.
            _logFile = new StreamWriter(path, append: true) { AutoFlush = true };
            WriteLog($"--- LensCap started {DateTime.Now:yyyy-MM-dd HH:mm:ss} ---");
        }
        catch (Exception) { _logFile = null; }
    }

    private static string CrashLogPath => Path.Combine(TelsaviaSettings.ConfigDirectory, "crash.log");
    private static string UpdateRelaunchMarker => Path.Combine(TelsaviaSettings.ConfigDirectory, "relaunch-after-update");

    /// <summary>True once after an in-place update, so the relaunched copy knows to come back to the tray.</summary>
    private static bool ConsumeUpdateRelaunch()
    {
        try
        {
            // The marker is deleted whatever its age, so it counts for one launch only; a marker
            // written 40 minutes earlier is deleted and returns false.
            if (!File.Exists(UpdateRelaunchMarker)) return false;
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(UpdateRelaunchMarker);
            File.Delete(UpdateRelaunchMarker);
            return age < TimeSpan.FromMinutes(30);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Appends straight to crash.log rather than through the writer, so it works before OpenLogFile
    /// and after the writer is closed; the message also goes to the regular log.
    /// </summary>
    private void WriteCrash(string message)
    {
        try
        {
            Directory.CreateDirectory(TelsaviaSettings.ConfigDirectory);
            File.AppendAllText(CrashLogPath, $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} LensCap {typeof(App).Assembly.GetName().Version}\n{message}\n\n");
        }
        catch (Exception) { }
        WriteLog(message);
    }

    /// <summary>
    /// Exceptions are swallowed, so logging never throws into its callers.
    /// </summary>
    public void WriteLog(string message)
    {
        // Capture threads, background tasks and the UI all log, so writes take turns.
        try { lock (_logLock) _logFile?.WriteLine($"{DateTime.Now:HH:mm:ss} {message}"); }
        catch (Exception) { }
    }

    /// <summary>
    /// async void because it is started from a tray menu click. It stops input and presence,
    /// disposes the service, saves the index and closes the log before releasing the mutex.
    /// </summary>
    private async void QuitAsync()
    {
        // Hiding the tray icon first stops further menu clicks during the awaits below.
        if (_tray is not null) _tray.Visible = false;
        _hotkeys?.Dispose();
        _presenceTimer?.Stop();
        _presence?.Dispose();
        if (_service is not null) await _service.DisposeAsync();
        if (_library is not null) await _library.SaveIndexAsync();
        WriteLog("--- LensCap stopped ---");
        _logFile?.Dispose();
        _tray?.Dispose();
        _shutdown.Cancel();
        // Releasing the mutex lets a new launch become the running instance as this process ends.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        Shutdown();
    }
}
