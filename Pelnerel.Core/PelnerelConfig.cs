using System;

namespace TalmeNex.Pelnerel.Core
{
    /// <summary>The server's addresses and the allow-lists that guard the panel and the bridge.</summary>
    public static class PelnerelConfig
    {
        private const string DefaultBaseUrl = "https://studio-panel.example";

        /// <summary>The server's base address: PELNEREL_BASE_URL, else the product's own.</summary>
        internal static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("PELNEREL_BASE_URL");
                return (string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim()).TrimEnd('/');
            }
        }

        /// <summary>The hosted panel page for this plug-in version.</summary>
        public static string PanelUrl(string version)
        {
            return BaseUrl + "/panel/pcon?v=" + Uri.EscapeDataString(version ?? "");
        }

        /// <summary>The account's page of one generated video.</summary>
        public static string AccountVideoUrl(string lang, string generationId)
        {
            return BaseUrl + "/" + PelnerelLanguage.Resolve(lang) + "/account/videos/" + Uri.EscapeDataString(generationId ?? "");
        }

        /// <summary>Only relative paths under /api/, with no "..", scheme or host.</summary>
        public static bool IsAllowedEndpoint(string endpoint)
        {
            return endpoint != null
                && endpoint.StartsWith("/api/", StringComparison.Ordinal)
                && endpoint.IndexOf("..", StringComparison.Ordinal) < 0
                && endpoint.IndexOf("://", StringComparison.Ordinal) < 0;
        }

        /// <summary>The panel's own origin, or the in-memory offline splash (its source is about:blank).</summary>
        public static bool IsTrustedMessageSource(string source)
        {
            return source == "about:blank" || IsOwnOrigin(source);
        }

        /// <summary>The panel's own origin, or the offline splash (NavigateToString navigates to data:text/html).</summary>
        public static bool IsAllowedNavigation(string uri)
        {
            return (uri != null && uri.StartsWith("data:text/html", StringComparison.Ordinal)) || IsOwnOrigin(uri);
        }

        /// <summary>An absolute URL on the server's own scheme and host.</summary>
        public static bool IsAllowedExternalVideoUrl(string url)
        {
            return OnServer(url, false);
        }

        private static bool IsOwnOrigin(string uri)
        {
            return OnServer(uri, true);
        }

        /// <summary>An absolute URI on the base address's scheme and host (and port, when asked).</summary>
        private static bool OnServer(string uri, bool samePort)
        {
            Uri u, b;
            return Uri.TryCreate(uri, UriKind.Absolute, out u) && Uri.TryCreate(BaseUrl, UriKind.Absolute, out b)
                && u.Scheme == b.Scheme && string.Equals(u.Host, b.Host, StringComparison.OrdinalIgnoreCase)
                && (!samePort || u.Port == b.Port);
        }
    }
}
