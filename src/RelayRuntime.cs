/*
 * Runs a local wallpaper relay for a LAN. A sync thread obtains authorization, registers with the
 * central server, fetches the latest wallpaper and precache targets, downloads and hash-checks
 * files into a cache directory, and reports status back. An HTTP thread answers LAN clients with
 * status, wallpaper metadata and the current.jpg file. Both threads share one RelayState object:
 * after construction, changes to it are made under the gate lock and persisted with
 * RelayStorage.SaveState. Start must follow construction to open the listener and launch both
 * threads, and Stop sets the stopping flag, closes the listener and waits for them.
 */
using System;
using System.IO; 
using System.Linq; 
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets; 
using System.Text; 
using System.Text.RegularExpressions; 
using System.Threading; 
using System.Windows.Forms; 
using System.Web.Script.Serialization;

namespace PriviNex
{
    /// <summary>
    /// Owns one relay's config, center client, persisted state, listener and both worker threads,
    /// and Dispose only calls Stop.
    /// </summary>
    public sealed class RelayRuntime : IDisposable
    {
        public const string Version = "1.3.1"; 
        private readonly RelayConfig config;
        private readonly object gate = new object(); 
        private CenterApi center;
        private RelayState state;
        private TcpListener listener; 
        /// <summary>
        /// Both loops read stopping without a lock, which is why it is volatile. Once it is set,
        /// each loop finishes its current step and exits.
        /// </summary>
        private Thread httpThread; private Thread syncThread; private volatile bool stopping;
        /// <summary>
        /// True when a store token was configured, or after ResolveAuthorization succeeds. While it
        /// is false, the HTTP handler answers only /status and refuses every other path with 503.
        /// </summary>
        private volatile bool authorizationReady;
        /// <summary>
        /// A rooted CacheDirectory is used as is, and a relative one is placed under
        /// RelayStorage.BaseDirectory. For example, "wp" gives BaseDirectory\wp, and a null or
        /// blank value gives BaseDirectory\cache.
        /// </summary>
        private string CacheDir
        { get { return Path.IsPathRooted(config.CacheDirectory ?? "") ? config.CacheDirectory : Path.Combine(RelayStorage.BaseDirectory, string.IsNullOrWhiteSpace(config.CacheDirectory) ? "cache" : config.CacheDirectory); } } 
        /// <summary>
        /// The one file served to clients, and only Download replaces it.
        /// </summary>
        private string CurrentPath { get { return Path.Combine(CacheDir, "current.jpg"); } }
        public RelayRuntime(RelayConfig value) 
        { 
            config = value;
            authorizationReady = !string.IsNullOrEmpty(config.StoreToken);
            center = new CenterApi(config.ServerUrl, config.StoreToken); 
            state = RelayStorage.LoadState();
            Directory.CreateDirectory(CacheDir);
            // The cache counts as ready only when current.jpg exists and its hash equals the
            // stored Sha256. A file that does not match the saved metadata leaves the status
            // "empty", so it is never served.
            if (File.Exists(CurrentPath) && !string.IsNullOrEmpty(state.Sha256) && string.Equals(RelayStorage.Sha256File(CurrentPath), state.Sha256, StringComparison.OrdinalIgnoreCase))
                state.CacheStatus = "ready"; else state.CacheStatus = "empty";
            // Without a token the status is forced to pending_approval, which keeps both wallpaper
            // endpoints closed even if a valid file is cached.
            if (!authorizationReady) { state.CacheStatus = "pending_approval"; state.LastError = "等待后台授权，不下发壁纸"; }
            RelayStorage.SaveState(state); 
        }
        public void Start()
        {
            IPAddress address=string.Equals(config.AdvertiseHost,"127.0.0.1",StringComparison.OrdinalIgnoreCase)?IPAddress.Loopback:IPAddress.Any;
            // The listener starts before the threads, so HttpLoop never sees a null listener. A
            // port already in use throws here, before any thread runs.
            listener=new TcpListener(address,config.ListenPort);listener.Start();
            httpThread=new Thread(HttpLoop){IsBackground=true,Name="RelayHttp"};syncThread=new Thread(SyncLoop){IsBackground=true,Name="RelaySync"};
            httpThread.Start();syncThread.Start();RelayStorage.Log("started port="+config.ListenPort);
        }
        /// <summary>
        /// Setting stopping first matters: listener.Stop makes a blocked AcceptTcpClient throw, and
        /// HttpLoop then exits instead of retrying. Stop returns after the join timeouts even if a
        /// thread is still running. Calling it before Start is tolerated, because the null listener
        /// throws inside the empty catch and null threads are skipped.
        /// </summary>
        public void Stop(){stopping=true;try{listener.Stop();}catch{}if(syncThread!=null)syncThread.Join(10000);if(httpThread!=null)httpThread.Join(3000);RelayStorage.Log("stopped");} 
        public void Dispose() { Stop(); } 

