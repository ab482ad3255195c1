// Stand-in for Windows' netsh.exe, so that PriviNex runs on Mono: "advfirewall firewall add rule"
// and "delete rule" keep the rules in Mono's registry, one value per rule, so a later run reads
// them. No packet filter is changed.
using System;
using System.Linq;
using Microsoft.Win32;

static class Netsh
{
    const string Rules = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

    static int Main(string[] args)
    {
        string[] words = args.Take(4).Select(a => a.ToLowerInvariant()).ToArray();
        string[] fields = args.Skip(4).ToArray();
        string name = fields.Where(f => f.StartsWith("name=", StringComparison.OrdinalIgnoreCase)).Select(f => f.Substring(5)).FirstOrDefault();
        if (words.Length < 4 || words[0] != "advfirewall" || words[1] != "firewall" || words[3] != "rule" || name == null)
        {
            Console.WriteLine("The following command was not found: " + string.Join(" ", args));
            return 1;
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Rules))
        {
            if (words[2] == "add")
            {
                key.SetValue(Guid.NewGuid().ToString("B"), string.Join("|", fields));
                Console.WriteLine("Ok.");
                return 0;
            }
            if (words[2] == "delete")
            {
                string[] matches = key.GetValueNames().Where(v => Convert.ToString(key.GetValue(v)).Split('|').Contains("name=" + name, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 0) { Console.WriteLine("No rules match the specified criteria."); return 1; }
                foreach (string v in matches) key.DeleteValue(v);
                Console.WriteLine("Deleted " + matches.Length + " rule(s).\r\nOk.");
                return 0;
            }
        }
        Console.WriteLine("The following command was not found: " + string.Join(" ", args));
        return 1;
    }
}
