using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TalmeNex.Pelnerel.Core;
using PelnerelCore = TalmeNex.Pelnerel.Core;

namespace Pelnerel.Pcon
{
    /// <summary>
    /// Hosts the WebView2 manager panel of the plugin.
    /// </summary>
    public class PelnerelPanelControl : UserControl
    {
        /// <summary>
        /// The embedded browser is created once per control and is never replaced, so every later
        /// null check on it only guards against a missing core.
        /// </summary>
        private readonly WebView2 mWeb;
        private PelnerelBridge mBridge;
        private bool mInitStarted;
        private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(5);
        private DispatcherTimer mHeartbeat;
        private bool mPanelReady;

        /// <summary>
        /// The most recently constructed panel; the static entry points act on this instance only,
        /// and they do nothing while it is null.
        /// </summary>
        private static PelnerelPanelControl sActive;

        /// <summary>Reload the active manager panel WebView in place (used after login/logout events).</summary>
        public static void ReloadActive()
        {
            var a = sActive;
            if (a == null || a.mWeb == null) return;
            try
            {
                // Marshals the reload onto the browser's UI thread, because callers such as bridge
                // callbacks may run elsewhere; the call returns before the reload finishes.
                a.mWeb.Dispatcher.BeginInvoke(new Action(async () => { await a.LoadPanelOrSplashAsync(); }));
            }
            catch { }
        }

        /// <summary>Push the active UI language into the WebView2 panel (no reload).</summary>
        public static void SetLanguageActive(string code)
        {
            var a = sActive;
            // The language change is dropped without error while the bridge is not yet attached.
            if (a != null && a.mBridge != null) a.mBridge.SetLanguage(code);
        }

        public PelnerelPanelControl()
        {
            // Construction replaces any earlier active panel, so a second panel takes over the
            // static reload and language calls.
            sActive = this;
            mWeb = new WebView2();
            // Persistent per-user WebView2 profile
            string profile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya", "WebView2");
            // A failure to create the folder is ignored here; browser startup then reports any
            // real problem through the catch in OnLoaded.
            try { System.IO.Directory.CreateDirectory(profile); } catch { }
            mWeb.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = profile };
            Content = mWeb;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-parented, so this flag makes
            // initialization run only once.
            if (mInitStarted) return;
            mInitStarted = true;
            try
            {
                await mWeb.EnsureCoreWebView2Async();
                CoreWebView2 core = mWeb.CoreWebView2;

                // The bridge must be attached before the policy handlers and the first navigation,
                // so the panel's ready signal is never missed.
                mBridge = new PelnerelBridge(core, mWeb.Dispatcher, PelnerelPlugin.CurrentLanguage, PelnerelConfig.Version)
                {
                    OnPanelReady = () => { mPanelReady = true; StopHeartbeat(); },
                    OnReloadRequested = ReloadActive,
                    OnLogoutRequested = ReloadActive,
                    OnPreviewRequested = ShowPreview
                };
                await mBridge.AttachAsync();

                // Navigation policy: anything that is not an allowed target stays blocked.
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;

                await LoadPanelOrSplashAsync();
            }
            catch (Exception ex)
            {
                // Any init failure leaves the panel blank without a splash, because there is no
                // core to navigate.
                RLog.W("WebView2 init FAILED: " + ex.Message);
            }
        }

        private static void ShowPreview(string base64, string mime)
        {
            // A malformed base64 payload or undecodable image is logged and shows no window; the
            // mime argument is not used.
            try { RayaPreviewWindow.ShowImage(Convert.FromBase64String(base64)); }
            catch (Exception ex) { RLog.W("preview failed: " + ex.Message); }
        }

        /// <summary>Navigate to the panel, or to the offline splash when the server is unreachable.</summary>
        private async Task LoadPanelOrSplashAsync()
        {
            // Clearing the flag first means a ready signal from the previous page cannot satisfy
            // the new heartbeat.
            mPanelReady = false;
            StopHeartbeat();
            // The probe is awaited before the core is read, so the core can be checked after any
            // delay caused by the probe.
            bool up = await PelnerelHttp.ReachableAsync(3);
            CoreWebView2 core = mWeb != null ? mWeb.CoreWebView2 : null;
            if (core == null) return;
            if (up)
            {
                core.Navigate(PelnerelConfig.PanelUrl);
                // The server answered, but the panel must still report that it is ready;
                // otherwise the heartbeat falls back to the splash.
                StartHeartbeat();
            }
            else
            {
                RLog.W("panel unreachable -> offline splash; probe: " + (PelnerelHttp.LastProbeError ?? "no detail"));
                ShowSplash();
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // A blocked target is cancelled outright, with no fallback page; the current page
            // stays shown.
            if (!PelnerelCore.PelnerelConfig.IsAllowedNavigation(e.Uri))
            {
                RLog.W("navigation BLOCKED: " + e.Uri);
                e.Cancel = true;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only failures switch to the splash; a successful load still depends on the heartbeat
            // to confirm the panel is ready.
            if (e.IsSuccess) return;
            StopHeartbeat();
            RLog.W("navigation failed (" + e.WebErrorStatus + ") -> offline splash");
            ShowSplash();
        }

        private void ShowSplash()
        {
            try
            {
                var core = mWeb != null ? mWeb.CoreWebView2 : null;
                // NavigateToString keeps the splash in memory, so it also works when the server
                // cannot be reached.
                if (core != null) core.NavigateToString(OfflineSplash.Html(PelnerelPlugin.CurrentLanguage));
            }
            catch { }
        }

        // ---- panel-ready heartbeat (covers a server that is up but the panel is not being served) ----

        private void StartHeartbeat()
        {
            // Restarting replaces any running timer, so at most one timeout is pending at a time.
            StopHeartbeat();
            mHeartbeat = new DispatcherTimer { Interval = HeartbeatTimeout };
            mHeartbeat.Tick += OnHeartbeatTick;
            mHeartbeat.Start();
        }

        private void OnHeartbeatTick(object sender, EventArgs e)
        {
            // This is a one-shot check: the timer is stopped on its first tick, so a panel that is
            // slow to answer is checked only once.
            StopHeartbeat();
            if (!mPanelReady)
            {
                RLog.W("no panelReady within timeout -> offline splash");
                ShowSplash();
            }
        }

        private void StopHeartbeat()
        {
            if (mHeartbeat == null) return;
            // Unhooking the handler as well as stopping the timer means a tick already queued
            // cannot reach this control.
            try { mHeartbeat.Stop(); mHeartbeat.Tick -= OnHeartbeatTick; } catch { }
            mHeartbeat = null;
        }
    }
}