        /// <summary>
        /// Picks the first interface that is up, is not loopback and has a MAC address. The MAC
        /// becomes hyphenated upper-case hex pairs, so bytes 00 1A 2B give "00-1A-2B", and the IP
        /// is that interface's first IPv4 unicast address. Both stay empty when nothing qualifies,
        /// and the advertised host falls back to that IP when none is configured.
        /// </summary>
        private object Identity()
        {
            string ip="",mac="";
            NetworkInterface nic=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback&&n.GetPhysicalAddress().GetAddressBytes().Length>0);
            if(nic!=null){mac=string.Join("-",nic.GetPhysicalAddress().GetAddressBytes().Select(b=>b.ToString("X2")).ToArray());
                UnicastIPAddressInformation u=nic.GetIPProperties().UnicastAddresses.FirstOrDefault(x=>x.Address.AddressFamily==AddressFamily.InterNetwork);if(u!=null)ip=u.Address.ToString();}
            string advertise=string.IsNullOrWhiteSpace(config.AdvertiseHost)?ip:config.AdvertiseHost;
            return new{storeId=config.StoreId,relayId=state.RelayId,computerName=Environment.MachineName,lastIp=ip,macAddress=mac,advertiseHost=advertise,port=config.ListenPort,version=Version,allowCentralFallback=config.AllowCentralFallback,fallbackMaxDelaySeconds=config.FallbackMaxDelaySeconds};
        }

        /// <summary>
        /// Authorization must come first, because register, latest and the reports all go through
        /// the store-token client it sets up. Any exception skips the rest of the iteration, but
        /// the poll wait still runs.
        /// </summary>
        private void SyncLoop() 
        { 
            while (!stopping) 
            { 
                try 
                { 
                    ResolveAuthorization();
                    center.Post<GenericResponse>("/api/relay/register", Identity()); 
                    LatestResponse latest=center.Post<LatestResponse>("/api/relay/latest",new{storeId=config.StoreId,relayId=state.RelayId});
                    // A null wallpaper reports "empty", which sets CacheStatus to empty, so HTTP
                    // stops serving current.jpg even though the file remains on disk.
                    if(latest.wallpaper==null)Report("empty",null);
                    else if(state.CacheStatus!="ready"||state.Version!=latest.wallpaper.version||
                        !string.Equals(state.Sha256,latest.wallpaper.sha256,StringComparison.OrdinalIgnoreCase)||!File.Exists(CurrentPath))
                        Download(latest.wallpaper);
                    else Report("ready",null);
                    // Precache catches its own errors, so one bad target does not stop the others.
                    // Stopping is checked between targets.
                    if(latest.precacheTargets!=null)foreach(PrecacheTarget target in latest.precacheTargets){
                        if(stopping)break;Precache(target);
                    }
                } 
                catch (Exception ex) 
                { 
                    // A cache that is ready and whose file still exists stays "ready", so clients
                    // keep getting the last good wallpaper. Otherwise the status becomes failed or
                    // pending_approval, depending on authorization.
                    lock (gate) { if(state.CacheStatus!="ready"||!File.Exists(CurrentPath))state.CacheStatus=authorizationReady?"failed":"pending_approval"; state.LastError=ex.Message; state.LastSyncTime=DateTime.Now; RelayStorage.SaveState(state); } 
                    RelayStorage.Log("sync failed="+ex.Message); 
                } 
                // PollSeconds of zero or less means 60, and values under 5 are raised to 5, so 2
                // gives 5 s, 0 gives 60 s and 120 gives 120 s. Sleeping in 1-second steps lets
                // Stop be noticed within about a second.
                for(int i=0;i<Math.Max(5,config.PollSeconds<=0?60:config.PollSeconds)&&!stopping;i++)Thread.Sleep(1000);
            } 
        }

