/*
 * Tests sign-in, API calls, update checks and reachability against one PelnerelServer process.
 * StubServer starts that process once for the whole class through IClassFixture and sets
 * PELNEREL_BASE_URL to its address. The process and its queue of printed lines are shared, so each
 * sign-in must take exactly one device-code line, in order. Each test starts from an empty token
 * store because the constructor clears it. Tests run one at a time, which keeps the environment
 * variable and the store consistent between them.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Pelnerel.Core;
using TalmeNex.Pelnerel.Core.Api;
using TalmeNex.Pelnerel.Core.Auth;
using Xunit;

namespace Pelnerel.Tests
{
    public class CoreServerTests : IClassFixture<StubServer>
    {
        private const string ImageBody = "{\"image\":{\"data\":\"aGVsbG8=\",\"mimeType\":\"image/jpeg\"},\"prompt\":\"oak\"}";
        private readonly StubServer _server;

        public CoreServerTests(StubServer server)
        {
            _server = server;
            // All tests use the same token folder, so a token left by an earlier sign-in would
            // otherwise make IsLoggedIn true here.
            TokenStore.Clear();
        }

        /// <summary>Signs in, opening the printed verification address (with the suffix) as the user's browser would; null opens nothing.</summary>
        private async Task<bool> SignInAsync(string browserSuffix)
        {
            // LoginAsync is started first because it is what requests the device code. Only after
            // that does the server print the verification line that NextVerificationAddress waits
            // for.
            Task<bool> login = DeviceCodeAuth.LoginAsync("pCon.planner on test");
            string address = _server.NextVerificationAddress();
            // An empty suffix approves the code and &deny=1 refuses it. Null opens nothing, so the
            // code lapses after the 3 seconds the server was started with, and LoginAsync then
            // gives false.
            if (browserSuffix != null)
            {
                using (HttpClient browser = new HttpClient())
                    (await browser.GetAsync(address + browserSuffix)).EnsureSuccessStatusCode();
            }
            return await login;
        }

        [Fact]
        public async Task ApprovedSignInGivesTokenThatApiRequestsUse()
        {
            Assert.True(await SignInAsync(""));
            Assert.True(DeviceCodeAuth.IsLoggedIn);

            // The token saved by the sign-in is sent with the request. The reply must carry the
            // same image data and mime type that ImageBody sent.
            string json = await ApiProxy.ExecuteAsync("/api/generate", ImageBody, "POST", TokenStore.Load(), CancellationToken.None);
            Assert.Contains("\"data\":\"aGVsbG8=\"", json);
            Assert.Contains("\"mimeType\":\"image/jpeg\"", json);
        }

        [Fact]
        public async Task DeniedOrExpiredSignInGivesFalse()
        {
            Assert.False(await SignInAsync("&deny=1"));
            // Both failures leave no token behind, so IsLoggedIn stays false after two failed
            // attempts in a row.
            Assert.False(await SignInAsync(null));
            Assert.False(DeviceCodeAuth.IsLoggedIn);
        }

        [Fact]
        public async Task ApiRequestWithoutValidTokenThrows401()
        {
            // A token the server does not accept makes ExecuteAsync throw ApiException, carrying
            // status 401 and the server's message.
            ApiException ex = await Assert.ThrowsAsync<ApiException>(
                () => ApiProxy.ExecuteAsync("/api/generate", ImageBody, "POST", "not-a-token", CancellationToken.None));
            Assert.Equal(401, ex.StatusCode);
            Assert.Equal("Not authenticated", ex.Message);
        }

        [Fact]
        public async Task LogoutClearsTheStore()
        {
            Assert.True(await SignInAsync(""));
            await DeviceCodeAuth.LogoutAsync();
            Assert.False(DeviceCodeAuth.IsLoggedIn);
        }

        [Fact]
        public async Task UpdateCheckOffersOnlyANewerUnskippedUnremindedVersion()
        {
            // The server's latest version is 1.0.10, so 1.0.4 gets an offer. As plain strings
            // 1.0.10 would sort before 1.0.4, so this shows the versions are compared by number.
            // The offer carries the download address the server was started with. Checking with
            // 1.0.10 itself gives null. Each case passes its own first argument, so the later
            // checks show a skip or a reminder suppressing an offer that would otherwise appear.
            UpdateInfo info = await PelnerelUpdate.CheckAsync("newer", "1.0.4");
            Assert.Equal(StubServer.LatestVersion, info.Version);
            Assert.Equal(_server.BaseUrl + "/download", info.DownloadUrl);

            Assert.Null(await PelnerelUpdate.CheckAsync("newer", StubServer.LatestVersion));

            PelnerelUpdate.SaveSkipped("skipped", StubServer.LatestVersion);
            Assert.Null(await PelnerelUpdate.CheckAsync("skipped", "1.0.4"));

            PelnerelUpdate.RemindLater("reminded");
            Assert.Null(await PelnerelUpdate.CheckAsync("reminded", "1.0.4"));
        }

        [Fact]
        public async Task ProbeIsTrueAgainstServerAndFalseAgainstClosedPort()
        {
            // Port 1 on loopback refuses the connection, so the probe fails and records
            // LastProbeError. The finally restores the server address so later tests still reach
            // the shared process.
            Assert.True(await PelnerelHttp.ReachableAsync(3));
            Assert.Null(PelnerelHttp.LastProbeError);
            try
            {
                Environment.SetEnvironmentVariable("PELNEREL_BASE_URL", "http://127.0.0.1:1");
                Assert.False(await PelnerelHttp.ReachableAsync(3));
                Assert.NotNull(PelnerelHttp.LastProbeError);
            }
            finally { Environment.SetEnvironmentVariable("PELNEREL_BASE_URL", _server.BaseUrl); }
        }
    }
}
