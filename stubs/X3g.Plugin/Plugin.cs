// STAND-IN for the pCon.planner host's plug-in API (X3g.Plugin), so the plug-in builds and its
// non-WPF jobs run here. The host program is not rebuilt: this holds only the members that
// PelnerelPlugin calls, its windows are plain records, and its renderer draws nothing.
using System.Collections.Generic;
using System.Drawing;

namespace X3g.Plugin
{
    public enum EventType { None }

    /// <summary>The base class of a host plug-in; the host calls the X3g* members.</summary>
    public abstract class Plugin
    {
        protected Plugin()
        {
            Viewer = new ViewManager();
            Renderers = new RendererManager();
            Windows = new WindowManager(this);
            X3gActions = new ActionManager();
        }

        public ViewManager Viewer { get; private set; }
        public RendererManager Renderers { get; private set; }
        public WindowManager Windows { get; private set; }
        public ActionManager X3gActions { get; private set; }

        public abstract string X3gGetGlobalIdentifier();
        public abstract string X3gGetName();
        public abstract string X3gGetVendor();
        public abstract string X3gGetDescription();
        public abstract string X3gGetVersion();
        public abstract bool X3gInitialize(string pPluginPath);
        public abstract void X3gFinalize();
        public abstract void X3gActivate();
        public abstract void X3gDeactivate();
        public abstract void X3gEvent(EventType pEventType, object pParameter);
        public abstract void X3gAction(string actionKey, string arguments);
        public abstract bool X3gSetWindowContent(Window pWindow);
    }

    public sealed class ViewManager
    {
        /// <summary>The view the user works in; null when none is selected.</summary>
        public View SelectedView { get; set; }
    }

    public sealed class View
    {
        public View(int width, int height)
        {
            Width = width;
            Height = height;
            Camera = new Camera();
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Camera Camera { get; private set; }
    }

    public sealed class Camera
    {
        public void CopyFrom(Camera other) { }
    }

    public interface IImage
    {
        Bitmap ToBitmap();
    }

    public interface IOpenGLRenderer
    {
        Camera Camera { get; }
        IImage RenderImage(int width, int height);
    }

    public sealed class RendererManager
    {
        public RendererManager() { OpenGL = new BlankRenderer(); }

        public IOpenGLRenderer OpenGL { get; set; }

        /// <summary>Draws nothing: every image is blank, of the size asked.</summary>
        private sealed class BlankRenderer : IOpenGLRenderer, IImage
        {
            private int mWidth, mHeight;
            private readonly Camera mCamera = new Camera();

            public Camera Camera { get { return mCamera; } }

            public IImage RenderImage(int width, int height)
            {
                mWidth = width;
                mHeight = height;
                return this;
            }

            public Bitmap ToBitmap()
            {
                Bitmap bmp = new Bitmap(mWidth, mHeight);
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                return bmp;
            }
        }
    }

    public sealed class Window
    {
        public Window(string name) { Name = name; }

        public string Name { get; private set; }
        public string Title { get; set; }
        public object Content { get; set; }
        public bool Visible { get; set; }

        public void SetInitialClientArea(int width, int height) { }
    }

    public sealed class WindowManager
    {
        private readonly Plugin mPlugin;
        private readonly Dictionary<string, Window> mWindows = new Dictionary<string, Window>();

        public WindowManager(Plugin plugin) { mPlugin = plugin; }

        public Window GetWindow(string name)
        {
            Window w;
            return mWindows.TryGetValue(name, out w) ? w : null;
        }

        /// <summary>As the host does, asks the plug-in to fill a new window; null when it doesn't.</summary>
        public Window CreateDockableWindow(string name)
        {
            Window w = new Window(name);
            if (!mPlugin.X3gSetWindowContent(w)) return null;
            mWindows[name] = w;
            return w;
        }
    }

    public sealed class ActionManager
    {
        private readonly List<string> mRegistered = new List<string>();

        public IList<string> Registered { get { return mRegistered; } }

        public void RegisterAction(string actionKey) { mRegistered.Add(actionKey); }
    }
}
