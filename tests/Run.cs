using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PriviNex.Tests
{
    // Runs the built PriviNex.exe as its own process, as a user or the service control manager would,
    // and cleans what the program keeps beside it.
    static class Run
    {
        /// <summary>
        /// The tests run from the program's own base folder, so config, state, cache and logs land
        /// beside the exe used here.
        /// </summary>
        internal static readonly string Here = RelayStorage.BaseDirectory;
        internal static readonly string Exe = Path.Combine(Here, "PriviNex.exe");

        internal static string EmptyFolderWithExe()
        {
            // The folder gets a new GUID name, so separate calls never share a folder.
            string dir = Path.Combine(Path.GetTempPath(), "privinex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "PriviNex.exe", "System.ServiceProcess.dll" }) File.Copy(Path.Combine(Here, name), Path.Combine(dir, name));
            return dir;
        }

        internal static int Program(string exe, string args)
        {
            // The exe path is quoted so that folders with spaces still work, while args are passed
            // through unquoted.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
            {
                // After two minutes the child process is killed and the test fails with a timeout
                // instead of hanging.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return p.ExitCode;
            }
        }

        internal static string Logs(string dir)
        {
            string logs = Path.Combine(dir, "logs");
            // Returns the text of every file in the logs folder joined together, or an empty
            // string when no such folder exists.
            return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : "";
        }

        internal static void Clean()
        {
            // File.Delete does not throw for a file that is missing, but Directory.Delete does,
            // which is why only the folders are checked first.
            foreach (string f in new[] { RelayStorage.ConfigPath, RelayStorage.StatePath, Path.Combine(Here, "firewall-warning.txt") }) File.Delete(f);
            foreach (string d in new[] { RelayStorage.LogDirectory, Path.Combine(Here, "cache") }) if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped before the port
            // is returned, so the port is free but not reserved.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        internal static void Until(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Checks the condition every 50 ms and throws once the given number of seconds has
            // passed, 30 by default.
            while (!done()) { if (DateTime.Now > end) throw new TimeoutException("condition not reached in " + seconds + " s"); Thread.Sleep(50); }
        }

        // Runs window tests on one thread of their own with the Windows Forms synchronization context,
        // as the program's UI thread has (Mono posts every continuation to the first such thread).
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();
        /// <summary>
        /// The field initializer starts the UI thread once, the first time Run is used.
        /// </summary>
        static readonly Thread Ui = StartUi();

        static Thread StartUi()
        {
            // The thread runs queued actions one at a time, forever. As a background thread it
            // does not keep the test process alive.
            var t = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); foreach (Action a in UiWork.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // Windows Forms windows and dialogs need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA); t.Start();
            return t;
        }

        internal static void OnUiThread(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // The action signals completion in finally, so the caller is released even if the
                // action throws. The exception is kept and rethrown on the caller's thread.
                UiWork.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new Exception("UI test failed: " + error.Message, error);
        }

        // Shows windows modally as the program does; each timer tick acts on the window on top, as
        // staff would: message boxes are closed and counted, and the window closes once act says so.
        internal static int Modal(Action show, Func<Form, bool> act, int seconds = 60)
        {
            // boxes and late are written on the UI thread and read only after OnUiThread has
            // waited for it to finish.
            int boxes = 0; bool late = false;
            OnUiThread(() =>
            {
                DateTime end = DateTime.Now.AddSeconds(seconds);
                // The timer is started before show because ShowDialog blocks. Its ticks run on the
                // UI thread inside the dialog's message loop, every 300 ms.
                using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
                {
                    timer.Tick += (s, e) =>
                    {
                        // The last entry in Application.OpenForms is taken as the window on top,
                        // so a message box is handled before the dialog that opened it.
                        Form top = Application.OpenForms.Cast<Form>().LastOrDefault();
                        if (top == null) return;
                        // Past the deadline, each tick closes the top window until none is left.
                        // The timeout is thrown only after show has returned.
                        if (DateTime.Now > end) { late = true; top.Close(); }
                        else if (top.GetType().Name.Contains("MessageBox")) { boxes++; top.Close(); }
                        else if (act(top)) top.Close();
                    };
                    timer.Start();
                    show();
                }
            });
            if (late) throw new TimeoutException("window not done in " + seconds + " s");
            return boxes;
        }

        internal static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name. An unknown name gives null from GetField and
            // so a NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static HttpWebResponse Get(string url)
        {
            // With no proxy, requests go straight to the relay or the Center.
            var r = (HttpWebRequest)WebRequest.Create(url); r.Proxy = null;
            // A reply with an error status, such as 404 or 503, is returned like any other
            // response so tests can check its code. Failures with no response at all still throw.
            try { return (HttpWebResponse)r.GetResponse(); } catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
        }

        internal static byte[] Body(HttpWebResponse r)
        {
            // Disposes the response once its body has been copied out.
            using (r) using (var m = new MemoryStream()) { r.GetResponseStream().CopyTo(m); return m.ToArray(); }
        }
    }

    // The center server stand-in (stubs/center), started by tests/run; its admin side plays the
    // center's staff.
    static class Center
    {
        /// <summary>
        /// The Center address comes from CENTER_URL when set, otherwise from the fixed local HTTPS
        /// address.
        /// </summary>
        internal static readonly string Url = Environment.GetEnvironmentVariable("CENTER_URL") ?? "https://localhost:18443";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static Dictionary<string, object> Admin(string path, byte[] body = null)
        {
            using (var c = new WebClient())
            {
                // With no body the request is a GET. With a body it is a POST, and an empty array
                // still makes it a POST.
                string text = body == null ? c.DownloadString(Url + path) : Encoding.UTF8.GetString(c.UploadData(Url + path, "POST", body));
                return (Dictionary<string, object>)Json.DeserializeObject(text);
            }
        }

        internal static EnrollmentResponse Enroll(long store)
        {
            // Enrollment is requested with an empty token, since a store has no credential before
            // approval.
            return new CenterApi(Url, "").Post<EnrollmentResponse>("/api/relay-enrollment", new { storeId = store, deviceName = "test" });
        }

        internal static void Decide(string requestId, string decision) { Admin("/admin/enrollments/" + requestId + "/" + decision, new byte[0]); }

        internal static string Credential(long store)
        {
            EnrollmentResponse e = Enroll(store); Decide(e.requestId, "approve");
            // Approves the enrollment and polls it with its secret, which gives the credential a
            // relay would receive.
            return new CenterApi(Url, "").Post<EnrollmentResponse>("/api/relay-enrollment/" + e.requestId + "/poll", new { pollSecret = e.pollSecret }).credential;
        }

        internal static Dictionary<string, object> Publish(long store, byte[] data, string kind = "wallpaper", string query = "")
        {
            // Every publish gets a new six-character version, so two publishes never share one.
            // The extra query is appended to the same URL, and only the returned wallpaper object
            // is kept.
            return (Dictionary<string, object>)Admin("/admin/stores/" + store + "/" + kind + "?version=v" + Guid.NewGuid().ToString("N").Substring(0, 6) + query, data)["wallpaper"];
        }

        internal static byte[] Image(int seed)
        {
            // The same seed always gives the same 4096 bytes, so images can be compared with what
            // the relay serves.
            var b = new byte[4096]; new Random(seed).NextBytes(b); return b;
        }
    }
}
