/*
 * Connects a WebView2-hosted panel page to the host through posted messages and injected script
 * calls. AttachAsync installs a document-creation script that defines window.sketchup methods
 * posting {type, payload} objects and forwarding page errors, then subscribes OnWebMessage, which
 * drops messages whose source PelnerelConfig.IsTrustedMessageSource rejects, parses the rest and
 * dispatches on type. API requests are checked, given a timeout, sent through ApiProxy with the
 * stored token and answered by reqId; their image and video results are kept in fields that later
 * previewResult and openVideoExternal messages read. Every reply is a guarded JavaScript call
 * built with JsEnc and run through Exec, and Dispose cancels outstanding requests before
 * unsubscribing.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using TalmeNex.Pelnerel.Core;
using TalmeNex.Pelnerel.Core.Api;
using TalmeNex.Pelnerel.Core.Auth;
using PelnerelCore = TalmeNex.Pelnerel.Core;

namespace Pelnerel.Pcon
{
    /// <summary>
    /// window.sketchup bridge over WebView2: a preload shim maps calls →
    /// webView.postMessage({type, payload}); the host handles each message and answers via
    /// ExecuteScript("receiveApiResponse(reqId, json)").
    /// </summary>
    internal sealed class PelnerelBridge : IDisposable
    {
        /// <summary>
        /// The WebView2 core this bridge listens on and runs reply scripts in; it is not owned
        /// here, so Dispose only unsubscribes from it.
        /// </summary>
        private readonly CoreWebView2 _core;
        /// <summary>
        /// May be null, in which case Exec runs scripts on the calling thread; HandleCaptureView
        /// always queues on it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Mutable: replaced by a changeLanguage message or SetLanguage, pushed to the page on
        /// panelReady, and used to build the account video URL.
        /// </summary>
        private string _language;
        private readonly string _hostVersion;
        /// <summary>
        /// Base64 image from the most recent generate, edit or upscale response; previewResult does
        /// nothing while it is null or empty.
        /// </summary>
        private string _lastImageBase64;
        /// <summary>
        /// Reset to image/png whenever a cached image object has no string mimeType.
        /// </summary>
        private string _lastImageMime = "image/png";
        /// <summary>
        /// Fallback target for openVideoExternal, used only when no usable generation id is cached.
        /// </summary>
        private string _lastVideoUrl;
        /// <summary>
        /// Preferred target for openVideoExternal once it matches the hex-and-hyphen pattern
        /// checked there.
        /// </summary>
        private string _lastVideoGenId;

        /// <summary>
        /// Callbacks assigned by the owner; each is optional, and a null callback just skips that
        /// step of its message.
        /// </summary>
        public Action OnLogoutRequested { get; set; }
        public Action OnPanelReady { get; set; }
        public Action OnReloadRequested { get; set; }
        public Action<string, string> OnPreviewRequested { get; set; }

        /// <summary>Cancelled on Dispose so in-flight API requests stop once the view is gone.</summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();

        /// <summary>
        /// Only stores its arguments; no messages are received until AttachAsync has run.
        /// </summary>
        public PelnerelBridge(CoreWebView2 core, Dispatcher dispatcher, string language, string hostVersion)
        {
            _core = core;
            _dispatcher = dispatcher;
            _language = language;
            _hostVersion = hostVersion;
        }

        /// <summary>
        /// Registers the shim so it runs in each new document, including after reloads, and only
        /// then subscribes to messages. The shim defaults a missing payload to an empty object and
        /// cuts forwarded error text to 500 characters.
        /// </summary>
        public async Task AttachAsync()
        {
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(
@"(function(){
  function post(type, payload){
    try { window.chrome.webview.postMessage({ type: type, payload: payload || {} }); } catch (e) {}
  }
  window.sketchup = {
    panelReady: function(){ post('panelReady'); },
    captureView: function(){ post('captureView'); },
    apiRequest: function(endpoint, body, reqId, method){ post('apiRequest', { endpoint: endpoint, body: body, reqId: reqId, method: method }); },
    changeLanguage: function(lang){ post('changeLanguage', { lang: lang }); },
    logout: function(){ post('logout'); },
    openUrl: function(url){ post('openUrl', { url: url }); },
    openVideoExternal: function(){ post('openVideoExternal'); },
    previewResult: function(){ post('previewResult'); },
    retryPanel: function(){ post('retryPanel'); }
    // NOTE: no downloadResult — WebView2 (Chromium) handles <a download> natively,
    // unlike SketchUp's CEF. The panel falls back to the native download when the
    // bridge method is absent (bridgeHas('downloadResult') === false).
  };

  // Diagnostics: forward panel-side JS failures to the host log. NOT part of window.sketchup,
  // so bridgeHas() never sees it and the panel can't feature-detect (or depend on) it.
  function report(msg){
    try { post('_clientError', { message: String(msg).slice(0, 500) }); } catch (e) {}
  }
  window.addEventListener('error', function(ev){
    var where = ((ev && ev.filename) || '') + ':' + ((ev && ev.lineno) || 0);
    report(((ev && ev.message) || 'error') + ' @' + where);
  });
  var _consoleError = console.error;
  console.error = function(){
    report(Array.prototype.map.call(arguments, String).join(' '));
    try { _consoleError.apply(console, arguments); } catch (e) {}
  };
})();");
            // Subscribing after the script registration completes means a page can only post
            // messages once the shim is in place for its later documents.
            _core.WebMessageReceived += OnWebMessage;
        }

        /// <summary>
        /// SECURITY invariant: a postMessage is accepted ONLY from a trusted Pelnerel page origin.
        /// Without it any frame on a foreign site could drive the host.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The source check runs before any parsing, so a rejected message has no effect beyond
            // the log line.
            if (!PelnerelCore.PelnerelConfig.IsTrustedMessageSource(e.Source))
            {
                RLog.W("bridge message REJECTED, source=" + e.Source);
                return;
            }
            string type;
            JsonElement payload;
            try
            {
                // A message without a type property throws KeyNotFoundException here and is
                // dropped silently, as is malformed JSON.
                using (JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    type = doc.RootElement.GetProperty("type").GetString() ?? string.Empty;
                    // The payload is cloned because the document is disposed when the using block
                    // ends; a missing payload stays Undefined, so every Str lookup on it returns
                    // null.
                    payload = doc.RootElement.TryGetProperty("payload", out JsonElement p) ? p.Clone() : default(JsonElement);
                }
            }
            catch { return; }

            // Exceptions from any handler, including the awaited ones, are logged with the message
            // type rather than reaching the page, which then gets no reply.
            try
            {
                switch (type)
                {
                    // Both calls are guarded with typeof, so a page that lacks setLanguage or
                    // setBridgeInfo does not throw.
                    case "panelReady":
                        // Push the current language to the panel.
                        Exec("if(typeof setLanguage==='function')setLanguage(" + JsEnc(_language) + ")");
                        // Host version → setBridgeInfo.
                        Exec("if(typeof setBridgeInfo==='function')setBridgeInfo(" + JsEnc(_hostVersion) + ")");
                        OnPanelReady?.Invoke();
                        break;

                    case "changeLanguage":
                        HandleChangeLanguage(payload);
                        break;

                    case "captureView":
                        HandleCaptureView();
                        break;

                    case "apiRequest":
                        // Because this handler is async void, other messages are handled while a
                        // request is awaited; the panel tells concurrent replies apart by reqId.
                        await HandleApiRequestAsync(payload);
                        break;

                    case "logout":
                        // The callback runs only after LogoutAsync completes; if that throws, the
                        // callback is skipped and the failure is logged.
                        await DeviceCodeAuth.LogoutAsync();
                        OnLogoutRequested?.Invoke();
                        break;

                    case "openUrl":
                        HandleOpenUrl(payload);
                        break;

                    case "previewResult":
                        // Previews the last cached image; nothing happens until a generate, edit
                        // or upscale response has supplied one.
                        if (!string.IsNullOrEmpty(_lastImageBase64)) OnPreviewRequested?.Invoke(_lastImageBase64, _lastImageMime);
                        break;

                    case "openVideoExternal":
                        HandleOpenVideoExternal();
                        break;

                    case "retryPanel":
                        OnReloadRequested?.Invoke();
                        break;

                    case "_clientError":
                        // Text forwarded by the shim's error hooks; an empty or missing message is
                        // not logged.
                        string jsMsg = Str(payload, "message");
                        if (!string.IsNullOrEmpty(jsMsg)) RLog.W("panel JS: " + jsMsg);
                        break;

                    default:
                        // Unknown types are only logged, so new page calls need a case here to
                        // take effect.
                        RLog.W("bridge message not handled: " + type);
                        break;
                }
            }
            catch (Exception ex) { RLog.W("bridge " + type + " failed: " + ex.Message); }
        }

        private void HandleCaptureView()
        {
            // Queued at Background priority on the dispatcher, so the capture runs after pending
            // higher-priority work; a reply is always sent, with nulls when capture fails or
            // returns anything other than two strings.
            _dispatcher.BeginInvoke((Action)(delegate
            {
                string[] cap = PelnerelPlugin.CaptureActiveView();
                if (cap != null && cap.Length == 2) SendCapture(cap[0], cap[1]);
                else SendCapture(null, null);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// A request without reqId is dropped without a reply, since there is nothing to address it
        /// to. Missing body and method default to "{}" and POST. Timeouts are chosen by ordinal
        /// prefix: "/api/video/status" gets 430 seconds, "/api/upscale" 300, and "/api/edit" 120.
        /// </summary>
        private async Task HandleApiRequestAsync(JsonElement payload)
        {
            string endpoint = Str(payload, "endpoint");
            string body = Str(payload, "body") ?? "{}";
            string reqId = Str(payload, "reqId");
            string method = Str(payload, "method") ?? "POST";
            if (string.IsNullOrEmpty(reqId)) return;

            if (!PelnerelCore.PelnerelConfig.IsAllowedEndpoint(endpoint))
            {
                SendError(reqId, "Invalid endpoint");
                return;
            }
            // The token is read per request, so a login or logout elsewhere takes effect on the
            // next call.
            string token = TokenStore.Load();
            if (string.IsNullOrEmpty(token))
            {
                RLog.W("apiRequest " + endpoint + " -> NOT AUTHENTICATED (no token)");
                SendError(reqId, "Not authenticated");
                return;
            }
            RLog.W("apiRequest " + endpoint + " (" + method + ") start, bodyLen=" + (body != null ? body.Length : 0));
            int seconds = endpoint.StartsWith("/api/video", StringComparison.Ordinal) ? 430
                        : (endpoint.StartsWith("/api/generate", StringComparison.Ordinal) || endpoint.StartsWith("/api/upscale", StringComparison.Ordinal) ? 300 : 120);
            try
            {
                // The linked token fires on whichever comes first, the per-request timeout or
                // Dispose cancelling _lifetime.
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, timeoutCts.Token))
                {
                    string json = await ApiProxy.ExecuteAsync(endpoint, body, method, token, cts.Token);
                    // Caching happens before the reply, so a previewResult sent right after the
                    // panel receives the response already sees the new image.
                    CacheResult(endpoint, json);
                    RLog.W("apiRequest " + endpoint + " -> OK (" + (json != null ? json.Length : 0) + " bytes)");
                    SendResponse(reqId, json);
                }
            }
            catch (ApiException aex)
            {
                RLog.W("apiRequest " + endpoint + " -> ApiException " + aex.StatusCode + ": " + aex.Message);
                // A 401 here means the stored token is no longer valid → clear it.
                if (aex.StatusCode == 401) TokenStore.Clear();
                SendError(reqId, aex.Message);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the request silently; every other
                // OperationCanceledException, including a timeout, is reported as a timeout.
                if (_lifetime.IsCancellationRequested) return;   // view unloaded — the panel is gone, nothing to reply to
                RLog.W("apiRequest " + endpoint + " -> timeout");
                SendError(reqId, "Request timed out. Please try again.");
            }
            catch (Exception ex)
            {
                // The inner exception message is appended to the log line only; the page receives
                // the outer message alone.
                RLog.W("apiRequest " + endpoint + " -> " + ex.GetType().Name + ": " + ex.Message + (ex.InnerException != null ? " | inner: " + ex.InnerException.Message : ""));
                SendError(reqId, ex.Message);
            }
        }

        /// <summary>
        /// Stores and persists the resolved language without pushing it back to the page, since the
        /// page initiated the change.
        /// </summary>
        private void HandleChangeLanguage(JsonElement payload)
        {
            string lang = PelnerelLanguage.Resolve(Str(payload, "lang"));
            _language = lang;
            // Persist the choice in the shared language store.
            LanguageStore.Save(lang);
        }

        /// <summary>Apply a language chosen outside the panel (the Plugins menu picker) to the open panel.</summary>
        public void SetLanguage(string lang)
        {
            // Resolved before being pushed, so the page receives the same normalized code that
            // HandleChangeLanguage would store.
            _language = PelnerelLanguage.Resolve(lang);
            Exec("if(typeof setLanguage==='function')setLanguage(" + JsEnc(_language) + ")");
        }

        /// <summary>
        /// Only URLs beginning with one of the two fixed https prefixes are passed to the shell's
        /// default handler; any other URL is ignored without a reply.
        /// </summary>
        private static void HandleOpenUrl(JsonElement payload)
        {
            string url = Str(payload, "url");
            if (string.IsNullOrEmpty(url)) return;
            if (url.StartsWith("https://www.studio-panel.example/", StringComparison.Ordinal)
                || url.StartsWith("https://studio-panel.example/", StringComparison.Ordinal))
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// A generation id such as a 36-character GUID string passes the 8 to 64 hex-or-hyphen
        /// pattern and selects the account page; otherwise the raw URL is used only if
        /// IsAllowedExternalVideoUrl accepts it, and with neither nothing opens.
        /// </summary>
        private void HandleOpenVideoExternal()
        {
            string url = null;
            // Prefer the account video page when a generation id is known; otherwise the raw video URL.
            if (!string.IsNullOrEmpty(_lastVideoGenId) && System.Text.RegularExpressions.Regex.IsMatch(_lastVideoGenId, @"^[0-9a-fA-F-]{8,64}$"))
                url = PelnerelCore.PelnerelConfig.AccountVideoUrl(_language, _lastVideoGenId);
            else if (PelnerelCore.PelnerelConfig.IsAllowedExternalVideoUrl(_lastVideoUrl))
                url = _lastVideoUrl;
            if (url != null)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Parse failures, including a null response, are swallowed so a response the cache cannot
        /// read never stops the reply. Only object roots are inspected, and the image and video
        /// fields are read only for their matching endpoint prefixes.
        /// </summary>
        private void CacheResult(string endpoint, string respJson)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(respJson))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                    if ((endpoint.StartsWith("/api/generate", StringComparison.Ordinal)
                         || endpoint.StartsWith("/api/edit", StringComparison.Ordinal)
                         || endpoint.StartsWith("/api/upscale", StringComparison.Ordinal))
                        && doc.RootElement.TryGetProperty("image", out JsonElement img) && img.ValueKind == JsonValueKind.Object)
                    {
                        if (img.TryGetProperty("data", out JsonElement d) && d.ValueKind == JsonValueKind.String) _lastImageBase64 = d.GetString();
                        _lastImageMime = img.TryGetProperty("mimeType", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "image/png";
                    }
                    if (endpoint.StartsWith("/api/video", StringComparison.Ordinal))
                    {
                        if (doc.RootElement.TryGetProperty("videoUrl", out JsonElement vu) && vu.ValueKind == JsonValueKind.String) _lastVideoUrl = vu.GetString();
                        if (doc.RootElement.TryGetProperty("generationId", out JsonElement gi) && gi.ValueKind == JsonValueKind.String) _lastVideoGenId = gi.GetString();
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// The response JSON is passed as a JavaScript string literal, so the page receives text it
        /// must parse itself; null becomes an empty string.
        /// </summary>
        private void SendResponse(string reqId, string dataJson)
            => Exec("if(typeof receiveApiResponse==='function')receiveApiResponse(" + JsEnc(reqId) + "," + JsEnc(dataJson) + ")");

        private void SendError(string reqId, string msg)
            => Exec("if(typeof receiveApiError==='function')receiveApiError(" + JsEnc(reqId) + "," + JsEnc(msg) + ")");

        /// <summary>
        /// An empty or null image is sent as two JavaScript nulls rather than empty strings,
        /// letting the page tell a failed capture apart.
        /// </summary>
        private void SendCapture(string base64, string mime)
        {
            if (string.IsNullOrEmpty(base64))
            {
                Exec("if(typeof receiveCapture==='function')receiveCapture(null,null)");
                return;
            }
            Exec("if(typeof receiveCapture==='function')receiveCapture(" + JsEnc(base64) + "," + JsEnc(mime) + ")");
        }

        /// <summary>Encodes a string as a JSON string literal (escapes backslashes, quotes, newlines etc.).</summary>
        private static string JsEnc(string s)
            => JsonSerializer.Serialize(s ?? string.Empty);

        /// <summary>
        /// Returns null for a non-object element, a missing key, or a value that is not a string;
        /// for example a numeric reqId of 5 yields null.
        /// </summary>
        private static string Str(JsonElement o, string key)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        /// <summary>
        /// Runs directly when there is no dispatcher or the caller is already on its thread,
        /// otherwise queues the script at default priority; errors and script results are
        /// discarded.
        /// </summary>
        private void Exec(string js)
        {
            try
            {
                if (_dispatcher == null || _dispatcher.CheckAccess()) DoExec(js);
                else _dispatcher.BeginInvoke((Action)(delegate { DoExec(js); }));
            }
            catch { /* best-effort */ }
        }
        /// <summary>
        /// Async void with its own catch, so a failing script cannot surface as an unobserved
        /// exception.
        /// </summary>
        private async void DoExec(string js)
        {
            try { await _core.ExecuteScriptAsync(js); }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Cancelling first lets pending HandleApiRequestAsync calls see IsCancellationRequested
        /// and return without replying, before the handler is removed and the token source
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            // Cancel BEFORE detaching: stops the in-flight API work for this view instance.
            try { _lifetime.Cancel(); } catch { }
            try { _core.WebMessageReceived -= OnWebMessage; } catch { }
            _lifetime.Dispose();
        }
    }
}
