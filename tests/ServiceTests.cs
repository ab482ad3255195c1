using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace PriviNex.Tests
{
    public class ServiceTests : IDisposable
    {
        const string Key = @"SYSTEM\CurrentControlSet\Services\PriviNex";
        /// <summary>
        /// The registry key holding firewall rules, where the rule for the relay's LAN port is
        /// looked up by its name and local port.
        /// </summary>
        const string Rules = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

        public void Dispose()
        {
            // Uninstall runs only when the service key exists, so a test that never installed
            // leaves nothing to remove.
            if (Registry.LocalMachine.OpenSubKey(Key) != null) Run.Program(Run.Exe, "--uninstall-service");
            Run.Clean();
        }

        static bool RuleFor(int port)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Rules))
                return k != null && k.GetValueNames().Any(v => k.GetValue(v).ToString().Contains("name=PriviNex LAN") && k.GetValue(v).ToString().Contains("localport=" + port));
        }

        static bool Listening(int port)
        {
            // The port counts as listening when a TCP connection to it succeeds.
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        [Fact]
        public void InstallRunsTheRelayAsAServiceThatStopsRestartsAndUninstalls()
        {
            int port = Run.FreePort();
            var config = new RelayConfig { ServerUrl = Center.Url, StoreId = 1, StoreName = "上海徐汇店", ListenPort = port, AdvertiseHost = "127.0.0.1", CacheDirectory = "cache", PollSeconds = 60 };
            // The config is saved before installing, since a service started without one exits.
            RelayStorage.SaveConfig(config);

            Assert.Equal(0, Run.Program(Run.Exe, "--install-service"));
            Assert.Equal(Path.GetFullPath(Run.Exe), RelayService.InstalledPath());
            // The registered command line is the quoted exe path followed by --service.
            Assert.Equal("\"" + Run.Exe + "\" --service", Registry.LocalMachine.OpenSubKey(Key).GetValue("ImagePath"));
            Assert.True(RuleFor(port));
            RelayService.Healthy(port, "1.3.1");
            Assert.Equal("正在运行", RelayService.Status());

            RelayService.Stop();
            Assert.Equal("已停止", RelayService.Status());
            Assert.False(Listening(port));
            // InstallStart on a service that is already installed starts it again, with the same
            // port.
            RelayService.InstallStart(Run.Exe, config);
            RelayService.Healthy(port, "1.3.1");
            Assert.Equal("正在运行", RelayService.Status());

            Assert.Equal(0, Run.Program(Run.Exe, "--uninstall-service"));
            Assert.Null(RelayService.InstalledPath());
            Assert.Equal("未安装", RelayService.Status());
            Assert.False(RuleFor(port));
            // The listener may close a little after uninstall returns, so the test polls for it.
            Run.Until(() => !Listening(port));
        }

        [Fact]
        public void TheServiceDoesNotStartWithoutAConfig()
        {
            Run.Clean();
            // With no config the service entry point exits with code 2.
            Assert.Equal(2, Run.Program(Run.Exe, "--service"));
        }

        [Fact]
        public void InstalledPathReadsQuotedAndUnquotedImagePathsAndRefusesOneWithoutAnExe()
        {
            try
            {
                // A quoted path with a space and an unquoted path both resolve to just the exe,
                // without the --service argument.
                foreach (var c in new[] { Tuple.Create("\"/opt/store relay/PriviNex.exe\" --service", "/opt/store relay/PriviNex.exe"), Tuple.Create("/opt/relay/PriviNex.exe --service", "/opt/relay/PriviNex.exe") })
                {
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key)) k.SetValue("ImagePath", c.Item1);
                    Assert.Equal(c.Item2, RelayService.InstalledPath());
                }
                // Installing from another folder is refused while a service is registered
                // elsewhere. The registered path itself passes.
                Assert.Contains("已有 Relay 安装在其他目录", Assert.Throws<Exception>(() => RelayService.RequirePath(Run.Exe)).Message);
                RelayService.RequirePath("/opt/relay/PriviNex.exe");
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key)) k.SetValue("ImagePath", "/opt/relay/relay --service");
                // An image path that does not name an .exe is rejected as invalid.
                Assert.Equal("服务路径无效", Assert.Throws<Exception>(() => RelayService.InstalledPath()).Message);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Key, false); }
            // With no service registered, any path is accepted.
            RelayService.RequirePath(Run.Exe);
        }

        [Fact]
        public void CommandAcceptsTheAllowedExitCodeAndReportsOtherFailuresWithTheOutput()
        {
            // An exit code of 62 passes when 62 is named as allowed.
            RelayService.Command("sh", "-c \"exit 62\"", 62);
            // Any other failing exit code throws, with the code and the command's output in the
            // message.
            var e = Assert.Throws<Exception>(() => RelayService.Command("sh", "-c \"echo rule exists; exit 5\""));
            Assert.Contains("错误码 5", e.Message);
            Assert.Contains("rule exists", e.Message);
        }

        [Fact]
        public void FirewallFallsBackToNetshAndWarnsWithBothErrorsWhenBothFail()
        {
            bool fallback = false;
            // When the first method succeeds the fallback is not called, and no warning is
            // returned.
            Assert.Equal("", RelayService.FirewallOrWarning(() => { }, () => fallback = true));
            Assert.False(fallback);
            // The fallback runs only after the first method throws. If it succeeds, there is still
            // no warning.
            Assert.Equal("", RelayService.FirewallOrWarning(() => { throw new Exception("com"); }, () => fallback = true));
            Assert.True(fallback);
            // When both fail, the warning carries both error messages.
            string warning = RelayService.FirewallOrWarning(() => { throw new Exception("no COM"); }, () => { throw new Exception("netsh failed"); });
            Assert.Contains("自动配置防火墙未完成", warning);
            Assert.Contains("Windows 接口：no COM", warning);
            Assert.Contains("备用命令：netsh failed", warning);
        }
    }
}
