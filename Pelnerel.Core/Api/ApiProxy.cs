/*
 * Sends one request to the server at the endpoint's path under the base address, with the caller's
 * token as a bearer header, and turns the answer into either its text or an ApiException.
 * ExecuteAsync builds and sends the request through the shared client. On a status that is not a
 * success, it asks ErrorMessage for a readable message from the JSON body and falls back to the
 * status code and reason phrase.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Pelnerel.Core.Api
{
    /// <summary>Forwards the panel's API requests to the server with the user's token.</summary>
    public static class ApiProxy
    {
        /// <summary>The response text on success; else throws ApiException with the server's status and message.</summary>
        public static async Task<string> ExecuteAsync(string endpoint, string body, string method, string token, CancellationToken ct)
        {
            // A null or empty method becomes POST; any other is upper-cased, so "get" becomes GET
            // and is sent without a body.
            HttpMethod httpMethod = new HttpMethod(string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant());
            using (HttpRequestMessage req = new HttpRequestMessage(httpMethod, PelnerelHttp.Url(endpoint)))
            {
                // Every method but GET carries a JSON body, and a null body goes as "{}", so a
                // DELETE with no body still sends "{}".
                if (httpMethod != HttpMethod.Get) req.Content = new StringContent(body ?? "{}", Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage resp = await PelnerelHttp.Client.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is read before the status check so that an error answer's text can
                    // feed ErrorMessage.
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The read takes no token, so a cancel that arrives during it surfaces here as
                    // OperationCanceledException instead of a returned text.
                    ct.ThrowIfCancellationRequested();
                    if (resp.IsSuccessStatusCode) return text;
                    // For example, a 403 with {"error":"Quota"} throws ApiException(403, "Quota"),
                    // and a 502 with an HTML body throws ApiException(502, "HTTP 502 Bad
                    // Gateway").
                    throw new ApiException((int)resp.StatusCode, ErrorMessage(text) ?? "HTTP " + (int)resp.StatusCode + " " + resp.ReasonPhrase);
                }
            }
        }

        /// <summary>The "error" or "message" string of a JSON error body, if any.</summary>
        internal static string ErrorMessage(string json)
        {
            // Text that is not JSON, or a null one, is caught below and gives null.
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement e;
                    // Arrays, strings and other non-object roots give null.
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                    // "error" wins over "message"; an "error" that is not a string, such as an
                    // object, falls through to "message".
                    if (doc.RootElement.TryGetProperty("error", out e) && e.ValueKind == JsonValueKind.String) return e.GetString();
                    if (doc.RootElement.TryGetProperty("message", out e) && e.ValueKind == JsonValueKind.String) return e.GetString();
                }
            }
            catch { }
            return null;
        }
    }
}
