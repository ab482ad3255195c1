// Stand-in for Windows' service control manager (System.ServiceProcess), so that PriviNex runs on
// Mono. A service is registered when HKLM\SYSTEM\CurrentControlSet\Services\<name> exists in Mono's
// registry (sc.exe writes it); the running process id and a stop request are kept beside it.
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

    public class ServiceController : IDisposable
    {
        internal const string Services = @"SYSTEM\CurrentControlSet\Services\";
        readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name))
                if (key == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
        }

        internal static object Read(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name)) return key == null ? null : key.GetValue(value);
        }

        // Writes nothing once the registration is gone, so a deleted service is not brought back.
        internal static void Write(string name, string value, object data)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + name, true))
            {
                if (key == null) return;
                if (data == null) key.DeleteValue(value, false); else key.SetValue(value, data);
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                object pid = Read(name, "ProcessId");
                if (pid == null) return ServiceControllerStatus.Stopped;
                try { using (Process p = Process.GetProcessById(Convert.ToInt32(pid))) if (p.HasExited) return ServiceControllerStatus.Stopped; }
                catch (ArgumentException) { return ServiceControllerStatus.Stopped; }
                return (ServiceControllerStatus)Convert.ToInt32(Read(name, "State") ?? (int)ServiceControllerStatus.StartPending);
            }
        }

        // Launches ImagePath as the service control manager does: the quoted or first word is the
        // program, the rest its arguments.
        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("An instance of the service is already running.");
            string image = Environment.ExpandEnvironmentVariables(Convert.ToString(Read(name, "ImagePath"))).Trim();
            int end = image.StartsWith("\"") ? image.IndexOf('"', 1) : image.IndexOf(' ');
            string exe = image.StartsWith("\"") ? image.Substring(1, end - 1) : end < 0 ? image : image.Substring(0, end);
            string args = end < 0 ? "" : image.Substring(end + 1).Trim();
            Write(name, "StopRequested", null);
            Write(name, "State", null);
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })) Write(name, "ProcessId", p.Id);
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped) throw new InvalidOperationException("The service has not been started.");
            Write(name, "StopRequested", 1);
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }

    public class ServiceBase
    {
        public string ServiceName { get; set; }
        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }

        // Runs in the service's own process: starts it, then waits for a stop request (or the
        // deletion of its registration) before stopping it and returning.
        public static void Run(ServiceBase service)
        {
            string name = service.ServiceName;
            ServiceController.Write(name, "ProcessId", Process.GetCurrentProcess().Id);
            ServiceController.Write(name, "State", (int)ServiceControllerStatus.StartPending);
            try { service.OnStart(new string[0]); }
            catch { ServiceController.Write(name, "ProcessId", null); throw; }
            ServiceController.Write(name, "State", (int)ServiceControllerStatus.Running);
            while (ServiceController.Read(name, "ImagePath") != null && ServiceController.Read(name, "StopRequested") == null) Thread.Sleep(250);
            ServiceController.Write(name, "State", (int)ServiceControllerStatus.StopPending);
            service.OnStop();
            ServiceController.Write(name, "StopRequested", null);
            ServiceController.Write(name, "ProcessId", null);
            ServiceController.Write(name, "State", (int)ServiceControllerStatus.Stopped);
        }
    }
}
