/*
 * Hosts the chat page in a browser control and ties it to the tray icon. On load it waits for the
 * route choice, builds a WebView2 with that proxy, then watches for route changes and rebuilds the
 * browser on each one. The page posts JSON messages that become tray balloons, and a background
 * update check can claim the next balloon click. Closing or minimizing only hides the window to
 * the tray; the tray's Exit item is the one path that shuts down.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WpfApp = System.Windows.Application;     // disambiguate from System.Windows.Forms.Application

namespace Ratatosk;

public partial class MainWindow : Window
{
    private const string ChatUrl = "https://chat.example/portal/chat.html";

    private readonly SncManager _snc;
    private readonly NotifyIcon _tray;

    // One WebView2 is created per proxy URL (mode switch recreates it).
    private Microsoft.Web.WebView2.Wpf.WebView2? _webView;
    /// <summary>
    /// Shared root: it is the browser's user data folder, the parent of the snc folder, and the
    /// folder handed to the update service.
    /// </summary>
    private readonly string _dataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ratatosk");

    private bool _exitRequested;
    private UpdateService? _pendingUpdate;

    public MainWindow()
    {
        InitializeComponent();
        _snc  = new SncManager(Path.Combine(_dataDir, "snc"));
        _tray = BuildTray();

        NativeMethods.OnShowWindowBroadcast += () =>
            Dispatcher.Invoke(() => ShowAndActivate());
    }

    // ── Startup ───────────────────────────────────────────────────────────────

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hooked here rather than in the constructor because the window handle exists once the
        // window has loaded.
        NativeMethods.HookWindow(this);

        // Status text from the route check is passed to the splash on the UI thread; only the
        // proxy URL is kept, and null means no proxy argument.
        var (_, proxyUrl) = await _snc.DetermineAsync(
            msg => Dispatcher.Invoke(() => SplashText.Text = msg));

        SplashText.Text = "Loading…";
        await InitWebViewAsync(proxyUrl);

        // Subscribed after the first browser setup, so only later route changes rebuild the
        // browser and no rebuild disposes the control while it is still initialising.
        _snc.ModeChanged += OnModeChanged;
        _snc.StartMonitor();

        // Check for updates in background after WebView is up
        _ = CheckForUpdateAsync();
    }

    /// <summary>
    /// Rebuilds the browser for a route. The proxy is given as a browser argument when the
    /// environment is created, so a route change needs a new control and a new environment.
    /// </summary>
    private async Task InitWebViewAsync(string? proxyUrl)
    {
        // Dispose old WebView if switching routes. Its browser process holds the data folder until
        // it exits, and an environment with another proxy argument can't be created on that folder
        // while it is in use, so wait for the exit.
        if (_webView is not null)
        {
            var oldEnv = _webView.CoreWebView2?.Environment;
            var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (oldEnv is null) exited.SetResult();
            else oldEnv.BrowserProcessExited += (_, _) => exited.TrySetResult();
            WebViewHost.Children.Remove(_webView);
            _webView.Dispose();
            _webView = null;
            await exited.Task;
        }

        var wv = new Microsoft.Web.WebView2.Wpf.WebView2();
        WebViewHost.Children.Add(wv);
        _webView = wv;

        try
        {
            var envOptions = new CoreWebView2EnvironmentOptions();
            if (proxyUrl is not null)
                envOptions.AdditionalBrowserArguments = $"--proxy-server={proxyUrl}";

            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: _dataDir,
                options: envOptions);

            await wv.EnsureCoreWebView2Async(env);

            // Update window title from page
            wv.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                var t = wv.CoreWebView2.DocumentTitle;
                // A page titled Inbox gives the window title Inbox — Ratatosk; an empty or null
                // title falls back to the fixed name.
                Title = t is { Length: > 0 } ? t + " — Ratatosk" : "Ratatosk Chat";
            };

            // Auto-grant mic / camera to the chat portal
            wv.CoreWebView2.PermissionRequested += (_, args) =>
            {
                // Reads as (microphone or camera) and chat origin. The origin test compares
                // scheme, host and port with the chat page case-insensitively and ignores the
                // path; any other request keeps its default state.
                if (args.PermissionKind is
                    CoreWebView2PermissionKind.Microphone or
                    CoreWebView2PermissionKind.Camera &&
                    IsChatOrigin(args.Uri))
                    args.State = CoreWebView2PermissionState.Allow;
            };

            // Open new windows in WebView2 instead of a popup
            wv.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Marking the request handled stops the popup, and the link then replaces the
                // current page in this same view.
                args.Handled = true;
                wv.CoreWebView2.Navigate(args.Uri);
            };

            // Hide splash when a navigation completes
            wv.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                // The splash is hidden on every completion, and a failed navigation puts it back
                // with the error status.
                Dispatcher.Invoke(() => Splash.Visibility = Visibility.Collapsed);
                if (!args.IsSuccess)
                    ShowSplashError($"Could not load page (error {args.WebErrorStatus}).");
            };

            // Bridge: chat.html → native (notifications, call alerts)
            wv.CoreWebView2.WebMessageReceived += OnWebMessage;

            wv.Source = new Uri(ChatUrl);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime gets its own install hint; every
            // other failure shows the raw message.
            ShowSplashError("Microsoft Edge WebView2 Runtime is not installed.\n" +
                            "Download it from: aka.ms/webview2");
        }
        catch (Exception ex)
        {
            ShowSplashError($"Failed to initialise browser:\n{ex.Message}");
        }
    }

    /// <summary>
    /// May be called off the UI thread. It shows a splash text chosen by mode, with any unlisted
    /// mode shown as the secure route, and rebuilds the browser with the new proxy.
    /// </summary>
    private void OnModeChanged(ConnMode mode, string? proxyUrl)
    {
        Dispatcher.Invoke(async () =>
        {
            Splash.Visibility = Visibility.Visible;
            SplashText.Text = mode switch
            {
                ConnMode.Direct  => "Reconnecting…",
                ConnMode.WildCat => "Switching to alternate route…",
                _                => "Switching to secure route…"
            };
            await InitWebViewAsync(proxyUrl);
        });
    }

    // ── JS bridge ─────────────────────────────────────────────────────────────

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Each message must be a JSON object with a type field; parse errors, a non-object root or
        // a missing required field all throw and are swallowed by the catch below, so the message
        // is dropped.
        try
        {
            using var doc  = JsonDocument.Parse(e.WebMessageAsJson);
            var       root = doc.RootElement;
            var       type = root.GetProperty("type").GetString();

            if (type == "newMessage")
            {
                // All three fields are required here through GetProperty; a JSON null in one of
                // them becomes the fallback shown.
                var chatName   = root.GetProperty("chatName").GetString() ?? "Ratatosk";
                var senderName = root.GetProperty("sender").GetString()   ?? "";
                var body       = root.GetProperty("body").GetString()     ?? "";

                Dispatcher.Invoke(() =>
                {
                    _tray.BalloonTipTitle = chatName;
                    // Sender x with body hi shows x: hi, and an empty sender shows the body alone.
                    _tray.BalloonTipText  = senderName.Length > 0 ? $"{senderName}: {body}" : body;
                    _tray.BalloonTipIcon  = ToolTipIcon.None;
                    _tray.ShowBalloonTip(5000);
                });
            }
            else if (type == "incomingCall")
            {
                // Unlike newMessage, every field here is optional and falls back to a default.
                var caller   = root.TryGetProperty("caller",   out var cl) ? cl.GetString() ?? "" : "";
                var chatName = root.TryGetProperty("chatName", out var cn) ? cn.GetString() ?? "Ratatosk" : "Ratatosk";
                var mode     = root.TryGetProperty("mode",     out var mo) ? mo.GetString() ?? "audio" : "audio";
                var emoji    = mode == "video" ? "📹" : "📞";

                // Mode video with caller x gives 📹 Incoming video call from x; any other mode text
                // is shown as given, with 📞.
                var body = caller.Length > 0
                    ? $"{emoji} Incoming {mode} call from {caller}"
                    : $"{emoji} Incoming {mode} call";

                Dispatcher.Invoke(() =>
                {
                    SystemSounds.Asterisk.Play();
                    _tray.BalloonTipTitle = chatName;
                    _tray.BalloonTipText  = body;
                    _tray.BalloonTipIcon  = ToolTipIcon.None;
                    _tray.ShowBalloonTip(20000);
                    ShowAndActivate();
                });
            }
        }
        catch { /* ignore malformed messages */ }
    }

    // ── Updates ───────────────────────────────────────────────────────────────

    private async Task CheckForUpdateAsync()
    {
        // Runs once per load, after the first page setup; a false check leaves no pending update.
        var svc = new UpdateService(_dataDir);
        if (!await svc.CheckAsync()) return;

        // Kept so the next balloon click applies it; update balloons share the single tray icon
        // with chat alerts.
        _pendingUpdate = svc;
        Dispatcher.Invoke(() =>
        {
            _tray.BalloonTipTitle = "Ratatosk Update Available";
            _tray.BalloonTipText  = "A new version is available. Click to download and restart.";
            _tray.BalloonTipIcon  = ToolTipIcon.Info;
            _tray.ShowBalloonTip(15000);
        });
    }

    private async void OnTrayBalloonClicked(object? s, EventArgs e)
    {
        // With no pending update a click just shows the window; otherwise any balloon click,
        // including one on a chat alert, starts the update.
        if (_pendingUpdate is null) { Dispatcher.Invoke(ShowAndActivate); return; }
        var update = _pendingUpdate;
        // Cleared before awaiting, so a second click during the update only shows the window.
        _pendingUpdate = null;
        try
        {
            await update.ApplyUpdateAsync(msg =>
                Dispatcher.Invoke(() => _tray.BalloonTipText = msg));
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() =>
                ShowSplashError($"Update failed:\n{ex.Message}"));
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsChatOrigin(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
        Uri.Compare(u, new Uri(ChatUrl), UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    private void ShowSplashError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            SplashText.Text       = message;
            Splash.Visibility     = Visibility.Visible;
        });
    }

    private NotifyIcon BuildTray()
    {
        var icon = new NotifyIcon
        {
            Text    = "Ratatosk Chat",
            Icon    = LoadIcon(),
            Visible = true
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open",  null, (_, _) => Dispatcher.Invoke(ShowAndActivate));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit",  null, (_, _) => Dispatcher.Invoke(RequestExit));
        icon.ContextMenuStrip = menu;

        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                Dispatcher.Invoke(ShowAndActivate);
        };

        icon.BalloonTipClicked += OnTrayBalloonClicked;

        return icon;
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var stream = WpfApp.GetResourceStream(
                new Uri("pack://application:,,,/Resources/squirrel.ico"));
            if (stream?.Stream is not null)
                return new System.Drawing.Icon(stream.Stream);
        }
        catch { /* fall through to default */ }
        return System.Drawing.SystemIcons.Application;
    }

    private void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void RequestExit()
    {
        // Set before Shutdown so the Closing event raised during shutdown is not turned into a
        // hide.
        _exitRequested = true;
        _snc.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        WpfApp.Current.Shutdown();
    }

    // ── Window event handlers ─────────────────────────────────────────────────

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_exitRequested)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Minimizing removes the window from view, leaving the tray icon or a second launch to
        // bring it back.
        if (WindowState == WindowState.Minimized)
            Hide();
    }
}
