/*
 * Loads WebView2Loader.dll from the plugin folder into the process by full path, at most once per
 * process, ignoring every failure and the returned handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Pelnerel.Pcon
{
    internal static class NativeLoader
    {
        private static bool sDone;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static void PreloadWebView2(string pluginPath)
        {
            if (sDone) return;
            // The flag is set before the checks, so later calls do nothing even when the first
            // call had an empty path or failed.
            sDone = true;
            try
            {
                if (string.IsNullOrEmpty(pluginPath)) return;
                string dll = Path.Combine(pluginPath, "WebView2Loader.dll");
                if (File.Exists(dll)) LoadLibrary(dll);
            }
            catch { /* best-effort */ }
        }
    }
}
