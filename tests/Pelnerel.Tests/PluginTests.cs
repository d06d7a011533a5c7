/*
 * Runs PelnerelPlugin against the X3g.Plugin host classes. The tests cover initialization and
 * action registration, capture of the selected view, moving an older token file into TokenStore,
 * and log roll-over. StartPlugin sets the selected view before X3gInitialize. The static
 * CaptureActiveView is expected to follow the plug-in started last, which is how the capture test
 * switches to a run with no view.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Pelnerel.Pcon;
using TalmeNex.Pelnerel.Core;
using X3g.Plugin;
using Xunit;

namespace Pelnerel.Tests
{
    public class PluginTests
    {
        public PluginTests() { TestEnv.Init(); }

        private static PelnerelPlugin StartPlugin(View view)
        {
            PelnerelPlugin plugin = new PelnerelPlugin();
            plugin.Viewer.SelectedView = view;
            // The test's base directory serves as the plug-in path, and initialization must
            // succeed before any other check makes sense.
            Assert.True(plugin.X3gInitialize(AppDomain.CurrentDomain.BaseDirectory));
            return plugin;
        }

        [Fact]
        public void InitializeRegistersBothActions()
        {
            PelnerelPlugin plugin = StartPlugin(null);
            // ActionManager keeps keys in a list, so this also fixes the order: the panel action
            // is registered before the language menu.
            Assert.Equal(new[] { "egr::Pelnerel::ShowPanel", "egr::Pelnerel::LangMenu" }, plugin.X3gActions.Registered);
        }

        [Fact]
        public void CaptureScalesALargeViewToAJpegOfAtMost2048()
        {
            // The host renderer here returns a blank image of the asked size, so only the sizing
            // is tested. A 4096 by 2048 view keeps its 2:1 ratio and comes down to 2048 by 1024,
            // with the longer side capped at 2048.
            StartPlugin(new View(4096, 2048));
            string[] capture = PelnerelPlugin.CaptureActiveView();
            Assert.Equal("image/jpeg", capture[1]);
            using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String(capture[0]))))
            {
                Assert.Equal(new Size(2048, 1024), img.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
            }

            // With no selected view the capture gives null rather than an image pair.
            StartPlugin(null);
            Assert.Null(PelnerelPlugin.CaptureActiveView());
        }

        private static void WriteLegacyToken(string token, DateTime? expiryUtc)
        {
            // The older format keeps the token in token.dat, encrypted with DPAPI for the current
            // user, and its expiry as UTC ticks in token.exp. Clearing the new store afterwards
            // makes migration the only possible source of a token.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnerel");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "token.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
            string exp = Path.Combine(dir, "token.exp");
            // A null expiry deletes token.exp, leaving a token with no expiry record.
            if (expiryUtc == null) File.Delete(exp);
            else File.WriteAllText(exp, expiryUtc.Value.Ticks.ToString());
            TokenStore.Clear();
        }

        [Fact]
        public void LegacyTokenWithFutureExpiryMovesIntoTheStore()
        {
            WriteLegacyToken("legacy-1", DateTime.UtcNow.AddDays(3));
            LegacyToken.MigrateIfNeeded();
            Assert.Equal("legacy-1", TokenStore.Load());
        }

        [Fact]
        public void LegacyTokenWithoutOrWithPastExpiryIsDropped()
        {
            // A missing expiry file, or an expiry in the past, means the older token is not
            // carried over and the store stays empty.
            WriteLegacyToken("legacy-2", null);
            LegacyToken.MigrateIfNeeded();
            Assert.Null(TokenStore.Load());

            WriteLegacyToken("legacy-3", DateTime.UtcNow.AddMinutes(-5));
            LegacyToken.MigrateIfNeeded();
            Assert.Null(TokenStore.Load());
        }
    
        [Fact]
        public void LogRollsOverPast256KB()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnerel", "pelnerel.log");
            // The first write makes sure the log file exists. Padding it with 256 KiB of x pushes
            // it past the limit, so the next write starts a new file. That file holds only the new
            // line, ending in two spaces, the text and CRLF, which keeps it under 100 characters.
            RLog.W("first");
            File.AppendAllText(log, new string('x', 256 * 1024));
            RLog.W("after roll-over");
            string text = File.ReadAllText(log);
            Assert.EndsWith("  after roll-over\r\n", text);
            Assert.True(text.Length < 100);
        }
    }
}
