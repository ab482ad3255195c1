/*
 * Opens the manager window on a prepared config and state, then reads its private controls through
 * reflection. One test checks the status text. The other clicks the log button and checks that the
 * log folder now exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriviNex.Tests
{
    public class ManagerTests : IDisposable
    {
        public ManagerTests() { Run.Clean(); }
        public void Dispose() { Run.Clean(); }

        [Fact]
        public void TheStatusPanelShowsTheStoreTheLanAddressTheCacheAndTheService()
        {
            RelayStorage.SaveConfig(new RelayConfig { ServerUrl = Center.Url, StoreId = 3, StoreName = "广州天河店", AdvertiseHost = "10.20.30.40", ListenPort = 8299 });
            // The state is saved before the window opens, so the pending cache status and the last
            // error are the ones shown.
            var state = RelayStorage.LoadState(); state.CacheStatus = "pending_approval"; state.LastError = "等待后台授权，不下发壁纸"; RelayStorage.SaveState(state);
            string shown = null;
            Run.Modal(() => { using (var f = new RelayManagerForm()) f.ShowDialog(); }, f =>
            {
                shown = Run.Field<Label>(f, "details").Text;
                // The callback waits until the details text holds the store line, because the
                // panel can fill in after the window first appears.
                return shown.Contains("门店");
            });
            Assert.Contains("程序版本：1.3.1", shown);
            // No service is registered in these tests, so the panel reports it as not installed.
            Assert.Contains("服务：未安装", shown);
            Assert.Contains("门店：广州天河店", shown);
            Assert.Contains("局域网：10.20.30.40:8299", shown);
            Assert.Contains("缓存：待后台确认", shown);
            Assert.Contains("最近故障：等待后台授权，不下发壁纸", shown);
        }

        [Fact]
        public void ViewLogsCreatesTheLogFolder()
        {
            Run.Modal(() => { using (var f = new RelayManagerForm()) f.ShowDialog(); }, f =>
            {
                Run.Field<FlowLayoutPanel>(f, "buttons").Controls.Cast<Button>().Single(b => b.Text == "查看日志").PerformClick();
                return true;
            });
            Assert.True(Directory.Exists(RelayStorage.LogDirectory));
        }
    }
}
