/*
 * Checks the core parts that need no server: the token and language stores, language resolution
 * and the address allow-lists. The constructor touches TestEnv before any test body runs. As a
 * result the stores read and write the temporary data folder, not the real per-user one.
 */
using System;
using TalmeNex.Pelnerel.Core;
using Xunit;

namespace Pelnerel.Tests
{
    public class CoreLocalTests
    {
        /// <summary>
        /// Calling the empty Init forces TestEnv's static constructor to have run, so XDG_DATA_HOME
        /// and LOCALAPPDATA already point at the temporary folder.
        /// </summary>
        public CoreLocalTests() { TestEnv.Init(); }

        [Fact]
        public void TokenStoreKeepsTokenUntilClearedOrExpired()
        {
            TokenStore.Save("tok-1", DateTime.UtcNow.AddHours(1));
            Assert.Equal("tok-1", TokenStore.Load());
            Assert.True(TokenStore.HasValidToken);
            TokenStore.Clear();
            Assert.Null(TokenStore.Load());

            // A token whose expiry lies a minute in the past counts as absent: Load gives null and
            // HasValidToken false, even straight after Save.
            TokenStore.Save("tok-2", DateTime.UtcNow.AddMinutes(-1));
            Assert.Null(TokenStore.Load());
            Assert.False(TokenStore.HasValidToken);
        }

        [Fact]
        public void LanguageStoreKeepsSavedCode()
        {
            // An empty code reads back as null, so saving an empty string leaves no saved
            // language.
            LanguageStore.Save("");
            Assert.Null(LanguageStore.Load());
            LanguageStore.Save("pl");
            Assert.Equal("pl", LanguageStore.Load());
        }

        [Fact]
        public void ResolveGivesOneOfTheFiveLanguages()
        {
            // Resolve ignores case and region: DE gives de and pl-PL gives pl. Null, or a language
            // outside the set such as fr, falls back to en.
            Assert.Equal("de", PelnerelLanguage.Resolve("DE"));
            Assert.Equal("pl", PelnerelLanguage.Resolve("pl-PL"));
            Assert.Equal("en", PelnerelLanguage.Resolve(null));
            Assert.Equal("en", PelnerelLanguage.Resolve("fr"));
        }

        [Fact]
        public void AllowListsTakeOwnAddressAndRefuseForeign()
        {
            // The panel address for a plug-in version must pass both the navigation and the
            // message-source check. A data: splash page passes only navigation, and about:blank
            // passes only as a message source.
            string panel = PelnerelConfig.PanelUrl("1.0.4");
            Assert.True(PelnerelConfig.IsAllowedNavigation(panel));
            Assert.True(PelnerelConfig.IsAllowedNavigation("data:text/html;charset=utf-8,splash"));
            Assert.False(PelnerelConfig.IsAllowedNavigation("https://evil.example/panel"));

            Assert.True(PelnerelConfig.IsTrustedMessageSource(panel));
            Assert.True(PelnerelConfig.IsTrustedMessageSource("about:blank"));
            Assert.False(PelnerelConfig.IsTrustedMessageSource("https://evil.example/"));

            // A video link passes only when it is absolute and built by AccountVideoUrl; a
            // relative path fails like a foreign host.
            Assert.True(PelnerelConfig.IsAllowedExternalVideoUrl(PelnerelConfig.AccountVideoUrl("de", "0123abcd")));
            Assert.False(PelnerelConfig.IsAllowedExternalVideoUrl("https://evil.example/v.mp4"));
            Assert.False(PelnerelConfig.IsAllowedExternalVideoUrl("/videos/v.mp4"));

            // An endpoint must be a relative path under /api; a dot-dot segment, an absolute URL
            // or another path is refused.
            Assert.True(PelnerelConfig.IsAllowedEndpoint("/api/generate"));
            Assert.False(PelnerelConfig.IsAllowedEndpoint("/api/../admin"));
            Assert.False(PelnerelConfig.IsAllowedEndpoint("https://evil.example/api/generate"));
            Assert.False(PelnerelConfig.IsAllowedEndpoint("/admin"));
        }
    }
}
