/*
 * Manages the relay's Windows service from outside the service process. It finds the installed
 * executable through the service's registry ImagePath, refuses to manage an install in another
 * directory, creates or reconfigures the service with sc.exe, and adds a LAN-only inbound firewall
 * rule through the firewall COM API with a netsh fallback. It also starts and stops the service
 * and confirms it by polling the relay's local /status reply. InstallStart runs these steps in
 * order and writes any firewall problem to firewall-warning.txt, which FirewallWarning reads back.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Net; using System.ServiceProcess; using System.Text;
using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using Microsoft.Win32;
namespace PriviNex
{
    internal static class RelayService
    {
        internal const string Name = "PriviNex";
        /// <summary>
        /// Returns null when no service key exists. A quoted path yields the text between the first
        /// pair of quotes, so "\"C:\R\relay.exe\" --service" gives C:\R\relay.exe. An unquoted path
        /// is cut just after the first ".exe". A missing ImagePath becomes an empty string, which
        /// throws.
        /// </summary>
        internal static string InstalledPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Name))
            {
                if (key == null) return null;
                string imagePath = Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ImagePath"))).Trim();
                int end;
                if (imagePath.StartsWith("\"")) { end = imagePath.IndexOf('"', 1); if (end < 1) throw new Exception("服务路径无效"); return Path.GetFullPath(imagePath.Substring(1, end - 1)); }
                end = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); if (end < 0) throw new Exception("服务路径无效");
                return Path.GetFullPath(imagePath.Substring(0, end + 4));
            }
        }
        /// <summary>
        /// Passes when nothing is installed or when the full paths match, ignoring case.
        /// </summary>
        internal static void RequirePath(string exe)
        {
            string installedExe = InstalledPath();
            if (installedExe != null && !string.Equals(installedExe, Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                throw new Exception("已有 Relay 安装在其他目录：" + installedExe + "。请在原目录管理或升级，避免覆盖已有服务。");
        }
        /// <summary>
        /// Running and Stopped get their own text, and any other state shows its enum name.
        /// </summary>
        internal static string Status()
        { if (InstalledPath() == null) return "未安装"; using (ServiceController controller = new ServiceController(Name)) return controller.Status == ServiceControllerStatus.Running ? "正在运行" : controller.Status == ServiceControllerStatus.Stopped ? "已停止" : controller.Status.ToString(); }
        /// <summary>
        /// Both output streams are read asynchronously before waiting, so a full pipe cannot stall
        /// the child process. After 30 s the process is killed and an error thrown. Exit code 0 or
        /// the allowed code counts as success, and output is capped at 1800 characters.
        /// </summary>
        internal static void Command(string exe, string args, int allowed = 0)
        {
            using (Process process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.Default, StandardErrorEncoding = Encoding.Default }))
            {
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(30000)) { try { process.Kill(); } catch { } throw new Exception("系统操作超时（" + exe + "），请检查服务状态"); }
                string output = (stdout.Result + "\r\n" + stderr.Result).Trim(); if (output.Length > 1800) output = output.Substring(0, 1800);
                if (process.ExitCode != 0 && process.ExitCode != allowed) { RelayStorage.Log("command=" + exe + " exit=" + process.ExitCode + " detail=" + output); throw new Exception("系统操作失败（" + exe + "，错误码 " + process.ExitCode + "）：\r\n" + output); }
            }
        }
        internal static string FirewallWarning { get { string path = Path.Combine(RelayStorage.BaseDirectory, "firewall-warning.txt"); return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : ""; } }
        /// <summary>
        /// COM objects are released even on failure, and errors propagate to FirewallOrWarning.
        /// Remote access is limited to LocalSubnet.
        /// </summary>
        internal static void EnsureFirewall(int port)
        {
            dynamic policy = null; dynamic rule = null;
            // Protocol 6 is TCP, Direction 1 is inbound, Action 1 is allow, and Profiles 7 covers
            // domain, private and public. The rule of the same name from an earlier install, maybe
            // for another port, is removed first, here and in the netsh fallback.
            try { policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)); rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                rule.Name = "PriviNex LAN"; rule.Description = "门店壁纸中继，仅允许本地子网访问"; rule.Protocol = 6; rule.LocalPorts = port.ToString(); rule.RemoteAddresses = "LocalSubnet"; rule.Direction = 1; rule.Action = 1; rule.Profiles = 7; rule.Enabled = true; policy.Rules.Remove("PriviNex LAN"); policy.Rules.Add(rule);
            } finally { if (rule != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rule); if (policy != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(policy); }
        }
        /// <summary>
        /// Returns an empty string when either path succeeds, and tries the fallback only after the
        /// native call throws. It never throws, and it returns both error messages when both fail.
        /// </summary>
        internal static string FirewallOrWarning(Action native, Action fallback)
        { try { native(); return ""; } catch (Exception nativeEx) { try { fallback(); return ""; } catch (Exception fallbackEx) {
                    return "自动配置防火墙未完成；中继可在本机启动，但客户机能否连接尚未验证。请从客户机访问 Relay 的 /status；若无法访问，请管理员检查防火墙服务、组织策略或第三方防护，仅放行所需局域网的中继端口。不会自动关闭防火墙。" + "\r\nWindows 接口：" + nativeEx.Message + "\r\n备用命令：" + fallbackEx.Message; } } }
        /// <summary>
        /// WaitForStatus throws if the service has not stopped within 45 s. Start below allows 30 s
        /// to reach Running.
        /// </summary>
        internal static void Stop()
        { using (ServiceController controller = new ServiceController(Name)) { if (controller.Status != ServiceControllerStatus.Stopped) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45)); } } }
        internal static void Start()
        { using (ServiceController controller = new ServiceController(Name)) { if (controller.Status != ServiceControllerStatus.Running) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } } }
        /// <summary>
        /// Checks the path, then creates the auto-start service with a quoted exe and --service, or
        /// only sets an existing one to auto start. It then configures the firewall and starts the
        /// service. The warning file is always rewritten, so a successful run clears an old
        /// warning, and a firewall failure never blocks the install. Exit code 1 is allowed for the
        /// netsh delete.
        /// </summary>
        internal static void InstallStart(string exe, RelayConfig c)
        { RequirePath(exe); if (InstalledPath() == null) Command("sc.exe", "create " + Name + " binPath= \"\\\"" + exe + "\\\" --service\" start= auto DisplayName= \"PriviNex\""); else Command("sc.exe", "config " + Name + " start= auto"); string warning = FirewallOrWarning(() => EnsureFirewall(c.ListenPort), () => { Command("netsh.exe", "advfirewall firewall delete rule name=\"PriviNex LAN\"", 1); Command("netsh.exe", "advfirewall firewall add rule name=\"PriviNex LAN\" dir=in action=allow protocol=TCP localport=" + c.ListenPort + " remoteip=LocalSubnet"); }); File.WriteAllText(Path.Combine(RelayStorage.BaseDirectory, "firewall-warning.txt"), warning, Encoding.UTF8); if (warning.Length > 0) RelayStorage.Log(warning); Start(); }
        /// <summary>
        /// Tries 25 times, 500 ms apart, with up to 2 s per request, so it takes roughly 12.5 s to
        /// about 62 s. The proxy is bypassed. The check succeeds only when ok is true and service
        /// and version both match, and errors are swallowed until the last try fails.
        /// </summary>
        internal static void Healthy(int port, string version)
        { for (int i = 0; i < 25; i++) { try { HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/status"); r.Proxy = null; r.Timeout = 2000; r.ReadWriteTimeout = 2000; using (WebResponse response = r.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) { var js = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; if (js != null && js.ContainsKey("ok") && Equals(js["ok"], true) && Convert.ToString(js["service"]) == Name && Convert.ToString(js["version"]) == version) return; } } catch { } Thread.Sleep(500); } throw new Exception("服务未通过本机状态检查"); }
    }
}
