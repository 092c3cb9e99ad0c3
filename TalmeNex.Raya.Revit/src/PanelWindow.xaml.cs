using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using TalmeNex.Raya.Core;

namespace TalmeNex.Raya.Revit;

/// <summary>The Raya Design panel in a WebView2 window.
/// Smart startup: if the server answers, load the panel and start the heartbeat;
/// if the panel admits nothing within 5 s — or the server was unreachable — we
/// navigate to a local offline splash.
///
/// WPF UI thread. :D</summary>
public partial class PanelWindow : Window
{
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(5);

    private RayaBridge? _bridge;
    private System.Windows.Threading.DispatcherTimer? _heartbeat;
    private bool _panelReady;

    public PanelWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // There MUST be a WebView2 user data folder — many Revit plugins share one
        // host, so without it they clash ("cannot run at the same time").
        string userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya", "WebView2");
        Directory.CreateDirectory(userData);

        // The environment must exist before EnsureCoreWebView2Async, which binds the control to
        // this user data folder.
        var env = await CoreWebView2Environment.CreateAsync(null, userData);
        await WebView.EnsureCoreWebView2Async(env);

        // Saved choice wins; otherwise the Revit UI language from startup.
        _lang = LanguageStore.Load() ?? RayaApp.HostLanguage;
        _bridge = new RayaBridge(WebView.CoreWebView2, _lang, RayaVersion.Value)
        {
            OnLogoutRequested = () => Dispatcher.Invoke(Close), // sidebar LogOut closes the app
            OnPanelReady = () => Dispatcher.Invoke(OnPanelReadyReceived),
            OnReloadRequested = () => Dispatcher.Invoke(async () => await LoadPanelOrSplashAsync()),
            OnPreviewRequested = (b64, mime) => Dispatcher.Invoke(() => OpenPreview(b64, mime)),
        };
        // Bridge is attached before any navigation so the panel can call into it from its first
        // page load.
        await _bridge.AttachAsync();

        // Handlers are hooked before the first Navigate so the initial load is filtered and its
        // failure reaches the splash.
        WebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
        WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

        await LoadPanelOrSplashAsync();
    }

    private async Task LoadPanelOrSplashAsync()
    {
        // Reset on every (re)load, so a ready signal from an earlier page cannot cancel this
        // load's timeout.
        _panelReady = false;
        StopHeartbeat();
        // The argument 3 is passed straight to ReachableAsync; when it reports false the panel URL
        // is never tried.
        if (await RayaHttp.ReachableAsync(3))
        {
            WebView.CoreWebView2.Navigate(RayaConfig.PanelUrl(RayaVersion.Value));
            StartHeartbeat();
        }
        else
        {
            ShowSplash();
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Any URI RayaConfig rejects is blocked, including links clicked inside the panel.
        if (!RayaConfig.IsAllowedNavigation(e.Uri))
            e.Cancel = true;
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed load stops the timeout and replaces the page with the local splash.
        if (!e.IsSuccess)
        {
            StopHeartbeat();
            ShowSplash();
        }
    }

    private void OnPanelReadyReceived()
    {
        _panelReady = true;
        // Once the panel reports ready, the timeout must not fire and replace it with the splash.
        StopHeartbeat();
    }

    private void ShowSplash()
    {
        // Uses the current _lang, so a language switch is reflected the next time the splash is
        // shown.
        try { WebView.CoreWebView2.NavigateToString(OfflineSplash.Html(_lang)); }
        catch { }
    }

    private void StartHeartbeat()
    {
        // Restarting always drops a previous timer so only one countdown is ever live.
        StopHeartbeat();
        _heartbeat = new System.Windows.Threading.DispatcherTimer { Interval = HeartbeatTimeout };
        _heartbeat.Tick += (_, _) =>
        {
            // One-shot: the timer stops itself on its first tick, 5 s after the navigation
            // started.
            StopHeartbeat();
            if (!_panelReady)
                ShowSplash();
        };
        _heartbeat.Start();
    }

    private void StopHeartbeat()
    {
        if (_heartbeat != null)
        {
            _heartbeat.Stop();
            _heartbeat = null;
        }
    }

    /// <summary>Opens one generation's image in its own zoom/pan window (native WPF).</summary>
    private void OpenPreview(string base64, string mime)
    {
        var w = new PreviewWindow(base64, mime) { Owner = this };
        w.Show();   // non-modal: the user can keep switching between previews
    }

    /// <summary>
    /// Default used only until OnLoaded reads the stored or host language.
    /// </summary>
    private string _lang = "en";

    /// <summary>A language button on the ribbon is pressed while this
    /// window is open: push the change into the panel (over the bridge).</summary>
    public void SetLanguage(string lang)
    {
        _lang = RayaLanguage.Resolve(lang);
        _bridge?.SetLanguage(_lang);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer prevents a late tick from navigating a WebView that is being torn
        // down.
        StopHeartbeat();
        _bridge?.Dispose();
        base.OnClosed(e);
    }
}
