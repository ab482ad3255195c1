/*
 * Tests the update path: a release manifest is accepted only when its signature verifies against
 * the given key and its fields meet the rules, a downloaded file must match the expected size,
 * hash and version, and the file swap either completes or puts the old program back. The tests
 * share one generated key pair. They sign serialized releases with it and expect failures as
 * exceptions carrying exact messages.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace PriviNex.Tests
{
    // Behind the signature check: the embedded key stays, so these sign with a key made here.
    public class UpdateTests
    {
        /// <summary>
        /// One 2048-bit key serves every test; only its public half, exported with false, is given
        /// to the verifier.
        /// </summary>
        static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048);
        static readonly string PublicKey = Rsa.ToXmlString(false);

        /// <summary>
        /// Returns the JSON envelope the verifier reads: the serialized release and its signature,
        /// both Base64.
        /// </summary>
        static string Manifest(object release, Func<byte[], byte[]> tamper = null)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
            byte[] signature = Rsa.SignData(payload, "SHA256");
            // The tamper step runs after signing, so the signature still covers the original bytes
            // and no longer matches the altered payload.
            if (tamper != null) payload = tamper(payload);
            return new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        }

        /// <summary>
        /// Defaults describe a release that passes the rules; each theory case changes only the url
        /// or size.
        /// </summary>
        static object Release(string url = "https://update-host.example/downloads/PriviNex-1.4.0.exe", long size = 120000)
        {
            return new { version = "1.4.0", url = url, sha256 = new string('a', 64), size = size, notes = "n" };
        }

        [Fact]
        public void ASignedManifestIsAcceptedAndAChangedOneRefused()
        {
            // The untouched manifest must verify and deserialize back into matching version and
            // size.
            ReleaseInfo info = RelayUpdate.VerifyWithKey(Manifest(Release()), PublicKey);
            Assert.Equal("1.4.0", info.version);
            Assert.Equal(120000, info.size);
            // Changing the version text inside the signed payload must give the signature-failure
            // message.
            string changed = Manifest(Release(), p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("1.4.0", "9.9.9")));
            Assert.Equal("更新签名校验失败，已取消更新", Assert.Throws<Exception>(() => RelayUpdate.VerifyWithKey(changed, PublicKey)).Message);
            // A correctly signed manifest checked against an unrelated public key must also fail
            // the signature check.
            string otherKey = new RSACryptoServiceProvider(2048).ToXmlString(false);
            Assert.Equal("更新签名校验失败，已取消更新", Assert.Throws<Exception>(() => RelayUpdate.VerifyWithKey(Manifest(Release()), otherKey)).Message);
        }

        /// <summary>
        /// Each case is validly signed but must be refused: other host, plain http, explicit port,
        /// different path, or a size of 1000.
        /// </summary>
        [Theory]
        [InlineData("https://other.example/downloads/PriviNex.exe", 120000)]
        [InlineData("http://update-host.example/downloads/PriviNex.exe", 120000)]
        [InlineData("https://update-host.example:8443/downloads/PriviNex.exe", 120000)]
        [InlineData("https://update-host.example/files/PriviNex.exe", 120000)]
        [InlineData("https://update-host.example/downloads/PriviNex.exe", 1000)]
        public void ASignedManifestOutsideTheRulesIsRefused(string url, long size)
        {
            Assert.Equal("更新清单无效", Assert.Throws<Exception>(() => RelayUpdate.VerifyWithKey(Manifest(Release(url, size)), PublicKey)).Message);
        }

        [Fact]
        public void ValidateFileChecksSizeHashAndTheFileVersion()
        {
            // Expected values are read from the test executable itself, so this first call must
            // pass.
            var info = new ReleaseInfo { version = "1.3.1", size = new FileInfo(Run.Exe).Length, sha256 = RelayStorage.Sha256File(Run.Exe) };
            RelayUpdate.ValidateFile(Run.Exe, info);
            info.version = "1.4.0";
            Assert.Equal("更新程序版本不匹配", Assert.Throws<Exception>(() => RelayUpdate.ValidateFile(Run.Exe, info)).Message);
            // A size off by one fails the file check even though the hash is unchanged.
            info.size++;
            Assert.Equal("更新文件校验失败", Assert.Throws<Exception>(() => RelayUpdate.ValidateFile(Run.Exe, info)).Message);
            // Size is restored and only the hash is wrong, and the same message must follow.
            info.size--; info.sha256 = new string('0', 64);
            Assert.Equal("更新文件校验失败", Assert.Throws<Exception>(() => RelayUpdate.ValidateFile(Run.Exe, info)).Message);
        }

        [Fact]
        public void ReplaceAndRecoverSwapsTheFileOrPutsTheOriginalBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "privinex-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "PriviNex.exe"), staged = Path.Combine(dir, "staged.exe"), backup = Path.Combine(dir, "backup.exe");
            try
            {
                File.WriteAllText(target, "old"); File.WriteAllText(staged, "new");
                int starts = 0;
                // The three delegates are the steps run around the swap; the third is the health
                // check whose exception drives recovery.
                RelayUpdate.ReplaceAndRecover(target, staged, backup, () => { }, () => starts++, () => { });
                Assert.Equal("new", File.ReadAllText(target));
                Assert.Equal("old", File.ReadAllText(backup));

                File.WriteAllText(target, "old"); File.Delete(backup);
                // A failing health check must surface its own message after the recovery prefix.
                var e = Assert.Throws<Exception>(() => RelayUpdate.ReplaceAndRecover(target, staged, backup, () => { }, () => starts++, () => { throw new Exception("unhealthy"); }));
                Assert.StartsWith("更新未完成，已保留或恢复原程序：unhealthy", e.Message);
                Assert.Equal("old", File.ReadAllText(target));
                // The two calls together must run the start delegate three times.
                Assert.Equal(3, starts);

                // A backup file already present makes the call fail while leaving both the target
                // and that backup unchanged.
                File.WriteAllText(backup, "earlier backup");
                Assert.Throws<Exception>(() => RelayUpdate.ReplaceAndRecover(target, staged, backup, () => { }, () => { }, () => { }));
                Assert.Equal("old", File.ReadAllText(target));
                Assert.Equal("earlier backup", File.ReadAllText(backup));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
