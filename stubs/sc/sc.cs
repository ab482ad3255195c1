// Stand-in for Windows' sc.exe, so that PriviNex runs on Mono: create, config, start, stop and
// delete of a service registered under HKLM\SYSTEM\CurrentControlSet\Services in Mono's registry,
// with the exit codes Windows gives. Starting and stopping go through the System.ServiceProcess
// stand-in.
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;

static class Sc
{
    const int Exists = 1073, Missing = 1060, NotActive = 1062, Invalid = 87;

    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.WriteLine("USAGE: sc <create|config|start|stop|delete> <service> [option= value ...]"); return Invalid; }
        string command = args[0].ToLowerInvariant(), name = args[1], path = @"SYSTEM\CurrentControlSet\Services\" + name;
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i + 1 < args.Length; i += 2) options[args[i].TrimEnd('=')] = args[i + 1];
        using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(path))
        {
            if (command == "create" && existing != null) return Fail("CreateService", Exists, "The specified service already exists.");
            if (command != "create" && existing == null) return Fail(command, Missing, "The specified service does not exist as an installed service.");
        }
        try
        {
            switch (command)
            {
                case "create":
                    string image;
                    if (!options.TryGetValue("binPath", out image)) { Console.WriteLine("binPath= is required"); return Invalid; }
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                    {
                        key.SetValue("ImagePath", image);
                        key.SetValue("Start", StartMode(options));
                        key.SetValue("DisplayName", options.ContainsKey("DisplayName") ? options["DisplayName"] : name);
                    }
                    break;
                case "config":
                    // Only start= is applied; real sc config also changes options such as binPath=
                    // and DisplayName=.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                        if (options.ContainsKey("start")) key.SetValue("Start", StartMode(options));
                    break;
                case "start":
                    using (var service = new ServiceController(name)) service.Start();
                    break;
                case "stop":
                    using (var service = new ServiceController(name))
                    {
                        if (service.Status == ServiceControllerStatus.Stopped) return Fail("ControlService", NotActive, "The service has not been started.");
                        service.Stop();
                    }
                    break;
                case "delete":
                    // Removes the registration at once, even while running; real sc marks the
                    // service for deletion until it stops.
                    Registry.LocalMachine.DeleteSubKeyTree(path);
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command); return Invalid;
            }
        }
        catch (Exception ex) { return Fail(command, 1, ex.Message); }
        Console.WriteLine("[SC] " + command + " SUCCESS");
        return 0;
    }

    // 2 is automatic, 3 on demand, 4 disabled, as Windows keeps them.
    static int StartMode(Dictionary<string, string> options)
    {
        string mode;
        options.TryGetValue("start", out mode);
        // boot, system and delayed-auto become on demand here; real sc accepts them as their own
        // modes.
        return mode == "auto" ? 2 : mode == "disabled" ? 4 : 3;
    }

    static int Fail(string what, int code, string text)
    {
        Console.WriteLine("[SC] " + what + " FAILED " + code + ":\r\n\r\n" + text);
        return code;
    }
}
