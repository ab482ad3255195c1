using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PriviNex.Tests
{
    public class RuntimeTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own port.
        /// </summary>
        readonly int port = Run.FreePort();
        string Relay { get { return "http://127.0.0.1:" + port; } }
        /// <summary>
        /// Matches the relative CacheDirectory "cache" in Config, which resolves beside the exe.
        /// </summary>
        static string Cache(string name) { return Path.Combine(Run.Here, "cache", name); }

        public RuntimeTests() { Run.Clean(); }
        public void Dispose() { Run.Clean(); }

        RelayConfig Config(long store, string token)
        {
            return new RelayConfig { ServerUrl = Center.Url, StoreId = store, StoreToken = token, ListenPort = port, AdvertiseHost = "127.0.0.1", CacheDirectory = "cache", PollSeconds = 5 };
        }

        static string Status(string url) { return Encoding.UTF8.GetString(Run.Body(Run.Get(url))); }

        [Fact]
        public void TheRelayCachesTheStoresWallpaperAndServesItOnTheLan()
        {
            byte[] first = Center.Image(1), second = Center.Image(2), next = Center.Image(3);
            // The wallpaper is published before the relay starts, so the first poll finds it. The
            // precache task is published for the same store.
            var published = Center.Publish(5, first);
            var task = Center.Publish(5, next, "precache");
            // The credential comes from a real enrollment that was approved, not from a made-up
            // string.
            using (var relay = new RelayRuntime(Config(5, Center.Credential(5))))
            {
                relay.Start();
                Run.Until(() => RelayStorage.LoadState().CacheStatus == "ready");
                Assert.Contains("\"ready\":true", Status(Relay + "/wallpaper/current"));
                var file = Run.Get(Relay + "/files/current.jpg");
                // The served file carries the SHA-256 hash the Center published in a response
                // header.
                Assert.Equal((string)published["sha256"], file.Headers["X-Wallpaper-SHA256"]);
                Assert.Equal(first, Run.Body(file));
                // Downloads are cached as the wallpaper id and hash joined by a dash, with .jpg
                // added.
                Assert.True(File.Exists(Cache(published["id"] + "-" + published["sha256"] + ".jpg")));
                Run.Until(() => File.Exists(Cache(task["id"] + "-" + task["sha256"] + ".jpg")));
                // Caching the precache task does not replace current.jpg.
                Assert.Equal(first, File.ReadAllBytes(Cache("current.jpg")));
                Assert.Equal(404, (int)Run.Get(Relay + "/other").StatusCode);

                Center.Publish(5, second);
                // A new publish replaces current.jpg on a later poll, and the old file moves to
                // previous.jpg.
                Run.Until(() => File.ReadAllBytes(Cache("current.jpg")).SequenceEqual(second));
                Assert.Equal(first, File.ReadAllBytes(Cache("previous.jpg")));
                // Only the one download of current.jpg above is counted. The status and 404
                // requests are not.
                Assert.Contains("\"localServeCount\":1", Status(Relay + "/status"));
            }
            var relays = (Dictionary<string, object>)Center.Admin("/admin/state")["relays"];
            // After the relay is disposed, the Center's records are looked up by the relay id kept
            // in the saved state.
            var mine = (Dictionary<string, object>)relays[RelayStorage.LoadState().RelayId];
            Assert.Contains(((object[])mine["reports"]).Cast<Dictionary<string, object>>(), r => (string)r["cacheStatus"] == "ready");
            Assert.Contains(((object[])mine["precacheReports"]).Cast<Dictionary<string, object>>(), r => (string)r["status"] == "ready");
        }

        [Fact]
        public void TheCacheIsReadyAtStartOnlyWhenCurrentJpgMatchesTheSavedHash()
        {
            // Cache("") gives the cache folder itself.
            Directory.CreateDirectory(Cache(""));
            File.WriteAllBytes(Cache("current.jpg"), Center.Image(4));
            var state = RelayStorage.LoadState(); state.Sha256 = RelayStorage.Sha256File(Cache("current.jpg")); RelayStorage.SaveState(state);
            // The status is checked right after construction, without Start, so it reflects only
            // the startup check of current.jpg against the saved hash.
            using (new RelayRuntime(Config(1, "token"))) Assert.Equal("ready", RelayStorage.LoadState().CacheStatus);
            File.WriteAllBytes(Cache("current.jpg"), Center.Image(5));
            // Different bytes under the same saved hash make the cache count as empty.
            using (new RelayRuntime(Config(1, "token"))) Assert.Equal("empty", RelayStorage.LoadState().CacheStatus);
        }

        [Fact]
        public void WithoutATokenTheRelayWaitsForApprovalAndRefusesAGrantForAnotherStore()
        {
            var other = Center.Enroll(5);
            Center.Decide(other.requestId, "approve");
            // The config has no token, and its enrollment points to a grant for store 5 while the
            // relay is configured for store 6.
            var config = Config(6, null); config.EnrollmentId = other.requestId; config.EnrollmentSecret = other.pollSecret;
            using (var relay = new RelayRuntime(config))
            {
                relay.Start();
                Run.Until(() => RelayStorage.LoadState().LastError == "门店授权不匹配");
                Assert.Contains("\"cacheStatus\":\"pending_approval\"", Status(Relay + "/status"));
                // Until a wallpaper is cached, the current-wallpaper endpoint answers with 503.
                Assert.Equal(503, (int)Run.Get(Relay + "/wallpaper/current").StatusCode);
            }
        }

        [Fact]
        public void AWallpaperWhoseHashDiffersIsRefusedWhileTheGoodOneKeepsBeingServed()
        {
            byte[] good = Center.Image(6);
            Center.Publish(2, good);
            using (var relay = new RelayRuntime(Config(2, Center.Credential(2))))
            {
                relay.Start();
                Run.Until(() => RelayStorage.LoadState().CacheStatus == "ready");
                var bad = Center.Publish(2, Center.Image(7), "wallpaper", "&sha256=" + new string('b', 64) + "&delay=3");
                Run.Until(() => RelayStorage.LoadState().LastError == "SHA-256 校验失败");
                Assert.Equal("ready", RelayStorage.LoadState().CacheStatus);
                Assert.Equal(good, Run.Body(Run.Get(Relay + "/files/current.jpg")));
                // Neither a file for the refused id nor a leftover .tmp download remains in the
                // cache.
                Assert.Empty(Directory.GetFiles(Cache(""), bad["id"] + "-*").Concat(Directory.GetFiles(Cache(""), "*.tmp")));
                // The next try clears the error and downloads for 3 s: meanwhile the good one is served.
                Run.Until(() => RelayStorage.LoadState().LastError == null);
                Assert.Equal(good, Run.Body(Run.Get(Relay + "/files/current.jpg")));
            }
        }

        [Fact]
        public void CenterErrorsCarryTheServersTextOrElseTheTransportMessage()
        {
            // A wrong token makes the Center answer with its own error text, which becomes the
            // exception message.
            var e = Assert.Throws<InvalidOperationException>(() => new CenterApi(Center.Url, "wrong").Post<GenericResponse>("/api/client/verify-store", new { storeId = 1 }));
            Assert.Equal("门店授权无效", e.Message);
            // An error body that is not JSON: the relay's own plain-text 404.
            using (var relay = new RelayRuntime(Config(1, "token")))
            {
                relay.Start();
                // The relay's 404 body is plain text, so the message comes from the transport
                // error, which includes the status code.
                e = Assert.Throws<InvalidOperationException>(() => new CenterApi(Relay, "").Get<GenericResponse>("/other"));
                Assert.Contains("(404)", e.Message);
            }
        }
    }
}
