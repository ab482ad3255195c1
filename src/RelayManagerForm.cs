/*
 * A Windows Forms window for managing a local relay service: it shows version, service status,
 * store configuration and cache state, and offers buttons to configure, install and start,
 * restart, stop, check for updates and open the log folder. Service and update work runs on
 * thread-pool tasks through Run or CheckForUpdate, which share the busy flag with the status timer
 * and the closing handler. While busy, the buttons are disabled, polling pauses and closing is
 * refused. An accepted update starts a helper process from the prepared directory and closes this
 * window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PriviNex {
public sealed class RelayManagerForm : Form {
  readonly Label details = new Label(), message = new Label();
  readonly FlowLayoutPanel buttons = new FlowLayoutPanel();
  readonly Timer timer = new Timer();
  /// <summary>
  /// Set while Run or CheckForUpdate awaits background work; both return at once if it is already
  /// set.
  /// </summary>
  bool busy;
  /// <summary>
  /// Filled by RelayUpdate.Check together with manifest and handed back with it to
  /// RelayUpdate.Prepare.
  /// </summary>
  ReleaseInfo available;
  string manifest;
  public RelayManagerForm(){Text="蘑菇壁纸中继管理 · "+RelayRuntime.Version;ClientSize=new Size(760,480);MinimumSize=new Size(700,470);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Microsoft YaHei UI",10);BackColor=Color.FromArgb(240,246,252);
    Controls.Add(new Label{Text="门店壁纸中继服务器",Font=new Font(Font.FontFamily,20,FontStyle.Bold),ForeColor=Color.FromArgb(20,64,100),Left=26,Top=25,Width=650,Height=42});
    Controls.Add(new Label{Text="配置一次，服务自动运行。更新由您确认后执行。",Left=28,Top=76,Width=680,Height=27});
    details.SetBounds(28,116,700,165);details.BackColor=Color.White;details.Padding=new Padding(14);Controls.Add(details);
    // Wrapping lets the buttons flow onto a second row within the 94-pixel-high panel.
    buttons.SetBounds(24,298,710,94);buttons.WrapContents=true;Controls.Add(buttons);
    // Restart stops before reinstalling, and both install and restart end with a health check
    // against the configured port and this version.
    Add("配置门店",()=>Configure());Add("一键安装并启动",async()=>await Run(()=>{var c=RelayStorage.LoadConfig();RelayService.InstallStart(Application.ExecutablePath,c);RelayService.Healthy(c.ListenPort,RelayRuntime.Version);},"服务已启动，开机将自动运行"));Add("重启服务",async()=>await Run(()=>{RelayService.RequirePath(Application.ExecutablePath);var c=RelayStorage.LoadConfig();RelayService.Stop();RelayService.InstallStart(Application.ExecutablePath,c);RelayService.Healthy(c.ListenPort,RelayRuntime.Version);},"服务已重启"));Add("停止服务",async()=>{if(MessageBox.Show("停止后客户机将无法从本机下载壁纸，是否继续？","停止服务",MessageBoxButtons.YesNo)==DialogResult.Yes)await Run(()=>{RelayService.RequirePath(Application.ExecutablePath);RelayService.Stop();},"服务已停止");});Add("检查更新",async()=>await CheckForUpdate());Add("查看日志",()=>{System.IO.Directory.CreateDirectory(RelayStorage.LogDirectory);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RelayStorage.LogDirectory){UseShellExecute=true});});
    message.SetBounds(28,405,700,58);message.ForeColor=Color.FromArgb(30,82,130);Controls.Add(message);
    // The Windows Forms timer ticks on the UI thread every 4000 ms, so RefreshStatus never
    // overlaps a handler, and ticks are skipped while busy.
    timer.Interval=4000;timer.Tick+=(s,e)=>{if(!busy)RefreshStatus();};timer.Start();Shown+=(s,e)=>RefreshStatus();FormClosing+=(s,e)=>{if(busy){e.Cancel=true;message.Text="操作进行中，请稍候。";}};FormClosed+=(s,e)=>timer.Dispose();}
  /// <summary>
  /// Exceptions from synchronous actions are shown in the message line. Async actions catch their
  /// own exceptions inside Run and CheckForUpdate.
  /// </summary>
  void Add(string text,Action action){var b=new Button{Text=text,AutoSize=true,Height=36,Margin=new Padding(4),Padding=new Padding(8,2,8,2),BackColor=Color.White,FlatStyle=FlatStyle.Flat};b.Click+=(s,e)=>{try{action();}catch(Exception ex){message.Text=ex.Message;}};buttons.Controls.Add(b);}
  /// <summary>
  /// Version and service status are always shown; store, cache and error lines need the config
  /// file, otherwise a setup hint appears. The installed path is added only when it differs,
  /// ignoring case, from the running executable. Any exception replaces the whole text with a
  /// failure message.
  /// </summary>
  void RefreshStatus(){try{var p=RelayService.InstalledPath();string t="程序版本："+RelayRuntime.Version+"     服务："+RelayService.Status()+"\r\n";if(System.IO.File.Exists(RelayStorage.ConfigPath)){var c=RelayStorage.LoadConfig();var s=RelayStorage.LoadState();t+="门店："+c.StoreName+"     局域网："+c.AdvertiseHost+":"+c.ListenPort+"\r\n缓存："+(s.CacheStatus=="pending_approval"?"待后台确认":s.CacheStatus)+"     最近同步："+(s.LastSyncTime==null?"尚未同步":s.LastSyncTime.Value.ToString("yyyy-MM-dd HH:mm:ss"))+"\r\n"+(string.IsNullOrEmpty(s.LastError)?"故障：无记录":"最近故障："+s.LastError);}else t+="尚未配置。请先点击“配置门店”，保存后点击“一键安装并启动”。";if(p!=null&&!string.Equals(p,Application.ExecutablePath,StringComparison.OrdinalIgnoreCase))t+="\r\n已安装目录："+p;if(RelayService.FirewallWarning.Length>0)t+="\r\n防火墙：自动配置未完成，请查看提示并测试客户机连接";details.Text=t;}catch(Exception x){details.Text="状态读取失败："+x.Message;}}
  /// <summary>
  /// Exceptions from RequirePath or Program.Configure reach the handler in Add and appear in the
  /// message line.
  /// </summary>
  void Configure(){RelayService.RequirePath(Application.ExecutablePath);Program.Configure();RefreshStatus();message.Text="保存配置后，新安装请点击“一键安装并启动”；已运行的服务请点击“重启服务”。";}
  /// <summary>
  /// Code before and after the await runs on the UI thread. The firewall warning is read after the
  /// action, so a non-empty one adds a note and a warning dialog to the success text. The finally
  /// block always re-enables the buttons and refreshes the status.
  /// </summary>
  async Task Run(Action action,string success){if(busy)return;busy=true;buttons.Enabled=false;message.Text="正在处理，请稍候…";try{await Task.Run(action);var warning=RelayService.FirewallWarning;message.Text=success+(warning.Length>0?"；防火墙需检查，客户机连接尚未验证":"");if(warning.Length>0)MessageBox.Show(success+"\r\n\r\n"+warning,"操作完成 · 网络待验证",MessageBoxButtons.OK,MessageBoxIcon.Warning);}catch(Exception x){message.Text=x.Message;MessageBox.Show(x.Message,"操作未完成");}finally{busy=false;buttons.Enabled=true;RefreshStatus();}}
  /// <summary>
  /// Versions compare numerically as System.Version, so "1.2.10" is newer than "1.2.9"; a malformed
  /// version string throws and is reported. The helper gets this executable's path, the prepared
  /// directory and this process id. busy is cleared before Close so FormClosing does not cancel it.
  /// </summary>
  async Task CheckForUpdate(){if(busy)return;busy=true;buttons.Enabled=false;message.Text="正在检查官方更新…";try{available=await Task.Run(()=>RelayUpdate.Check(out manifest));if(new Version(available.version)<=new Version(RelayRuntime.Version)){message.Text="当前已是最新版本（"+RelayRuntime.Version+"）。";return;}if(MessageBox.Show("发现新版本 "+available.version+"\r\n"+available.notes+"\r\n\r\n更新会短暂重启中继服务，保留配置与缓存。现在更新？","发现更新",MessageBoxButtons.YesNo)!=DialogResult.Yes){message.Text="可更新至 "+available.version+"，本次暂不更新。";return;}RelayService.RequirePath(Application.ExecutablePath);if(RelayService.InstalledPath()==null)throw new Exception("请先配置并安装服务，再使用在线更新。");message.Text="正在下载并校验，现有服务继续运行…";var directory=await Task.Run(()=>RelayUpdate.Prepare(available,manifest));var helper=System.IO.Path.Combine(directory,"RelayUpdateHelper.exe");var p=new System.Diagnostics.ProcessStartInfo(helper,"--apply-update \""+Application.ExecutablePath+"\" \""+directory+"\" "+System.Diagnostics.Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true};System.Diagnostics.Process.Start(p);busy=false;Close();}catch(Exception x){message.Text="更新未执行："+x.Message;MessageBox.Show(message.Text,"检查更新");}finally{busy=false;buttons.Enabled=true;}}
  /// <summary>
  /// Returns the first IPv4 unicast address of any up, non-loopback interface in enumeration order,
  /// or an empty string if none exists or enumeration throws.
  /// </summary>
  internal static string LocalIp(){try{return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up&&n.NetworkInterfaceType!=System.Net.NetworkInformation.NetworkInterfaceType.Loopback).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Where(a=>a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork).Select(a=>a.Address.ToString()).FirstOrDefault()??"";}catch{return "";}}
}
}
