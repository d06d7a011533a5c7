// The host's part, as pCon.planner plays it: creates the plug-in with the X3g.Plugin stand-in,
// initializes it, captures the view and opens the panel on a Dispatcher loop.
// Usage: Pelnerel.Example <viewWidth> <viewHeight> <capture.jpg>
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Pelnerel.Pcon;
using X3g.Plugin;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Pelnerel.Example <viewWidth> <viewHeight> <capture.jpg>");
            return 2;
        }
        PelnerelPlugin plugin = new PelnerelPlugin();
        plugin.Viewer.SelectedView = new View(int.Parse(args[0]), int.Parse(args[1]));

        string folder = Path.GetDirectoryName(typeof(PelnerelPlugin).Assembly.Location);
        Console.WriteLine("X3gInitialize(" + folder + ") -> " + plugin.X3gInitialize(folder));
        Console.WriteLine("plug-in: " + plugin.X3gGetName() + " " + plugin.X3gGetVersion() + " by " + plugin.X3gGetVendor()
            + ", id " + plugin.X3gGetGlobalIdentifier() + " (" + plugin.X3gGetDescription() + ")");
        foreach (string action in plugin.X3gActions.Registered) Console.WriteLine("registered action: " + action);

        string[] capture = PelnerelPlugin.CaptureActiveView();
        if (capture == null) Console.WriteLine("CaptureActiveView -> null");
        else
        {
            File.WriteAllBytes(args[2], Convert.FromBase64String(capture[0]));
            Console.WriteLine("CaptureActiveView -> " + capture[1] + ", written to " + args[2]);
        }

        // The host's UI thread: the panel action runs on a Dispatcher loop, which ends at the first
        // step that throws (under Mono: the first one that touches WPF).
        Dispatcher ui = Dispatcher.CurrentDispatcher;
        SynchronizationContext.SetSynchronizationContext(new UiContext(ui));
        ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
        {
            Console.WriteLine("X3gAction(egr::Pelnerel::ShowPanel)");
            plugin.X3gAction("egr::Pelnerel::ShowPanel", "");
            Console.WriteLine("X3gAction returned; waiting for the update check and sign-in");
        }));
        try { Dispatcher.Run(); }
        catch (Exception ex)
        {
            // A step run by the loop threw; Mono's loop hands it out wrapped by its invoke.
            Exception e = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Console.WriteLine("threw: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>Resumes awaits on the UI thread, as WPF's Dispatcher does (Mono's WindowsBase has no working one).</summary>
    private sealed class UiContext : SynchronizationContext
    {
        private readonly Dispatcher mUi;

        public UiContext(Dispatcher ui) { mUi = ui; }

        public override void Post(SendOrPostCallback d, object state)
        {
            mUi.BeginInvoke(DispatcherPriority.Normal, (Action)(() => d(state)));
        }
    }
}
