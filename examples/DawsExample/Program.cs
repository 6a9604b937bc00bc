// Logs one event to DAWS and prints whether it was logged.
// Usage: DawsExample.exe DAWS_URL [SECRET]; DAWS_URL is saved as the DawsServerUrl setting.
using System;
using Microsoft.Win32;
using DawsClient;

public static class Program
{
    public static void Main(string[] args)
    {
        log4net.Config.BasicConfigurator.Configure();
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\Torritix Customer Connect", "DawsServerUrl", args[0]);

        bool logged = DawsLogger.LogEvent(new Event
        {
            ApiKey = "DAWS-PLACEHOLDER-KEY",
            SecretKey = args.Length > 1 ? args[1] : "DAWS-PLACEHOLDER-SECRET",
            EventType = EventType.OtherInformational,
            EventDateTime = DateTime.Now,
            ItemName = "DawsExample"
        });
        Console.WriteLine(logged);
    }
}
