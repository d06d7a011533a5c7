using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Pelnerel.Core
{
    /// <summary>The Core's one HttpClient, and the server probe.</summary>
    public static class PelnerelHttp
    {
        /// <summary>No client-wide timeout: each caller bounds its request with its own token (video takes up to 430 s).</summary>
        internal static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>Why the last probe failed; null after a success.</summary>
        public static string LastProbeError { get; private set; }

        public static void SetUserAgent(string userAgent)
        {
            Client.DefaultRequestHeaders.UserAgent.Clear();
            Client.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
        }

        /// <summary>The server's address for a path such as /health.</summary>
        internal static string Url(string path)
        {
            return PelnerelConfig.BaseUrl + path;
        }

        /// <summary>True when the server gives a success answer within the given seconds.</summary>
        public static async Task<bool> ReachableAsync(int seconds)
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
                using (HttpResponseMessage resp = await Client.GetAsync(Url("/health"), cts.Token).ConfigureAwait(false))
                {
                    LastProbeError = resp.IsSuccessStatusCode ? null : "HTTP " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                    return resp.IsSuccessStatusCode;
                }
            }
            catch (OperationCanceledException)
            {
                LastProbeError = "no answer within " + seconds + " s";
            }
            catch (Exception ex)
            {
                LastProbeError = ex.InnerException != null ? ex.Message + " | " + ex.InnerException.Message : ex.Message;
            }
            return false;
        }
    }
}
