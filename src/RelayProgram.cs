/*
 * Starts the program in the mode named by its first argument. With no argument, an interactive
 * session opens the manager and a non-interactive one runs the Windows service. The service and
 * console modes run a RelayRuntime from the stored config. Every other mode needs administrator
 * rights; without them the program relaunches itself elevated with the same mode. Global named
 * mutexes stop an update and the manager window from running at the same time. Errors are logged,
 * shown when a user is present, and end with exit code 1.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
namespace PriviNex
{
 static class Program
 {
  [STAThread] static int Main(string[] args)
  {
   try{
    // Only the first argument is lowercased, so a mode matches in any case.
    var mode=args.Length==0?(Environment.UserInteractive?"--manage":"--service"):args[0].ToLowerInvariant();
    if(mode=="--self-test") return SelfTest();
    // Exit code 2 means no config file exists yet, so the service is never started before setup.
    if(mode=="--service"){ if(!System.IO.File.Exists(RelayStorage.ConfigPath))return 2; ServiceBase.Run(new RelayWindowsService());return 0;}
    // The loop never ends, so the runtime is disposed only if an exception escapes.
    if(mode=="--console"){ using(var rt=new RelayRuntime(RelayStorage.LoadConfig())){ rt.Start(); while(true)Thread.Sleep(1000);} }
    var admin=new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    // The elevated relaunch forwards only the mode. An update run without rights fails instead of
    // relaunching.
    if(!admin){ if(mode=="--apply-update") throw new Exception("更新需要管理员权限"); Process.Start(new ProcessStartInfo(Application.ExecutablePath,mode){UseShellExecute=true,Verb="runas"});return 0;}
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // WaitOne(0) tries the mutex without waiting. Whatever Apply returns, args[1] is launched
    // through the shell afterwards, and Apply's code becomes the exit code.
    if(mode=="--apply-update"){ int rc;using(var mx=new Mutex(false,"Global\\PriviNexUpdate")){ if(!mx.WaitOne(0))throw new Exception("另一个更新正在进行"); try{rc=RelayUpdate.Apply(args);}finally{mx.ReleaseMutex();} } Process.Start(new ProcessStartInfo(args[1]){UseShellExecute=true});return rc;}
    if(mode=="--config"){Configure();return 0;}
    if(mode=="--install-service"){RelayService.InstallStart(Application.ExecutablePath,RelayStorage.LoadConfig());return 0;}
    if(mode=="--uninstall-service"){return ServiceCommand(true);}
    if(mode!="--manage")throw new Exception("不支持的启动参数");
    // The update mutex is taken and released at once, only to test that no update currently holds
    // it.
    using(var update=new Mutex(false,"Global\\PriviNexUpdate")){ if(!update.WaitOne(0)){MessageBox.Show("正在更新，请等待完成后再打开管理界面。");return 0;} update.ReleaseMutex(); }
    // The manager mutex stays held for the window's whole lifetime, so a second launch shows a
    // notice and exits.
    using(var mutex=new Mutex(false,"Global\\PriviNexManager")){ if(!mutex.WaitOne(0)){ MessageBox.Show("Relay 管理窗口已打开。"); return 0;} try{ Application.Run(new RelayManagerForm()); } finally { mutex.ReleaseMutex(); } }
    return 0;
   }catch(Exception ex){RelayStorage.Log("fatal="+ex.Message); if(Environment.UserInteractive)MessageBox.Show(ex.Message,"Relay 操作未完成");return 1;}
  }
  /// <summary>
  /// On first run it asks for a new password and builds defaults (port 8201, 60-second polling,
  /// fallback allowed after up to 600 seconds) before opening the config form. Later runs require
  /// the stored password first.
  /// </summary>
  internal static void Configure()
  {
   if(!System.IO.File.Exists(RelayStorage.ConfigPath))
   {
    var first=new PasswordForm(true); if(first.ShowDialog()!=DialogResult.OK)return;
    var c=new RelayConfig{ListenPort=8201,CacheDirectory="cache",PollSeconds=60,AllowCentralFallback=true,FallbackMaxDelaySeconds=600,AdvertiseHost=RelayManagerForm.LocalIp()};
    RelayStorage.SetAdminPassword(c,first.PasswordValue); using(var f=new RelayConfigForm(c))f.ShowDialog();
    return;
   }
   RelayConfig old=RelayStorage.LoadConfig(); var pw=new PasswordForm(false); if(pw.ShowDialog()!=DialogResult.OK)return;
   if(!RelayStorage.VerifyAdminPassword(old,pw.PasswordValue)){MessageBox.Show("管理密码错误");return;}
   using(var f=new RelayConfigForm(old))f.ShowDialog();
  }
  /// <summary>
  /// Runs the command hidden, blocks until it exits and returns its exit code.
  /// </summary>
  static int RunCommand(string file,string arguments){using(var p=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false,CreateNoWindow=true})){p.WaitForExit();return p.ExitCode;}}
  static int ServiceCommand(bool remove)
  {
   // When removing, the stop result is ignored, the delete result is returned and the firewall
   // rule is removed. Installing returns 2 without a config.
   var exe=Application.ExecutablePath; if(remove){RunCommand("sc.exe","stop "+RelayService.Name); int removeCode=RunCommand("sc.exe","delete "+RelayService.Name); RunCommand("netsh.exe","advfirewall firewall delete rule name=\"PriviNex LAN\""); return removeCode;} if(!System.IO.File.Exists(RelayStorage.ConfigPath))return 2;
   // The escaped quotes keep the executable path together in binPath even when it contains spaces.
   var cfg=RelayStorage.LoadConfig(); int code=RunCommand("sc.exe","create "+RelayService.Name+" binPath= \"\\\""+exe+"\\\" --service\" start= auto DisplayName= \"PriviNex\""); if(code!=0)return code;
   var rule="advfirewall firewall add rule name=\"PriviNex LAN\" dir=in action=allow protocol=TCP localport="+cfg.ListenPort+" remoteip=LocalSubnet";
   // If the firewall rule fails, the new service is deleted and the netsh code returned. Otherwise
   // the result of starting the service is returned.
   int firewallCode=RunCommand("netsh.exe",rule); if(firewallCode!=0)RunCommand("sc.exe","delete "+RelayService.Name); return firewallCode==0?RunCommand("sc.exe","start "+RelayService.Name):firewallCode;
  }
  /// <summary>
  /// Refuses to run beside an existing config or state, because it writes and then deletes both
  /// files. A failed check throws, so Main returns 1.
  /// </summary>
  static int SelfTest()
  {
   if(System.IO.File.Exists(RelayStorage.ConfigPath)||System.IO.File.Exists(RelayStorage.StatePath))throw new Exception("自检仅允许在空的独立测试目录运行");
   var c=new RelayConfig{ServerUrl="https://example.test",StoreId=1,StoreName="测试门店",StoreToken="secret",ListenPort=18201,CacheDirectory="cache",PollSeconds=5}; RelayStorage.SetAdminPassword(c,"Self!Aa"); RelayStorage.SaveConfig(c);
   if(!RelayStorage.VerifyAdminPassword(RelayStorage.LoadConfig(),"Self!Aa")||RelayStorage.VerifyAdminPassword(c,"wrong"))throw new Exception("encrypted config/password test failed");
   var s=RelayStorage.LoadState(); RelayStorage.SaveState(s); if(String.IsNullOrEmpty(RelayStorage.LoadState().RelayId))throw new Exception("state persistence failed");
   System.IO.File.Delete(RelayStorage.ConfigPath); System.IO.File.Delete(RelayStorage.StatePath); return 0;
  }
 }
 /// <summary>
 /// OnStart builds a RelayRuntime from the stored config and OnStop disposes it. The field is null
 /// until OnStart has run.
 /// </summary>
 public sealed class RelayWindowsService:ServiceBase
 {
  private RelayRuntime runtime;
  public RelayWindowsService(){ServiceName=RelayService.Name;}
  protected override void OnStart(string[] args){runtime=new RelayRuntime(RelayStorage.LoadConfig());runtime.Start();}
  protected override void OnStop(){if(runtime!=null)runtime.Dispose();}
 }
}
