/*
 * Checks that a saved config reads back with the store token kept out of plain text and the admin
 * password verified against its salt. It also checks that a state file that cannot be parsed is
 * replaced with a fresh state. Files are cleared only in Dispose.
 */
using System.IO;
using Xunit;

namespace PriviNex.Tests
{
    public class StorageTests : System.IDisposable
    {
        public void Dispose() { Run.Clean(); }

        [Fact]
        public void ASavedConfigLoadsBackEncryptedAndChecksTheAdminPassword()
        {
            var c = new RelayConfig { ServerUrl = "https://center.test", StoreId = 7, StoreName = "门店", StoreToken = "token-123", ListenPort = 8201 };
            RelayStorage.SetAdminPassword(c, "Admin!Pw");
            RelayStorage.SaveConfig(c);
            // The token must not appear as plain text in the saved file.
            Assert.DoesNotContain("token-123", File.ReadAllText(RelayStorage.ConfigPath));
            RelayConfig loaded = RelayStorage.LoadConfig();
            Assert.Equal(7, loaded.StoreId);
            Assert.Equal("token-123", loaded.StoreToken);
            Assert.True(RelayStorage.VerifyAdminPassword(loaded, "Admin!Pw"));
            // Password checks are case-sensitive.
            Assert.False(RelayStorage.VerifyAdminPassword(loaded, "Admin!pw"));
            loaded.AdminSalt = "not base64!";
            // A salt that is not valid base64 makes the check fail rather than throw.
            Assert.False(RelayStorage.VerifyAdminPassword(loaded, "Admin!Pw"));
        }

        [Fact]
        public void ACorruptStateGivesAFreshStateWithARelayId()
        {
            File.WriteAllText(RelayStorage.StatePath, "{not json");
            RelayState s = RelayStorage.LoadState();
            // The fresh state gets a new 32-character relay id and an empty cache status.
            Assert.Equal(32, s.RelayId.Length);
            Assert.Equal("empty", s.CacheStatus);
        }
    }
}
