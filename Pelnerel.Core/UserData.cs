/*
 * Maps a bare file name to a path under the user's local application data and reads, writes or
 * deletes it there. Read and Delete swallow errors, while Write lets them reach the caller.
 */
using System;
using System.IO;

namespace TalmeNex.Pelnerel.Core
{
    /// <summary>Per-user files of Pelnerel.Core, under LocalApplicationData\Pelnerel\Core.</summary>
    internal static class UserData
    {
        private static string PathOf(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnerel", "Core", name);
        }

        /// <summary>The file's text, or null when it is missing or unreadable.</summary>
        public static string Read(string name)
        {
            try
            {
                string path = PathOf(name);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch { return null; }
        }

        public static void Write(string name, string text)
        {
            string path = PathOf(name);
            // Creates the folder on the first write, so callers need no setup step; the text then
            // replaces any earlier content.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static void Delete(string name)
        {
            try { File.Delete(PathOf(name)); } catch { }
        }
    }
}
