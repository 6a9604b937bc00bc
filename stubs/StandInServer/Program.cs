// Starts the stand-in server: the settings in StandInServer.exe.config, each overridden by a
// name=value argument; it runs until its standard input closes or a line is entered.
using System;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings.AllKeys.ToDictionary(key => key, key => ConfigurationManager.AppSettings[key]);
            foreach (var pair in args.Select(arg => arg.Split(new[] { '=' }, 2)))
                settings[pair[0]] = pair[1];
            using (var server = new StandIn(settings).Start())
            {
                Console.WriteLine("Stand-in server listening on {0}", server.BaseUrl);
                if (Console.In.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
