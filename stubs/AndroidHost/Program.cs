// The start: `dotnet run --project stubs/AndroidHost [-- --phone]`, then type commands (see Host).
using System;
using System.Linq;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new HostOptions { Phone = args.Contains("--phone"), Echo = true };
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--sdk")
                    options.SdkInt = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    options.DataDirectory = args[i + 1];
            }
            if (args.Contains("--deny-permissions"))
                options.GrantPermissions = false;
            // One unit stand-in, switched on (in BLE range) from the start and plugged by "usb on".
            // "--password PWD" sets a password on the unit, which it then asks for when the app connects.
            if (!args.Contains("--no-unit"))
            {
                int password = Array.IndexOf(args, "--password");
                options.Units.Add(new EightSeries.Unit.EightSeriesUnit { Password = password >= 0 && password + 1 < args.Length ? args[password + 1] : null });
            }

            Host host;
            try
            {
                host = Host.Start(options);
            }
            catch (Exception e) when (e is InvalidOperationException || e is TimeoutException)
            {
                Console.Error.WriteLine(e.Message);
                Environment.Exit(1);
                return 1;
            }
            Console.WriteLine("ready: tap NAME | set NAME VALUE | drag NAME [X1] Y1 [X2] Y2 | swipe NAME DIR | pull LIST | show [NAME] | dialog BUTTON | pause | resume | usb on|off | wait [S] | quit");
            string line;
            while (host.IsRunning && (line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                    break;
                host.Print("> " + line);
                host.Run(line);
            }
            int code = host.IsRunning ? 0 : 1;
            host.Stop();
            // The process ends as Android ends an app's: the app's own threads go with it.
            Environment.Exit(code);
            return code;
        }
    }
}
