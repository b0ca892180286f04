// A short example host: it does the host program's part and no more. It loads the plug-in,
// prints its identity, and runs "Ask AI" (1000) with the configuration file named by its first
// argument, then "Send to AI" (1001), as long as the question is confirmed.
// Usage: ExampleHost.exe about | ExampleHost.exe CONFIG.json [REPORT.json]
using System;
using System.IO;
using System.Text;
using DotNetPluginCommon;

namespace ExampleHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            ILanlafenPluginInterface plugin = new RalnoVio.RalnoVio();
            Console.WriteLine(plugin.GetPluginName());
            Console.WriteLine(plugin.GetPluginDescription());
            Console.WriteLine("GUID: " + plugin.GetPluginGuid().ToString("B").ToUpperInvariant());
            Console.WriteLine("API: " + plugin.GetAPIVersion().Trim());
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ExampleHost.exe about | ExampleHost.exe CONFIG.json [REPORT.json]");
                return 2;
            }
            if (args[0] == "about")
            {
                plugin.ExecuteAbout(0);
                return 0;
            }

            string config = File.ReadAllText(args[0], Encoding.UTF8);
            string text, description;
            // As a user asking again from the host's menu, until the question dialog is cancelled.
            while (true)
            {
                plugin.ExecuteCommand(1000, config);
                if (!plugin.QueryCommand(1000, out text, out description)) break;
                plugin.ExecuteCommand(1001, args.Length > 1 ? args[1] : "");
            }
            return 0;
        }
    }
}
