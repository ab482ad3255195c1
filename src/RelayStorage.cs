/*
 * Defines the config, the persisted state and the central server's JSON replies, plus helpers for
 * storage, password hashing, hashing, logging and HTTP. The config is stored as JSON encrypted
 * with DPAPI at machine scope, so any account on this machine can decrypt it. The state is plain
 * UTF-8 JSON. Both files are written through AtomicWrite, so a crash leaves either the old file or
 * the new one. CenterApi sends JSON requests with a bearer token, and all of its requests share
 * one builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;
namespace PriviNex
{
 /// <summary>
 /// AdminSalt and AdminPasswordHash hold base64 text and are filled by SetAdminPassword, never by
 /// hand.
 /// </summary>
 public class RelayConfig{public string ServerUrl{get;set;} public long StoreId{get;set;} public string StoreName{get;set;} public string StoreToken{get;set;} public string EnrollmentId{get;set;} public string EnrollmentSecret{get;set;} public int ListenPort{get;set;} public string AdvertiseHost{get;set;} public string CacheDirectory{get;set;} public bool AllowCentralFallback{get;set;} public int FallbackMaxDelaySeconds{get;set;} public string AdminSalt{get;set;} public string AdminPasswordHash{get;set;} public int PollSeconds{get;set;}}
 public class RelayState{public string RelayId{get;set;} public long? WallpaperId{get;set;} public string Filename{get;set;} public string Version{get;set;} public string Sha256{get;set;} public string CacheStatus{get;set;} public DateTime? LastSyncTime{get;set;} public string LastError{get;set;} public long CenterDownloadCount{get;set;} public long LocalServeCount{get;set;}}
 /// <summary>
 /// ToString feeds list display: name "East" with code "07" shows as "East (07)".
 /// </summary>
 public class StoreOption{public long id{get;set;} public string code{get;set;} public string name{get;set;} public override string ToString(){return name+" ("+code+")";}}
 public class StoresResponse{public bool ok{get;set;} public List<StoreOption> stores{get;set;} public string error{get;set;}}
 public class GenericResponse{public bool ok{get;set;} public string error{get;set;}}
 public class PrecacheTarget{public long taskId{get;set;} public WallpaperInfo wallpaper{get;set;}}
 public class LatestResponse{public bool ok{get;set;} public WallpaperInfo wallpaper{get;set;} public List<PrecacheTarget> precacheTargets{get;set;} public string error{get;set;}}
 public class WallpaperInfo{public long id{get;set;} public string version{get;set;} public string filename{get;set;} public string sha256{get;set;} public long size{get;set;} public string downloadUrl{get;set;}}
 public static class RelayStorage
 {
  /// <summary>
  /// Every path is based on the executable's directory, not the working directory, so service and
  /// interactive runs use the same files.
  /// </summary>
  public static readonly string BaseDirectory=AppDomain.CurrentDomain.BaseDirectory; public static readonly string ConfigPath=Path.Combine(BaseDirectory,"config.dat"); public static readonly string StatePath=Path.Combine(BaseDirectory,"state.dat"); public static readonly string LogDirectory=Path.Combine(BaseDirectory,"logs");
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  /// <summary>
  /// Throws when the file is missing or cannot be decrypted on this machine. The decrypted byte
  /// buffer is zeroed in finally once parsing is done.
  /// </summary>
  public static RelayConfig LoadConfig(){var cipher=File.ReadAllBytes(ConfigPath);var clear=ProtectedData.Unprotect(cipher,null,DataProtectionScope.LocalMachine);try{return Json.Deserialize<RelayConfig>(Encoding.UTF8.GetString(clear));}finally{Array.Clear(clear,0,clear.Length);}}
  public static void SaveConfig(RelayConfig value){var clear=Encoding.UTF8.GetBytes(Json.Serialize(value));try{AtomicWrite(ConfigPath,ProtectedData.Protect(clear,null,DataProtectionScope.LocalMachine));}finally{Array.Clear(clear,0,clear.Length);}}
  /// <summary>
  /// Any read or parse failure yields a fresh state marked "empty". A loaded state without RelayId
  /// receives a new 32-hex-character id, but it is kept only once SaveState runs.
  /// </summary>
  public static RelayState LoadState(){try{if(File.Exists(StatePath)){var s=Json.Deserialize<RelayState>(File.ReadAllText(StatePath,Encoding.UTF8));if(s!=null){if(String.IsNullOrEmpty(s.RelayId))s.RelayId=Guid.NewGuid().ToString("N");return s;}}}catch{}return new RelayState{RelayId=Guid.NewGuid().ToString("N"),CacheStatus="empty"};}
  public static void SaveState(RelayState value){AtomicWrite(StatePath,Encoding.UTF8.GetBytes(Json.Serialize(value)));}
  /// <summary>
  /// The temp name is unique and CreateNew refuses an existing file. Flush(true) pushes the bytes
  /// to disk before File.Replace swaps them in, or before File.Move when there is no target yet.
  /// </summary>
  public static void AtomicWrite(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes,0,bytes.Length);s.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
  /// <summary>
  /// A new random 32-byte salt is drawn on every call, so setting the same password twice stores
  /// different hashes. PBKDF2 runs 100000 iterations and yields 32 bytes.
  /// </summary>
  public static void SetAdminPassword(RelayConfig c,string password){var salt=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(salt);c.AdminSalt=Convert.ToBase64String(salt);using(var d=new Rfc2898DeriveBytes(password,salt,100000))c.AdminPasswordHash=Convert.ToBase64String(d.GetBytes(32));}
  /// <summary>
  /// Recomputes the key with the stored salt and ORs together the XOR of every byte pair, so the
  /// loop visits all 32 bytes whatever the first mismatch. A null or malformed salt or hash makes
  /// the call return false.
  /// </summary>
  public static bool VerifyAdminPassword(RelayConfig c,string password){try{var salt=Convert.FromBase64String(c.AdminSalt);var expected=Convert.FromBase64String(c.AdminPasswordHash);byte[] actual;using(var d=new Rfc2898DeriveBytes(password,salt,100000))actual=d.GetBytes(32);if(actual.Length!=expected.Length)return false;int diff=0;for(int i=0;i<actual.Length;i++)diff|=actual[i]^expected[i];return diff==0;}catch{return false;}}
  /// <summary>
  /// Returns 64 lowercase hex characters with the dashes of BitConverter removed.
  /// </summary>
  public static string Sha256File(string file){using(var s=SHA256.Create())using(var f=File.OpenRead(file))return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Writes one file per local day. Line breaks in the message become spaces so each entry stays on
  /// one line, and any failure is swallowed.
  /// </summary>
  public static void Log(string message){try{Directory.CreateDirectory(LogDirectory);File.AppendAllText(Path.Combine(LogDirectory,DateTime.Now.ToString("yyyy-MM-dd")+".log"),DateTime.Now.ToString("s")+" "+message.Replace("\r"," ").Replace("\n"," ")+Environment.NewLine,Encoding.UTF8);}catch{}}
 }
 public class CenterApi
 {
  readonly string server,token; readonly JavaScriptSerializer json=new JavaScriptSerializer();
  /// <summary>
  /// Setting SecurityProtocol changes it for the whole process, so every later request in the
  /// process uses TLS 1.2.
  /// </summary>
  public CenterApi(string url,string value){server=url.TrimEnd('/');token=value; ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;}
  public T Get<T>(string path){return Send<T>("GET",path,null);} public T Post<T>(string path,object value){return Send<T>("POST",path,Encoding.UTF8.GetBytes(json.Serialize(value)));}
  /// <summary>
  /// A successful body is deserialized into T. Any WebException is rethrown as
  /// InvalidOperationException with the original kept as the inner exception.
  /// </summary>
  T Send<T>(string method,string path,byte[] body){var request=Request(path);request.Method=method;request.Accept="application/json";if(body!=null){request.ContentType="application/json; charset=utf-8";request.ContentLength=body.Length;using(var s=request.GetRequestStream())s.Write(body,0,body.Length);}
   // On an HTTP error the server's JSON error text, when present, replaces the transport message;
   // a body that is not JSON (a proxy's HTML page, plain text) leaves the transport message.
   try{using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))return json.Deserialize<T>(reader.ReadToEnd());}catch(WebException ex){string message=ex.Message;if(ex.Response!=null)using(var reader=new StreamReader(ex.Response.GetResponseStream(),Encoding.UTF8)){try{var e=json.Deserialize<GenericResponse>(reader.ReadToEnd());if(e!=null&&!String.IsNullOrEmpty(e.error))message=e.error;}catch{}}throw new InvalidOperationException(message,ex);}
  }
  /// <summary>
  /// Adds storeId with "?" or "&amp;" depending on the path, so "/f?x=1" becomes
  /// "/f?x=1&amp;storeId=5". The 120-second timeouts replace Request's 20 seconds, and the
  /// destination file must not exist yet.
  /// </summary>
  public void Download(string path,long storeId,string destination){string separator=path.Contains("?")?"&":"?";var request=Request(path+separator+"storeId="+storeId);request.Method="GET";request.Timeout=120000;request.ReadWriteTimeout=120000;using(var response=request.GetResponse())using(var input=response.GetResponseStream())using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);}
  HttpWebRequest Request(string path){var request=(HttpWebRequest)WebRequest.Create(new Uri(new Uri(server+"/"),path.TrimStart('/')));request.Timeout=20000;request.ReadWriteTimeout=20000;request.UserAgent="PriviNex/"+RelayRuntime.Version;request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;return request;}
 }
}
