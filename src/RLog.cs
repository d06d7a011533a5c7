using System;
using System.IO;

namespace Pelnerel.Pcon
{
    /// <summary>Diagnostic log → %LOCALAPPDATA%\Raya\pelnerel.log.</summary>
    internal static class RLog
    {
        private static readonly object sLock = new object();
        private static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnerel", "pelnerel.log");
            }
        }

        public static void W(string msg)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The lock keeps the size check, delete and append from interleaving across
                // threads in this process. It does not coordinate with other processes.
                lock (sLock)
                {
                    // Roll over past ~256 KB so the log can't grow unbounded for a long-running host.
                    try
                    {
                        FileInfo f = new FileInfo(path);
                        // The whole file is deleted rather than trimmed, so history older than the
                        // last roll-over is lost. The limit is 256 * 1024 = 262144 bytes.
                        if (f.Exists && f.Length > 256 * 1024) File.Delete(path);
                    }
                    catch { /* size probe is best-effort; appending still works */ }
                    // Timestamps use local time, not UTC.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + "\r\n");
                }
            }
            catch { /* logging must never throw */ }
        }
    }
}
