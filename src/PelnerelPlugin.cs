/*
 * Host plugin entry point that sets up the process and opens the panel. X3gInitialize records the
 * single instance, adds a plugin-folder assembly resolver, migrates a legacy token, sets the HTTP
 * user agent, preloads the WebView2 loader and registers two actions. X3gAction routes those
 * actions either to ShowPanel, which checks for updates once, logs in when needed and opens or
 * reuses the dockable window that X3gSetWindowContent fills with PelnerelPanelControl, or to a
 * language menu that saves the choice and pushes it to the active panel. CaptureActiveView lets
 * the bridge render the selected view as a base64 JPEG, and the nested PelnerelConfig holds the
 * plugin's identity constants and keys.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TalmeNex.Pelnerel.Core;
using TalmeNex.Pelnerel.Core.Auth;
using X3g.Plugin;
using PelnerelCore = TalmeNex.Pelnerel.Core;
using Window = X3g.Plugin.Window;

namespace Pelnerel.Pcon
{
    public class PelnerelPlugin : Plugin
    {
        /// <summary>
        /// Current UI language: the one saved in LanguageStore when present, otherwise the pCon UI
        /// language. Read each time so a change made elsewhere is picked up.
        /// </summary>
        internal static string CurrentLanguage { get { return LanguageStore.Load() ?? HostLanguage; } }
        /// <summary>pCon's UI language as a Pelnerel code.</summary>
        internal static readonly string HostLanguage = PelnerelLanguage.Resolve(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        /// <summary>
        /// Set in X3gInitialize; until then CaptureActiveView returns null.
        /// </summary>
        private static PelnerelPlugin sInstance;
        /// <summary>
        /// Set before the check starts, so a failed check is not retried in the same session.
        /// </summary>
        private static bool sUpdateChecked;

        /// <summary>
        /// Returns {base64, mime} or null; every exception is logged and turned into null so the
        /// bridge can reply with an empty capture.
        /// </summary>
        public static string[] CaptureActiveView()
        {
            PelnerelPlugin p = sInstance;
            if (p == null) return null;
            try { return p.DoCaptureView(); }
            catch (Exception ex) { RLog.W("capture error: " + ex.Message); return null; }
        }

        private string[] DoCaptureView()
        {
            ViewManager vm = Viewer;
            if (vm == null) { RLog.W("capture: no Viewer"); return null; }
            View view = vm.SelectedView;
            if (view == null) { RLog.W("capture: no SelectedView"); return null; }

            int w = view.Width;
            int h = view.Height;
            RLog.W("capture view " + w + "x" + h);
            // A view reporting a non-positive size falls back to 1600x1000, which is already under
            // the cap and is not scaled.
            if (w <= 0 || h <= 0) { w = 1600; h = 1000; }
            const int MAX = 2048; // keeps the bridge payload small
            if (w > MAX || h > MAX)
            {
                // Scales both sides by the same factor so the longer side becomes 2048 and the
                // aspect ratio is kept, e.g. 4096x2048 uses f = 0.5 and renders at 2048x1024; each
                // side stays at least 1.
                double f = (double)MAX / Math.Max(w, h);
                w = Math.Max(1, (int)(w * f));
                h = Math.Max(1, (int)(h * f));
            }

            IOpenGLRenderer r = Renderers.OpenGL;
            if (r == null) { RLog.W("capture: no OpenGL renderer"); return null; }
            // Copy the active view's camera onto the renderer so the capture matches what's on screen.
            try { r.Camera.CopyFrom(view.Camera); RLog.W("capture: camera copied from view"); }
            catch (Exception exCam) { RLog.W("capture: camera copy failed " + exCam.Message); }
            IImage img = r.RenderImage(w, h);
            if (img == null) { RLog.W("capture: RenderImage null"); return null; }
            using (System.Drawing.Bitmap bmp = img.ToBitmap())
            using (MemoryStream ms = new MemoryStream())
            {
                // Encoded as JPEG, which is why the returned mime type is fixed to image/jpeg.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                string b64 = Convert.ToBase64String(ms.ToArray());
                RLog.W("capture ok b64len=" + b64.Length);
                return new string[] { b64, "image/jpeg" };
            }
        }

        /// <summary>
        /// Identity values come from the nested PelnerelConfig, not the Pelnerel.Core one.
        /// </summary>
        public override string X3gGetGlobalIdentifier() { return PelnerelConfig.Hash; }
        public override string X3gGetName() { return PelnerelConfig.ModuleId; }
        public override string X3gGetVendor() { return PelnerelConfig.Vendor; }
        public override string X3gGetDescription() { return "Pelnerel — AI visualization for pCon.planner"; }
        public override string X3gGetVersion() { return PelnerelConfig.Version; }

        public override bool X3gInitialize(string pPluginPath)
        {
            // Stored first so CaptureActiveView can reach this instance once a panel exists.
            sInstance = this;
            // Resolve dependencies such as Pelnerel.Core.dll from the plugin's own folder (AssemblyResolve is AppDomain-wide).
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;
            // Runs before any panel opens, so a migrated token is already in the shared store when
            // ShowPanel checks the login state.
            LegacyToken.MigrateIfNeeded();
            PelnerelHttp.SetUserAgent("Pelnerel-pCon/" + PelnerelConfig.Version);
            PelnerelConfig.PluginPath = pPluginPath;
            // Preloaded here, before any window hosting WebView2 is created.
            NativeLoader.PreloadWebView2(pPluginPath);
            X3gActions.RegisterAction(PelnerelConfig.ActionShowPanel);
            X3gActions.RegisterAction(PelnerelConfig.ActionLangMenu);
            // Initialization always reports success, because every step above handles its own
            // failures.
            return true;
        }

        /// <summary>
        /// Matches on the simple name only, so a request for Pelnerel.Core of any version maps to
        /// Pelnerel.Core.dll next to this assembly. Satellite .resources requests and missing files
        /// return null, leaving resolution to other handlers.
        /// </summary>
        private static Assembly ResolveFromPluginFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string simpleName = new AssemblyName(args.Name).Name;
                if (simpleName.EndsWith(".resources", StringComparison.Ordinal)) return null;
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string candidate = Path.Combine(dir, simpleName + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// These host lifecycle callbacks do no work; the assembly resolver and static instance
        /// remain in place.
        /// </summary>
        public override void X3gFinalize() { }
        public override void X3gActivate() { }
        public override void X3gDeactivate() { }
        public override void X3gEvent(EventType pEventType, object pParameter) { }

        /// <summary>
        /// Unknown action keys are ignored, and the arguments string is not used.
        /// </summary>
        public override void X3gAction(string actionKey, string arguments)
        {
            if (actionKey == PelnerelConfig.ActionShowPanel)
            {
                ShowPanel();
                return;
            }
            if (actionKey == PelnerelConfig.ActionLangMenu)
            {
                ShowLangMenu();
            }
        }

        /// <summary>
        /// Opens a fixed five-language context menu at the mouse pointer; StaysOpen false lets an
        /// outside click close it, and errors are only logged.
        /// </summary>
        private void ShowLangMenu()
        {
            try
            {
                ContextMenu menu = new ContextMenu();
                AddLangItem(menu, "English", "en");
                AddLangItem(menu, "Deutsch", "de");
                AddLangItem(menu, "Polski", "pl");
                AddLangItem(menu, "Español", "es");
                AddLangItem(menu, "Italiano", "it");
                menu.Placement = PlacementMode.MousePoint;
                menu.StaysOpen = false;
                menu.IsOpen = true;
            }
            catch (Exception ex) { RLog.W("lang menu error: " + ex.Message); }
        }

        private void AddLangItem(ContextMenu menu, string label, string code)
        {
            MenuItem item = new MenuItem { Header = label, IsChecked = CurrentLanguage == code };
            item.Click += delegate { SetLang(code); };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Persists the resolved code first, so CurrentLanguage already returns it when the active
        /// panel is updated.
        /// </summary>
        private void SetLang(string code)
        {
            string resolved = PelnerelLanguage.Resolve(code);
            LanguageStore.Save(resolved);
            PelnerelPanelControl.SetLanguageActive(resolved);
            RLog.W("lang set " + resolved);
        }

        /// <summary>
        /// Only the window named WindowKey is filled; returning false for other windows leaves them
        /// to the host. A NaN width or height lets the WPF control stretch to the window's size
        /// instead of keeping a fixed size.
        /// </summary>
        public override bool X3gSetWindowContent(Window pWindow)
        {
            if (pWindow.Name == PelnerelConfig.WindowKey)
            {
                PelnerelPanelControl panel = new PelnerelPanelControl();
                // Fill the window pCon sizes.
                panel.Width = double.NaN;
                panel.Height = double.NaN;
                pWindow.Content = panel;
                pWindow.Title = "Pelnerel";
                pWindow.SetInitialClientArea(PelnerelConfig.PanelWidth, PelnerelConfig.PanelHeight);
                return true;
            }
            return false;
        }

        /// <summary>Background update check (once per session); shows the update window when an update is available.</summary>
        private static void CheckForUpdates()
        {
            if (sUpdateChecked) return;
            sUpdateChecked = true;
            // The dispatcher is captured on the calling thread because the continuation runs on
            // the thread pool and must marshal the window back.
            Dispatcher disp = Dispatcher.CurrentDispatcher;
            PelnerelUpdate.CheckAsync(PelnerelConfig.UpdateHostSlug, PelnerelConfig.Version).ContinueWith(delegate(Task<UpdateInfo> t)
            {
                UpdateInfo info = null;
                // A faulted or cancelled check makes Result throw; that is swallowed and treated
                // the same as no update.
                try { info = t.Result; } catch { /* swallow check failure */ }
                if (info != null)
                {
                    disp.BeginInvoke((Action)(delegate { PelnerelUpdateWindow.ShowFor(info); }));
                }
            }, TaskScheduler.Default);
        }
        /// <summary>
        /// When logged in, the token refresh is not awaited and the window opens immediately;
        /// otherwise the login flow opens it after it completes.
        /// </summary>
        private void ShowPanel()
        {
            RLog.W("ShowPanel loggedIn=" + DeviceCodeAuth.IsLoggedIn);
            CheckForUpdates();
            if (DeviceCodeAuth.IsLoggedIn)
            {
                // Fire-and-forget token refresh, then open the window right away.
                DeviceCodeAuth.RefreshIfNeededAsync();
                OpenWindow();
            }
            else
            {
                LoginThenOpen(Dispatcher.CurrentDispatcher);
            }
        }

        /// <summary>
        /// Async void so ShowPanel returns while login runs. A false result without an exception
        /// shows a generic message, while a thrown exception shows its own message; either way the
        /// UI step is sent back to the captured dispatcher.
        /// </summary>
        private async void LoginThenOpen(Dispatcher disp)
        {
            bool ok = false;
            string err = null;
            string label = "pCon.planner on " + SafeMachineName();
            try { ok = await DeviceCodeAuth.LoginAsync(label); }
            catch (Exception ex) { err = ex.Message; }
            RLog.W("LoginThenOpen ok=" + ok + (err != null ? " err=" + err : ""));
            Action open = delegate
            {
                if (ok) OpenWindow();
                else MessageBox.Show(err ?? "Login was not completed.", "Pelnerel");
            };
            if (disp.CheckAccess()) open();
            else disp.BeginInvoke(open);
        }

        private static string SafeMachineName()
        {
            // Falls back to "Unknown" so the login label can always be built.
            try { return Environment.MachineName; } catch { return "Unknown"; }
        }

        /// <summary>
        /// Reuses the window registered under WindowKey when one exists, otherwise creates it. A
        /// null window is left hidden, and only a window that already existed is reloaded.
        /// </summary>
        private void OpenWindow()
        {
            Window existing = Windows.GetWindow(PelnerelConfig.WindowKey);
            bool wasOpen = existing != null;
            Window win = existing ?? Windows.CreateDockableWindow(PelnerelConfig.WindowKey);
            if (win != null) win.Visible = true;
            // The dockable window is a singleton: on a re-open, reload the panel so it picks up the
            // current stored login. A fresh window already navigates on its own.
            if (wasOpen) PelnerelPanelControl.ReloadActive();
        }
    }
    /// <summary>Plugin-layer constants.</summary>
    internal static class PelnerelConfig
    {
        /// <summary>
        /// Used for the HTTP user agent, the update check, PanelUrl and the version reported to the
        /// host.
        /// </summary>
        public const string Version = "1.0.4";

        /// <summary>Debug build flag.</summary>
        public const bool DebugMode = false;

        /// <summary>Update endpoint host slug.</summary>
        public const string UpdateHostSlug = "pcon-planner";

        // Module identity: must match the manifest exactly.
        /// <summary>The module name reported to pCon.planner.</summary>
        public const string ModuleId = "BririNia";
        /// <summary>The manifest Hash.</summary>
        public const string Hash = "1EAEE6F52982114D64D863FA886050D9";
        /// <summary>The manifest Vendor.</summary>
        public const string Vendor = "Pelnerel";
        /// <summary>Programmatic action key that opens the panel.</summary>
        public const string ActionShowPanel = "egr::Pelnerel::ShowPanel";
        /// <summary>Programmatic action key that opens the language picker.</summary>
        public const string ActionLangMenu = "egr::Pelnerel::LangMenu";
        /// <summary>The single dockable-window name (one instance, never multiple).</summary>
        public const string WindowKey = "PelnerelPanel";
        /// <summary>Initial pCon window width.</summary>
        public const int PanelWidth = 460;
        /// <summary>Initial pCon window height.</summary>
        public const int PanelHeight = 760;

        /// <summary>The hosted panel page URL for this version.</summary>
        public static string PanelUrl { get { return PelnerelCore.PelnerelConfig.PanelUrl(Version); } }

        /// <summary>The plugin install folder, captured in X3gInitialize.</summary>
        public static string PluginPath = "";
    }
}
