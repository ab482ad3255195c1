/*
 * Fetches a signed JSON manifest, checks its RSA SHA-256 signature and content rules, and uses it
 * to install a newer relay executable. Prepare downloads and validates the executable in a fresh
 * per-user folder, saving the raw manifest and a copy of the running program beside it. Apply runs
 * in that copy: it verifies everything again, waits for the launching process, reads the encrypted
 * config for the listen port, and makes a unique backup folder. ReplaceAndRecover then swaps the
 * file with rollback, and the outcome goes to update-result.txt, a message box and a 0 or 1 exit
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PriviNex {
  internal static class RelayUpdate {
    internal const string ManifestUrl="https://update-host.example/downloads/relay-latest.json";
    /// <summary>
    /// Checks the manifest against the public key embedded here.
    /// </summary>
    internal static ReleaseInfo Verify(string json){
      return VerifyWithKey(json,"<RSAKeyValue><Modulus>pCmFyIY1uWT4uvSahwljn0U8eIhxiOF4zAa4N0PwmSP8eyCalu2f2yy90e/BWrcAoOHxSqiDM//5vRPdg6C+3RyazWmL7hKkG7X/4hlmvjNZZatBvpHLT0zNW5//6Gg3Z2zgrJ9x+TRxtDJzeVbc+wOuo4jlHtNX3mx1w5Tv/Usx0WVVxl3dhQdNKXKfoqmmwcvN74wQfGocDV7H2v3KRW5lMFZ7hSSD/XP07jBPYe8ZQnAdND7ieahIy5bpb9WPhi60O4ultrkmBoZZA+z6mt8YrGc5hPceZ84hlogOvXfBfTFx6CQ8mPdRkTL/nZ734EgO9JrH15+L4wHFLGIL02W6g5iNEd5vz3+W/AX2UiGPM9APh0Bili3p2/tCWQYgVVoMDripvrU3fY6/mBFf/UDHpV6nUA1lkYcwlM3fcFhMbvwPotijTFj7Evi1d8WjZxQqaZ4xvTjZVV8Ijdo4TjwK2/WneGC4TQvcMn4HNPxDFWT2CtnRh52oofLN8XOp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
    }
    /// <summary>
    /// The signature covers the raw payload bytes, so a payload is parsed as ReleaseInfo only after
    /// it verifies. The URL must be https on the fixed host with its default port, no user info and
    /// a path under /downloads/. The hash must be 64 hex characters, and a null hash is matched as
    /// empty so it fails. Size must lie between 1024 and 31457280 bytes.
    /// </summary>
    internal static ReleaseInfo VerifyWithKey(string json,string publicKey){
      JavaScriptSerializer serializer=new JavaScriptSerializer();
      ReleaseEnvelope env=serializer.Deserialize<ReleaseEnvelope>(json);
      if(env==null) throw new Exception("更新清单为空");
      byte[] payload=Convert.FromBase64String(env.payload),signature=Convert.FromBase64String(env.signature);
      using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){
        rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);
        if(!rsa.VerifyData(payload,"SHA256",signature)) throw new Exception("更新签名校验失败，已取消更新");
      }
      ReleaseInfo info=serializer.Deserialize<ReleaseInfo>(Encoding.UTF8.GetString(payload));
      Version parsed;Uri url;
      if(info==null||!Version.TryParse(info.version,out parsed)||!Uri.TryCreate(info.url,UriKind.Absolute,out url)||url.Scheme!="https"||url.Host!="update-host.example"||!url.IsDefaultPort||url.UserInfo.Length>0||!url.AbsolutePath.StartsWith("/downloads/")||!Regex.IsMatch(info.sha256??"","^[a-fA-F0-9]{64}$")||info.size<1024||info.size>31457280)throw new Exception("更新清单无效");
      return info;
    }
    internal static byte[] Download(string url,long limit){
      // This sets the protocol for the whole process, not just this request.
      ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
      // With redirects off, a 3xx response comes back as itself and fails the OK check below.
      HttpWebRequest req=(HttpWebRequest)WebRequest.Create(url);req.AllowAutoRedirect=false;req.Timeout=30000;req.ReadWriteTimeout=30000;req.UserAgent="PriviNex/"+RelayRuntime.Version;
      using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse()){
        // ContentLength is -1 when the server sends none, which passes here, so the read loop
        // enforces the limit too.
        if(resp.StatusCode!=HttpStatusCode.OK||resp.ContentLength>limit)throw new Exception("下载响应无效");
        // The check runs before each write: with a limit of 131072, 122880 bytes held plus a
        // 16384-byte read gives 139264 and throws.
        using(Stream input=resp.GetResponseStream())using(MemoryStream ms=new MemoryStream()){byte[] buf=new byte[16384];int n;while((n=input.Read(buf,0,buf.Length))>0){if(ms.Length+n>limit)throw new Exception("下载文件超出限制");ms.Write(buf,0,n);}return ms.ToArray();}
      }
    }
    /// <summary>
    /// The manifest is capped at 128 KiB and a leading BOM is removed. The raw text is returned so
    /// Prepare can save it and Apply can verify it again.
    /// </summary>
    internal static ReleaseInfo Check(out string manifest){manifest=Encoding.UTF8.GetString(Download(ManifestUrl,131072)).TrimStart('\uFEFF');return Verify(manifest);}
    internal static void ValidateFile(string exe,ReleaseInfo info){FileInfo f=new FileInfo(exe);if(f.Length!=info.size||!string.Equals(RelayStorage.Sha256File(exe),info.sha256,StringComparison.OrdinalIgnoreCase))throw new Exception("更新文件校验失败");Version actual=new Version(FileVersionInfo.GetVersionInfo(exe).FileVersion);if(actual.ToString(3)!=new Version(info.version).ToString(3))throw new Exception("更新程序版本不匹配");}
    internal static string Prepare(ReleaseInfo info,string manifest){
      string temp=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QuamezoRelayUpdates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
      // The manifest's size is the download limit, so any longer body is rejected.
      string staged=Path.Combine(temp,"PriviNex.exe");File.WriteAllBytes(staged,Download(info.url,info.size));ValidateFile(staged,info);
      File.WriteAllText(Path.Combine(temp,"manifest.json"),manifest,Encoding.UTF8);
      File.Copy(Application.ExecutablePath,Path.Combine(temp,"RelayUpdateHelper.exe"));
      return temp;
    }
    /// <summary>
    /// The flags record how far the swap got, so recovery only undoes steps that ran. If stop
    /// fails, nothing is restarted. If the backup copy fails, the service is restarted on the
    /// untouched file. A failed rollback reports the backup path.
    /// </summary>
    internal static void ReplaceAndRecover(string target,string staged,string backup,Action stop,Action start,Action healthy){
      bool stopped=false,backedUp=false;
      try{stop();stopped=true;File.Copy(target,backup,false);backedUp=true;File.Copy(staged,target,true);start();healthy();}
      catch(Exception ex){
        try{if(stopped){if(backedUp){stop();File.Copy(backup,target,true);}start();}}
        catch(Exception rollback){throw new Exception("更新失败且自动恢复未完成："+ex.Message+"；恢复错误："+rollback.Message+"。备份："+backup);}
        throw new Exception("更新未完成，已保留或恢复原程序："+ex.Message);
      }
    }
    internal static int Apply(string[] args){
      // args[1] is the target exe, args[2] the staging folder and args[3] the waiting process id;
      // args[0] is not read here.
      if(args.Length!=4)throw new Exception("更新参数无效");string target=Path.GetFullPath(args[1]),staged=Path.GetFullPath(args[2]);
      if(Path.GetFileName(target)!="PriviNex.exe")throw new Exception("更新目标无效");RelayService.RequirePath(target);
      if(RelayService.InstalledPath()==null)throw new Exception("请先安装服务再更新");
      string manifest=File.ReadAllText(Path.Combine(staged,"manifest.json"));ReleaseInfo info=Verify(manifest);
      // The signed version must be strictly newer than the installed file, so an older manifest
      // cannot be replayed.
      if(new Version(info.version)<=new Version(FileVersionInfo.GetVersionInfo(target).FileVersion))throw new Exception("已是当前版本或更新已过期");
      string exeSource=Path.Combine(staged,"PriviNex.exe");ValidateFile(exeSource,info);
      // GetProcessById throws ArgumentException when the process has already exited, which counts
      // as closed.
      int pid=Int32.Parse(args[3]);try{using(Process parent=Process.GetProcessById(pid)){if(!parent.WaitForExit(30000))throw new Exception("请关闭 Relay 管理窗口后重试");}}catch(ArgumentException){}
      // The decrypted config bytes are cleared once parsed, even if parsing throws.
      string configPath=Path.Combine(Path.GetDirectoryName(target),"config.dat");byte[] blob=ProtectedData.Unprotect(File.ReadAllBytes(configPath),null,DataProtectionScope.LocalMachine);RelayConfig config;try{config=new JavaScriptSerializer().Deserialize<RelayConfig>(Encoding.UTF8.GetString(blob));}finally{Array.Clear(blob,0,blob.Length);}
      // A timestamp plus a GUID keeps each backup folder separate.
      string backup=Path.Combine(Path.GetDirectoryName(target),"backups","relay-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);File.Copy(configPath,Path.Combine(backup,"config.dat"));
      // The staging folder stays writable by the user, so the exe is copied beside the backup and
      // checked again there; that copy, not the staged file, replaces the target.
      string verified=Path.Combine(backup,"PriviNex.new.exe");File.Copy(exeSource,verified);ValidateFile(verified,info);
      int code=0;string message;
      // The health check expects the new version on the configured port.
      try{ReplaceAndRecover(target,verified,Path.Combine(backup,"PriviNex.exe"),RelayService.Stop,RelayService.Start,()=>RelayService.Healthy(config.ListenPort,info.version));message="已更新至 "+info.version+"，服务已恢复运行。配置和缓存已保留。";}
      catch(Exception ex){code=1;message=ex.Message;try{RelayService.Healthy(config.ListenPort,RelayRuntime.Version);message+=" 原版本服务已通过状态检查。";}catch(Exception serviceError){message+=" 请检查原服务："+serviceError.Message;}}
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(target),"update-result.txt"),DateTime.Now+"\r\n"+message,Encoding.UTF8);
      MessageBox.Show(message,"Relay 更新结果");return code;
    }
  }
}
