using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Pelnerel.Core.Api;

namespace TalmeNex.Pelnerel.Core.Auth
{
    /// <summary>Device-code sign-in (RFC 8628), token refresh and sign-out against the Pelnerel server.</summary>
    public static class DeviceCodeAuth
    {
        /// <summary>
        /// The same id goes with the code request and with every poll.
        /// </summary>
        private const string ClientId = "pelnerel-pcon";

        /// <summary>
        /// True only while a stored token exists and has not expired. The server is not asked.
        /// </summary>
        public static bool IsLoggedIn { get { return TokenStore.HasValidToken; } }

        /// <summary>
        /// Asks for a code for the device named by the label, opens the verification page, then polls
        /// until the code is approved (true, token stored), denied or expired (false).
        /// </summary>
        public static async Task<bool> LoginAsync(string label)
        {
            // Nothing cancels this call. A refusal of the code request throws ApiException to the
            // caller instead of returning false.
            JsonElement code = await PostAsync("/auth/device/code", new Dictionary<string, string> { { "client_id", ClientId }, { "device_name", label } }, null, CancellationToken.None).ConfigureAwait(false);
            // A reply without a string device_code throws here.
            string deviceCode = code.GetProperty("device_code").GetString();
            // Missing, non-numeric or non-positive values fall back to 5 s between polls and 600 s
            // until the code expires.
            int interval = Seconds(code, "interval", 5);
            DateTime deadline = DateTime.UtcNow.AddSeconds(Seconds(code, "expires_in", 600));
            // The complete URI is preferred when present. A browser that fails to open does not
            // stop the polling.
            OpenBrowser(Text(code, "verification_uri_complete") ?? Text(code, "verification_uri"));

            Dictionary<string, string> poll = new Dictionary<string, string>
            {
                { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" },
                { "device_code", deviceCode },
                { "client_id", ClientId }
            };
            while (DateTime.UtcNow < deadline)
            {
                // The wait comes before each request, so the first poll starts one interval after
                // the browser opens.
                await Task.Delay(TimeSpan.FromSeconds(interval)).ConfigureAwait(false);
                JsonElement answer;
                try { answer = await PostAsync("/auth/device/token", poll, null, CancellationToken.None).ConfigureAwait(false); }
                catch (ApiException refusal)
                {
                    // PostAsync passes the OAuth error code as the exception message.
                    if (refusal.Message == "authorization_pending") continue;
                    // Each slow_down adds 5 s for the rest of this sign-in, giving 5, 10, 15 s and
                    // so on.
                    if (refusal.Message == "slow_down") { interval += 5; continue; }
                    return false; // access_denied, expired_token or any other refusal
                }
                // A success reply without a string access_token throws here instead of returning
                // false.
                SaveToken(answer);
                return true;
            }
            // The deadline passed. The last poll may have started up to one interval before it.
            return false;
        }

        /// <summary>Tells the server, then clears the store, also when the server can't be reached.</summary>
        public static async Task LogoutAsync()
        {
            try
            {
                // Load gives null for an expired token, so an expired session is cleared without
                // telling the server.
                string token = TokenStore.Load();
                if (token != null)
                {
                    // The server call gets at most 10 s before the local clear goes ahead.
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                        await PostAsync("/auth/logout", null, token, cts.Token).ConfigureAwait(false);
                }
            }
            catch { /* the local sign-out happens regardless */ }
            finally { TokenStore.Clear(); }
        }

        /// <summary>Trades a token that expires within a day for a new one. Fired and forgotten: never throws.</summary>
        public static async Task RefreshIfNeededAsync()
        {
            try
            {
                string token;
                DateTime expiryUtc;
                // TryRead is used here, not Load, because the expiry is needed.
                if (!TokenStore.TryRead(out token, out expiryUtc)) return;
                TimeSpan left = expiryUtc - DateTime.UtcNow;
                // A token with 20 hours left is refreshed. One with 2 days left, or one already
                // expired, is left alone.
                if (left <= TimeSpan.Zero || left > TimeSpan.FromDays(1)) return;
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    SaveToken(await PostAsync("/auth/refresh", null, token, cts.Token).ConfigureAwait(false));
            }
            catch { /* the current token stays until it expires */ }
        }

        private static void SaveToken(JsonElement answer)
        {
            // The expiry is counted from receipt of the reply. Without a usable expires_in the
            // token is kept for one hour.
            TokenStore.Save(answer.GetProperty("access_token").GetString(), DateTime.UtcNow.AddSeconds(Seconds(answer, "expires_in", 3600)));
        }

        private static void OpenBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* best-effort: the user can open the address by hand */ }
        }

        /// <summary>Posts the form (or nothing) with an optional bearer token; the JSON answer, or ApiException with the OAuth error code.</summary>
        private static async Task<JsonElement> PostAsync(string path, Dictionary<string, string> form, string bearer, CancellationToken ct)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, PelnerelHttp.Url(path)))
            {
                // Calls without a form still send empty form content.
                req.Content = new FormUrlEncodedContent(form ?? new Dictionary<string, string>());
                if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using (HttpResponseMessage resp = await PelnerelHttp.Client.SendAsync(req, ct).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JsonElement root;
                    // Clone keeps the element usable after the document is disposed. A non-JSON
                    // body leaves root Undefined.
                    try { using (JsonDocument doc = JsonDocument.Parse(text)) root = doc.RootElement.Clone(); }
                    catch (JsonException) { root = default(JsonElement); }
                    // A success status with a body that is not a JSON object is still treated as a
                    // refusal.
                    if (resp.IsSuccessStatusCode && root.ValueKind == JsonValueKind.Object) return root;
                    string error = root.ValueKind == JsonValueKind.Object ? Text(root, "error") : null;
                    // Without an "error" string the message is this fallback, which LoginAsync
                    // treats as an unknown refusal.
                    throw new ApiException((int)resp.StatusCode, error ?? "Sign-in server answered HTTP " + (int)resp.StatusCode);
                }
            }
        }

        private static string Text(JsonElement o, string name)
        {
            JsonElement v;
            return o.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static int Seconds(JsonElement o, string name, int fallback)
        {
            JsonElement v;
            int n;
            // Only positive Int32 values count. Zero, negatives, fractions, strings and numbers
            // past Int32 give the fallback.
            return o.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out n) && n > 0 ? n : fallback;
        }
    }
}
