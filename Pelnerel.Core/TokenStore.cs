using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TalmeNex.Pelnerel.Core
{
    /// <summary>
    /// The signed-in user's access token and its expiry, protected for the current user with DPAPI.
    /// </summary>
    public static class TokenStore
    {
        private const string FileName = "session.bin";

        public static bool HasValidToken { get { return Load() != null; } }

        public static void Save(string token, DateTime expiryUtc)
        {
            byte[] plain = Encoding.UTF8.GetBytes(expiryUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n" + token);
            byte[] data = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            UserData.Write(FileName, Convert.ToBase64String(data));
        }

        /// <summary>The token while it has not expired; null when missing, expired or unreadable.</summary>
        public static string Load()
        {
            string token;
            DateTime expiryUtc;
            return TryRead(out token, out expiryUtc) && expiryUtc > DateTime.UtcNow ? token : null;
        }

        public static void Clear()
        {
            UserData.Delete(FileName);
        }

        /// <summary>The stored token and its expiry, expired or not.</summary>
        internal static bool TryRead(out string token, out DateTime expiryUtc)
        {
            token = null;
            expiryUtc = DateTime.MinValue;
            try
            {
                string text = UserData.Read(FileName);
                if (text == null) return false;
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split(new[] { '\n' }, 2);
                if (parts.Length != 2 || parts[1].Length == 0) return false;
                expiryUtc = new DateTime(long.Parse(parts[0], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                token = parts[1];
                return true;
            }
            catch { return false; }
        }
    }
}
