// Stand-in for Windows' sc.exe, for machines without the service manager. It knows the two
// commands the installer host runs, on the service keys that stubs/ServiceController.cs reads:
// "config NAME start= demand" and "delete NAME". A missing service gives 1060, as sc.exe does.
using System;
using Microsoft.Win32;

internal static class Program
{
    private const string Services = @"SYSTEM\CurrentControlSet\Services\";

    private static int Main(string[] args)
    {
        bool config = args.Length == 4 && args[0] == "config" && args[2] == "start=" && args[3] == "demand";
        bool delete = args.Length == 2 && args[0] == "delete";
        if (!config && !delete)
        {
            Console.Error.WriteLine("Usage: sc config NAME start= demand | sc delete NAME");
            return 87;
        }
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Services + args[1], true))
        {
            if (key == null)
            {
                Console.Error.WriteLine("The specified service does not exist as an installed service.");
                return 1060;
            }
            if (config)
            {
                // SERVICE_DEMAND_START.
                key.SetValue("Start", 3, RegistryValueKind.DWord);
                key.Flush();
                return 0;
            }
        }
        Registry.LocalMachine.DeleteSubKeyTree(Services + args[1]);
        return 0;
    }
}