        /// <summary>
        /// Polls enrollment with a client that has an empty token. Every thrown message here ends
        /// up as LastError through SyncLoop's catch. On success, the credential replaces
        /// config.StoreToken and a new center client is built with it.
        /// </summary>
        private void ResolveAuthorization()
        {
            if (authorizationReady) return;
            if (string.IsNullOrEmpty(config.EnrollmentId)) throw new InvalidOperationException("尚未配置门店授权");
            EnrollmentResponse response=new CenterApi(config.ServerUrl,"").Post<EnrollmentResponse>("/api/relay-enrollment/"+Uri.EscapeDataString(config.EnrollmentId)+"/poll",new{pollSecret=config.EnrollmentSecret});
            if(!response.approved)throw new InvalidOperationException(response.rejected?"后台已拒绝授权，不下发壁纸":"等待后台授权，不下发壁纸");
            // An approval for another store, or one without a credential, is refused.
            if(response.storeId!=config.StoreId||string.IsNullOrEmpty(response.credential))throw new InvalidOperationException("门店授权不匹配");
            config.StoreToken=response.credential;center=new CenterApi(config.ServerUrl,config.StoreToken);authorizationReady=true;
        }

        /// <summary>
        /// Cache files are named "&lt;id&gt;-&lt;lowercase sha&gt;.jpg", so id 42 with hash "ABC…"
        /// becomes "42-abc….jpg". An existing file with a matching hash is reused without any
        /// network call. Downloads go to a uniquely named temp file and are hash-checked before
        /// being moved into place. The finally block removes the temp file after a failure, because
        /// after a successful move it no longer exists. CenterDownloadCount counts only real
        /// downloads.
        /// </summary>
        private string EnsureCached(WallpaperInfo w)
        {
            // The id must be at least 1 and the hash exactly 64 hex characters before the hash
            // becomes part of a file path.
            if (w == null || w.id < 1 || !Regex.IsMatch(w.sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("壁纸缓存元数据无效");
            string final = Path.Combine(CacheDir, w.id + "-" + w.sha256.ToLowerInvariant() + ".jpg");
            if (File.Exists(final) && string.Equals(RelayStorage.Sha256File(final), w.sha256, StringComparison.OrdinalIgnoreCase)) return final;
            string download = Path.Combine(CacheDir, "download." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                center.Download(w.downloadUrl, config.StoreId, download);
                if (!string.Equals(RelayStorage.Sha256File(download), w.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SHA-256 校验失败");
                // File.Move fails when the destination exists, so a same-named file with a wrong
                // hash is deleted first.
                if (File.Exists(final)) File.Delete(final);
                File.Move(download, final);
                lock (gate) { state.CenterDownloadCount++; RelayStorage.SaveState(state); }
                return final;
            }
            finally { if (File.Exists(download)) File.Delete(download); }
        }

        /// <summary>
        /// Marks the status "downloading" unless a ready file is already being served. The cached
        /// file is copied to a temp file rather than moved, so it stays available for reuse.
        /// File.Replace keeps the old current.jpg as previous.jpg. The swap and the state update
        /// share one gate section, so /files/current.jpg, which also takes the gate, never pairs
        /// the new file with the old hash header.
        /// </summary>
        private void Download(WallpaperInfo w)
        {
            lock (gate) { if (state.CacheStatus != "ready") state.CacheStatus = "downloading"; state.LastError = null; RelayStorage.SaveState(state); }
            // A failed "downloading" report does not stop the download.
            TryReport("downloading", null);
            // Errors from EnsureCached propagate to SyncLoop's catch, which keeps an existing
            // ready file in service.
            string final = EnsureCached(w);
            string work = Path.Combine(CacheDir, "activate." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(final, work);
                lock (gate)
                {
                    if (File.Exists(CurrentPath)) File.Replace(work, CurrentPath, Path.Combine(CacheDir, "previous.jpg")); else File.Move(work, CurrentPath);
                    state.WallpaperId = w.id; state.Filename = w.filename; state.Version = w.version; state.Sha256 = w.sha256; state.CacheStatus = "ready"; state.LastError = null; state.LastSyncTime = DateTime.Now; RelayStorage.SaveState(state);
                }
                Report("ready", null);
                RelayStorage.Log("cache activated version=" + w.version);
            }
            finally { if (File.Exists(work)) File.Delete(work); }
        }

        /// <summary>
        /// Fills the cache and reports per task without touching current.jpg or CacheStatus.
        /// "downloading" is reported only when the file is missing or its hash differs. A failure
        /// is reported as "failed" on a best-effort basis, and an error in that report is ignored.
        /// </summary>
        private void Precache(PrecacheTarget target)
        {
            if (target.wallpaper == null) return;
            try
            {
                // The same check as in EnsureCached, repeated here because the file name is built
                // before that call.
                if (target.wallpaper.id < 1 || !Regex.IsMatch(target.wallpaper.sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                    throw new InvalidDataException("预缓存元数据无效");
                string final = Path.Combine(CacheDir, target.wallpaper.id + "-" + target.wallpaper.sha256.ToLowerInvariant() + ".jpg");
                if (!File.Exists(final) || !string.Equals(RelayStorage.Sha256File(final), target.wallpaper.sha256, StringComparison.OrdinalIgnoreCase))
                    PrecacheReport(target, "downloading", null);
                EnsureCached(target.wallpaper);
                PrecacheReport(target, "ready", null);
                RelayStorage.Log("precache ready task="+target.taskId+" version="+target.wallpaper.version);
            }
            catch (Exception ex)
            {
                try { PrecacheReport(target, "failed", ex.Message); } catch {}
                RelayStorage.Log("precache failed task="+target.taskId+" "+ex.Message);
            }
        }

        /// <summary>
        /// Sends the target's wallpaper id and hash, not the active wallpaper from state.
        /// </summary>
        private void PrecacheReport(PrecacheTarget target, string status, string error)
        {
            center.Post<GenericResponse>("/api/relay/precache-report", new {storeId=config.StoreId,relayId=state.RelayId,taskId=target.taskId,wallpaperId=target.wallpaper.id,sha256=target.wallpaper.sha256,status=status,error=error});
        }

        /// <summary>
        /// Local state is saved before the post, so a failed post still leaves the new status on
        /// disk, and its exception reaches the caller.
        /// </summary>
        private void Report(string status, string error) 
        { 
            // The report is sent while the gate is held, so a slow center call also delays local
            // file serving. A good current.jpg stays "ready" locally while the center is told of a
            // download, and after a failed one, so local screens keep being served.
            lock (gate) { if (status != "downloading" || state.CacheStatus != "ready") state.CacheStatus = status; state.LastError = error; state.LastSyncTime = DateTime.Now; RelayStorage.SaveState(state); center.Post<GenericResponse>("/api/relay/report",new{storeId=config.StoreId,relayId=state.RelayId,wallpaperId=state.WallpaperId,filename=state.Filename,version=state.Version,sha256=state.Sha256,cacheStatus=status,error=error}); }
        }
        /// <summary>
        /// Swallows every exception from Report.
        /// </summary>
        private void TryReport(string status, string error) { try { Report(status, error); } catch { } }

        /// <summary>
        /// Each connection goes to the thread pool, so a slow client never blocks accepting. After
        /// an accept error the loop waits 250 ms, unless it is stopping.
        /// </summary>
        private void HttpLoop() 
        { 
            while(!stopping) 
            { 
                try{TcpClient client=listener.AcceptTcpClient();ThreadPool.QueueUserWorkItem(_=>Handle(client));}
                catch{if(!stopping)Thread.Sleep(250);} 
            } 
        }
        /// <summary>
        /// Handles one request per connection, and every response closes the connection. It reads
        /// the request line, cuts the query from the path, and scans headers up to the blank line.
        /// For example, "GET /status?x=1 HTTP/1.1" gives "/status", while an empty request gives
        /// "/" and a 404. A Host header replaces the configured host:port used to build the file
        /// URL.
        /// </summary>
        private void Handle(TcpClient client)
        {
            using (client) { try{
                // The 5 s receive timeout bounds slow header senders, and the 60 s send timeout
                // leaves room for the image transfer.
                client.ReceiveTimeout=5000; client.SendTimeout=60000; NetworkStream stream=client.GetStream(); StreamReader reader=new StreamReader(stream,Encoding.ASCII,false,1024,true);
                string first=reader.ReadLine()??""; string[] parts=first.Split(' '); string path=parts.Length>1?parts[1].Split('?')[0]:"/"; string host=config.AdvertiseHost+":"+config.ListenPort; string line;
                while(!string.IsNullOrEmpty(line=reader.ReadLine())){if(line.StartsWith("Host:",StringComparison.OrdinalIgnoreCase))host=line.Substring(5).Trim();}
                    // Answered before the authorization check, so it works during pending
                    // approval. RelayService.Healthy reads ok, service and version from this
                    // reply.
                    if(path=="/status"){ WriteJson(stream,200,new{ok=true,service=RelayService.Name,version=Version,storeId=config.StoreId,cacheStatus=state.CacheStatus,version2=state.Version,filename=state.Filename,sha256=state.Sha256,lastSyncTime=state.LastSyncTime,lastError=state.LastError,centerDownloadCount=state.CenterDownloadCount,localServeCount=state.LocalServeCount}); return; }
                    if(!authorizationReady){WriteJson(stream,503,new{ok=false,ready=false,error="等待后台授权，不下发壁纸"});return;}
                    if(path=="/wallpaper/current"){
                        if(state.CacheStatus!="ready"||!File.Exists(CurrentPath)){WriteJson(stream,503,new{ok=false,ready=false,error="Relay 尚未缓存完成"});return;}
                        // The URL uses the Host the client sent, so the client is pointed back at
                        // the address it actually reached.
                        WriteJson(stream,200,new{ok=true,ready=true,wallpaper=new{wallpaperId=state.WallpaperId,version=state.Version,filename=state.Filename,sha256=state.Sha256,size=new FileInfo(CurrentPath).Length,url="http://"+host+"/files/current.jpg"}}); return;
                    }
                    if(path=="/files/current.jpg"){
                        // Served under the gate so Download cannot swap the file mid-stream, and
                        // the hash header matches the bytes sent. A long transfer therefore also
                        // holds up state updates for that time.
                        lock(gate){ if(state.CacheStatus!="ready"||!File.Exists(CurrentPath)){WriteResponse(stream,404,"text/plain",Encoding.UTF8.GetBytes("not ready"),null);return;}
                            byte[] header=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nContent-Length: "+new FileInfo(CurrentPath).Length+"\r\nX-Wallpaper-SHA256: "+state.Sha256+"\r\nCache-Control: private, no-cache\r\nConnection: close\r\n\r\n");
                            stream.Write(header,0,header.Length);using(FileStream fs=File.Open(CurrentPath,FileMode.Open,FileAccess.Read,FileShare.Read))fs.CopyTo(stream);state.LocalServeCount++;RelayStorage.SaveState(state);
                        } return;
                    }
                    WriteResponse(stream,404,"text/plain",Encoding.UTF8.GetBytes("not found"),null);
                }catch(Exception ex){RelayStorage.Log("http failed="+ex.Message);}
            }
        }
        /// <summary>
        /// JSON replies add no-store, unlike the image response, which uses no-cache.
        /// </summary>
        private static void WriteJson(Stream stream,int status,object value){WriteResponse(stream,status,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)),"Cache-Control: no-store\r\n");}
        /// <summary>
        /// Only 200, 503 and 404 get their standard reason text, and any other code is sent as
        /// "Error".
        /// </summary>
        private static void WriteResponse(Stream stream,int status,string type,byte[] body,string extra){string text=status==200?"OK":status==503?"Service Unavailable":status==404?"Not Found":"Error";
            byte[] header=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+" "+text+"\r\nContent-Type: "+type+"\r\nContent-Length: "+body.Length+"\r\n"+(extra??"")+"Connection: close\r\n\r\n");stream.Write(header,0,header.Length);stream.Write(body,0,body.Length);}
    }

    /// <summary>
    /// In setup mode the dialog adds a confirmation box and enforces complexity rules, and
    /// otherwise it only requires a non-empty entry. It never compares against a stored password,
    /// so callers read PasswordValue after an OK result.
    /// </summary>
    public class PasswordForm:Form
    {
        private readonly bool setup;private readonly TextBox password=new TextBox(),confirm=new TextBox();public string PasswordValue{get{return password.Text;}}
        public PasswordForm(bool first)
        {
            setup=first;Text=first?"首次配置 - 创建管理密码":"Relay 管理密码验证";Width=430;Height=first?240:190;StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;
            Controls.Add(new Label{Text=first?"创建 Relay 配置管理密码":"请输入 Relay 配置管理密码",Left=24,Top=20,Width=350});
            Controls.Add(new Label{Text="管理密码",Left=24,Top=62,Width=90});password.SetBounds(120,58,250,26);password.UseSystemPasswordChar=true;Controls.Add(password);
            if(first){Controls.Add(new Label{Text="确认密码",Left=24,Top=102,Width=90});confirm.SetBounds(120,98,250,26);confirm.UseSystemPasswordChar=true;Controls.Add(confirm);}
            var ok=new Button{Text="继续",Left=280,Top=first?145:100,Width=90};ok.Click+=Validate;Controls.Add(ok);AcceptButton=ok;
        }
        private void Validate(object sender,EventArgs e)
        {
            if(string.IsNullOrEmpty(password.Text)){MessageBox.Show("请输入管理密码");return;}
            // A password needs at least 6 characters, an upper-case and a lower-case letter, and
            // at least one character that is neither a letter nor a digit. "Abcdef" fails because
            // it is all letters, while "Abc#ef" passes.
            if(setup&&(password.Text.Length<6||!password.Text.Any(char.IsUpper)||!password.Text.Any(char.IsLower)||password.Text.All(char.IsLetterOrDigit))){MessageBox.Show("密码至少 6 个字符，并包含大写、小写及特殊符号");return;}
            if(setup&&password.Text!=confirm.Text){MessageBox.Show("两次密码不一致");return;}
            DialogResult=DialogResult.OK;Close();
        }
    }

    /// <summary>
    /// Lower-case names match the JSON fields. ResolveAuthorization reads approved, rejected,
    /// storeId and credential.
    /// </summary>
    public sealed class EnrollmentResponse
    {
        public bool ok{get;set;}
        public string requestId{get;set;}
        public string pollSecret{get;set;}
        public long expiresAt{get;set;}
        public bool approved{get;set;}
        public bool rejected{get;set;}
        public long storeId{get;set;}
        public string credential{get;set;}
        public string error{get;set;}
    }
}
