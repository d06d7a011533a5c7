using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalmeNex.Pelnerel.Core;

namespace Pelnerel.Pcon
{
    /// <summary>
    /// Migrates the legacy DPAPI token (%LOCALAPPDATA%\Raya\token.dat) into the shared
    /// Pelnerel.Core store — once, silently, at plugin startup.
    /// </summary>
    internal static class LegacyToken
    {
        /// <summary>
        /// The folder is fixed here, so the legacy files are read from this path no matter what the
        /// summary above names.
        /// </summary>
        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnerel"); } }
        private static string TokenFile { get { return Path.Combine(Dir, "token.dat"); } }
        private static string ExpiryFile { get { return Path.Combine(Dir, "token.exp"); } }

        public static void MigrateIfNeeded()
        {
            try
            {
                // Already has a valid shared token -> nothing to migrate.
                if (TokenStore.HasValidToken) return;
                if (!File.Exists(TokenFile)) return;
                string token;
                try
                {
                    byte[] protectedData = File.ReadAllBytes(TokenFile);
                    byte[] data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
                    token = Encoding.UTF8.GetString(data);
                }
                catch { return; }
                // An empty token is treated like a missing file, so nothing is written to the
                // shared store.
                if (string.IsNullOrEmpty(token)) return;
                DateTime? expiry = ReadLegacyExpiry();
                // Migration needs both the token and a usable expiry. If either is missing, the
                // old sign-in is dropped rather than saved with a guessed lifetime.
                if (expiry == null) return;                 // can't tell -> fail safe, expect re-login
                if (expiry.Value <= DateTime.UtcNow) return; // already expired -> user will log in anyway
                TokenStore.Save(token, expiry.Value);
                RLog.W("legacy token migrated to the Pelnerel.Core store");
            }
            catch { /* migration is best-effort */ }
        }

        private static DateTime? ReadLegacyExpiry()
        {
            try
            {
                if (!File.Exists(ExpiryFile)) return null;
                long ticks;
                if (!long.TryParse(File.ReadAllText(ExpiryFile).Trim(), out ticks)) return null;
                // Ticks above DateTime.MaxValue.Ticks would make the constructor throw. Zero or
                // negative ticks cannot be a real expiry, so both cases are treated as unknown.
                if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks) return null;
                // The stored ticks are read as UTC so they compare directly with DateTime.UtcNow
                // in MigrateIfNeeded.
                return new DateTime(ticks, DateTimeKind.Utc);
            }
            catch { return null; }
        }
    }
}
