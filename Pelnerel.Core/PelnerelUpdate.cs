/*
 * Asks the server's update feed for the latest release of a product and decides whether to offer
 * it. CheckAsync reads the JSON into UpdateInfo and compares versions. It then consults two
 * per-product files kept through UserData: the skipped version that SaveSkipped writes, and the
 * UTC ticks of the last remind-later choice that RemindLater writes. A reminder hides every offer
 * for 24 hours, while a skip hides only that exact version string.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalmeNex.Pelnerel.Core
{
    /// <summary>
    /// Filled from the feed with case-insensitive names, so "version", "downloadUrl" and
    /// "releaseNotes" land in these properties.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
    }

    /// <summary>The update feed, with the user's skip and remind-later choices kept per product.</summary>
    public static class PelnerelUpdate
    {
        private static readonly TimeSpan RemindInterval = TimeSpan.FromHours(24);

        /// <summary>The latest release when it is newer, not skipped, and no reminder is pending; else null.</summary>
        public static async Task<UpdateInfo> CheckAsync(string product, string currentVersion)
        {
            string json;
            using (HttpResponseMessage resp = await PelnerelHttp.Client.GetAsync(PelnerelHttp.Url("/update/" + Uri.EscapeDataString(product))).ConfigureAwait(false))
            {
                // A status that is not a success throws HttpRequestException to the caller instead
                // of returning null.
                resp.EnsureSuccessStatusCode();
                json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            UpdateInfo info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Version latest, current;
            // Either version failing to parse gives null. Parts compare as numbers, so latest
            // "1.10.0" is newer than current "1.9.3".
            if (info == null || !System.Version.TryParse(info.Version, out latest) || !System.Version.TryParse(currentVersion, out current)) return null;
            if (latest <= current) return null;
            // The comparison is on the raw string, so a skip saved as "2.0" does not hide a feed
            // version "2.0.0".
            if (UserData.Read(SkipFile(product)) == info.Version) return null;
            long remindedTicks;
            // A reminder set at 09:00 UTC hides offers until 09:00 the next day; a missing or
            // unparseable file blocks nothing.
            if (long.TryParse(UserData.Read(RemindFile(product)), NumberStyles.Integer, CultureInfo.InvariantCulture, out remindedTicks)
                && DateTime.UtcNow - new DateTime(remindedTicks, DateTimeKind.Utc) < RemindInterval) return null;
            return info;
        }

        public static void SaveSkipped(string product, string version)
        {
            UserData.Write(SkipFile(product), version);
        }

        public static void RemindLater(string product)
        {
            // Stored as invariant ticks so that CheckAsync's invariant long.TryParse reads it
            // back.
            UserData.Write(RemindFile(product), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        }

        private static string SkipFile(string product) { return "update-" + product + ".skip"; }
        private static string RemindFile(string product) { return "update-" + product + ".remind"; }
    }
}
