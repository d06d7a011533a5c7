// STAND-IN for the Pelnerel product server, for runs and tests on this machine only. The real
// server's sign-in service and image/video generator are not rebuilt: this answers the calls that
// Pelnerel.Core and the panel control make, with an echo in place of any rendering.
//
// Usage: PelnerelServer <port> <latestVersion> <downloadUrl> [codeLifetimeSeconds]
// Binds http://127.0.0.1:<port>/. Opening the verification address that it prints for a device
// code approves that code; <address>&deny=1 denies it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace PelnerelServer
{
    internal static class Program
    {
        private const int TokenLifetimeSeconds = 7 * 24 * 3600;

        private sealed class DeviceCode
        {
            public string UserCode;
            public DateTime ExpiresUtc;
            public string State = "pending"; // pending, approved, denied, done
        }

        private static readonly object sLock = new object();
        private static readonly Dictionary<string, DeviceCode> sCodes = new Dictionary<string, DeviceCode>();
        private static readonly HashSet<string> sTokens = new HashSet<string>();
        private static string sBase, sLatestVersion, sDownloadUrl;
        private static int sCodeLifetime = 600;

        private static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: PelnerelServer <port> <latestVersion> <downloadUrl> [codeLifetimeSeconds]");
                Environment.Exit(2);
            }
            sBase = "http://127.0.0.1:" + int.Parse(args[0]);
            sLatestVersion = args[1];
            sDownloadUrl = args[2];
            if (args.Length > 3) sCodeLifetime = int.Parse(args[3]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(sBase + "/");
            listener.Start();
            Console.WriteLine("listening " + sBase);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (path == "/health") Reply(ctx, 200, new { status = "ok" });
                else if (path.StartsWith("/panel/")) Reply(ctx, 200, PanelPage, "text/html");
                else if (path == "/auth/device/code") IssueCode(ctx);
                else if (path == "/device") Verify(ctx);
                else if (path == "/auth/device/token") PollToken(ctx);
                else if (path == "/auth/refresh") Refresh(ctx);
                else if (path == "/auth/logout") { lock (sLock) sTokens.Remove(Bearer(ctx) ?? ""); Reply(ctx, 200, new { ok = true }); }
                else if (path.StartsWith("/update/")) Reply(ctx, 200, new { version = sLatestVersion, downloadUrl = sDownloadUrl, releaseNotes = "Release " + sLatestVersion });
                else if (path.StartsWith("/api/")) Api(ctx, path);
                else Reply(ctx, 404, new { error = "Not found" });
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, new { error = ex.Message }); } catch { }
            }
        }

        private const string PanelPage = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Pelnerel panel (stand-in)</title></head>"
            + "<body><p>Pelnerel panel (stand-in)</p><script>"
            + "window.setLanguage=function(l){document.documentElement.lang=l;};"
            + "if(window.sketchup)window.sketchup.panelReady();</script></body></html>";

        private static void IssueCode(HttpListenerContext ctx)
        {
            string userCode = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            string deviceCode = Guid.NewGuid().ToString("N");
            lock (sLock) sCodes[deviceCode] = new DeviceCode { UserCode = userCode, ExpiresUtc = DateTime.UtcNow.AddSeconds(sCodeLifetime) };
            string complete = sBase + "/device?user_code=" + userCode;
            Console.WriteLine("device code for \"" + Form(ctx)["device_name"] + "\": open " + complete);
            Reply(ctx, 200, new
            {
                device_code = deviceCode,
                user_code = userCode,
                verification_uri = sBase + "/device",
                verification_uri_complete = complete,
                expires_in = sCodeLifetime,
                interval = 1
            });
        }

        private static void Verify(HttpListenerContext ctx)
        {
            string userCode = ctx.Request.QueryString["user_code"];
            bool deny = ctx.Request.QueryString["deny"] == "1";
            lock (sLock)
            {
                foreach (DeviceCode c in sCodes.Values)
                {
                    if (c.UserCode != userCode || c.State != "pending" || c.ExpiresUtc < DateTime.UtcNow) continue;
                    c.State = deny ? "denied" : "approved";
                    Reply(ctx, 200, "<p>Device " + (deny ? "denied" : "approved") + ".</p>", "text/html");
                    return;
                }
            }
            Reply(ctx, 404, "<p>Unknown or expired code.</p>", "text/html");
        }

        private static void PollToken(HttpListenerContext ctx)
        {
            string deviceCode = Form(ctx)["device_code"] ?? "";
            lock (sLock)
            {
                DeviceCode c;
                if (!sCodes.TryGetValue(deviceCode, out c)) { Reply(ctx, 400, new { error = "invalid_grant" }); return; }
                if (c.State == "approved")
                {
                    c.State = "done";
                    ReplyToken(ctx);
                }
                else if (c.State == "denied") Reply(ctx, 400, new { error = "access_denied" });
                else if (c.State == "done" || c.ExpiresUtc < DateTime.UtcNow) Reply(ctx, 400, new { error = "expired_token" });
                else Reply(ctx, 400, new { error = "authorization_pending" });
            }
        }

        private static void Refresh(HttpListenerContext ctx)
        {
            lock (sLock)
            {
                if (!sTokens.Remove(Bearer(ctx) ?? "")) { Reply(ctx, 401, new { error = "Invalid token" }); return; }
                ReplyToken(ctx);
            }
        }

        /// <summary>Issues a new token. The caller holds sLock.</summary>
        private static void ReplyToken(HttpListenerContext ctx)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            sTokens.Add(token);
            Reply(ctx, 200, new { access_token = token, token_type = "Bearer", expires_in = TokenLifetimeSeconds });
        }

        private static void Api(HttpListenerContext ctx, string path)
        {
            bool known;
            lock (sLock) known = sTokens.Contains(Bearer(ctx) ?? "");
            if (!known) { Reply(ctx, 401, new { error = "Not authenticated" }); return; }
            string name = path.Substring("/api/".Length).TrimEnd('/');
            if (name != "generate" && name != "edit" && name != "upscale" && name != "video")
            {
                Reply(ctx, 404, new { error = "Unknown endpoint" });
                return;
            }
            JsonElement image = default(JsonElement), data;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(Body(ctx)))
                    if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("image", out image)) image = image.Clone();
            }
            catch (JsonException) { }
            if (image.ValueKind != JsonValueKind.Object || !image.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.String || data.GetString().Length == 0)
            {
                Reply(ctx, 400, new { error = "The request has no image." });
                return;
            }
            if (name == "video")
            {
                string id = Guid.NewGuid().ToString("D");
                Reply(ctx, 200, new { videoUrl = sBase + "/videos/" + id + ".mp4", generationId = id });
                return;
            }
            JsonElement mime;
            string mimeType = image.TryGetProperty("mimeType", out mime) && mime.ValueKind == JsonValueKind.String ? mime.GetString() : "image/png";
            Reply(ctx, 200, new { image = new { data = data.GetString(), mimeType = mimeType } });
        }

        private static string Body(HttpListenerContext ctx)
        {
            using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        private static System.Collections.Specialized.NameValueCollection Form(HttpListenerContext ctx)
        {
            return HttpUtility.ParseQueryString(Body(ctx));
        }

        private static string Bearer(HttpListenerContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"];
            return auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : null;
        }

        private static void Reply(HttpListenerContext ctx, int status, object json)
        {
            Reply(ctx, status, JsonSerializer.Serialize(json), "application/json");
        }

        private static void Reply(HttpListenerContext ctx, int status, string text, string contentType)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
