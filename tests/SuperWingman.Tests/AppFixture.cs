using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AndroidHost;
using EightSeries.Unit;
using SuperWingman.CustomControls;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperWingman.Tests
{
    /// <summary>
    /// The app started once for the tests as a device starts it (SplashActivity, MainActivity, App) on a
    /// tablet, with one unit stand-in switched on; tests drive it with the host's own commands.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public Host Host { get; }
        public EightSeriesUnit Unit { get; } = new EightSeriesUnit();

        public AppFixture()
        {
            var options = new HostOptions { DataDirectory = Path.Combine(Path.GetTempPath(), "swtests-" + Guid.NewGuid().ToString("N")) };
            options.Units.Add(Unit);
            Host = Host.Start(options);
        }

        public string Run(string command)
        {
            var output = Host.Run(command);
            Assert.DoesNotContain("error:", output);
            return output;
        }

        /// <summary>How many lines the unit has printed; pass it to WaitForUnit to look only at later lines.</summary>
        public int UnitMark() { lock (Unit.Log) return Unit.Log.Count; }

        public bool WaitForUnit(string line, int from, int seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                lock (Unit.Log)
                    if (Unit.Log.Skip(from).Any(l => l.Contains(line)))
                        return true;
                Thread.Sleep(20);
            } while (DateTime.UtcNow < until);
            return false;
        }

        public bool WaitFor(Func<bool> condition, int seconds = 5) => Host.WaitFor(condition, TimeSpan.FromSeconds(seconds));

        public bool Shows(string name) => Host.Run("show").Contains(name);

        /// <summary>Where the app's printed output ends now; pass it to Printed to look only at what comes later.</summary>
        public int OutputMark() => Host.Output.Length;

        public bool Printed(string text, int from, int seconds = 10) => WaitFor(() => Host.Output.IndexOf(text, from) >= 0, seconds);

        /// <summary>Connects to the unit over Bluetooth as the user does, unless it already is connected.</summary>
        public void Connect()
        {
            if (Unit.IsConnected && !Shows("MidiDeviceList") && !Shows("PasswordEntry"))
                return;
            Host.Run("dialog OK");
            if (Shows("PasswordEntry"))
                Run("tap Cancel");
            if (!Shows("MidiDeviceList"))
                ShowDeviceList();
            // A list left empty by a stopped scan is refreshed as the user does, by pulling it.
            if (!WaitFor(() => Host.Run("show MidiDeviceList").Contains(Unit.Serial), 5))
                Run("pull MidiDeviceList");
            Assert.True(WaitFor(() => Host.Run("show MidiDeviceList").Contains(Unit.Serial), 10));
            // A list locked by a connection attempt in flight is released when that attempt ends.
            Assert.True(WaitFor(() => ((Xamarin.Forms.ListView)Host.Find("MidiDeviceList")).IsEnabled || Unit.IsConnected, 20));
            if (Unit.IsConnected && !Shows("MidiDeviceList"))
                return;
            Run("tap BLEButton");
            Assert.True(WaitFor(() => Unit.IsConnected && !Shows("MidiDeviceList"), 15));
        }

        /// <summary>Opens the device list as the user does: Bluetooth in Prefs, then the 1-8 tab's connect button.</summary>
        public void ShowDeviceList()
        {
            Run("tap PrefsNav");
            Run("tap BLEButton");
            Run("tap EightChannelNav1");
            if (!Shows("MidiDeviceList"))
                Run("tap ConnectButton");
        }

        /// <summary>Breaks the connection as the user does (ConnectButton, then OK), which leaves the device list showing.</summary>
        public void Disconnect()
        {
            Connect();
            var mark = UnitMark();
            Run("tap EightChannelNav1");
            Assert.Contains("Break Connection", Run("tap ConnectButton"));
            Run("dialog OK");
            Assert.True(WaitForUnit("unit: bluetooth disconnected", mark));
            Assert.True(WaitFor(() => Host.Run("show MidiDeviceList").Contains(Unit.Serial), 10));
        }

        /// <summary>Whether a transport button is lit.</summary>
        public bool Lit(string button) => Host.OnUi(() => ((ImgButton)Host.Find(button)).FindByName<Image>("OnImg").Opacity == 1);

        public void Dispose() => Host.Dispose();
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>The same start on a phone, in a process of its own (the app keeps static state): the
    /// script's commands are typed into the host one by one and everything printed comes back.</summary>
    public static class Phone
    {
        public static string Run(params string[] commands) =>
            RunWith($"--phone --data \"{Path.Combine(Path.GetTempPath(), "swphone-" + Guid.NewGuid().ToString("N"))}\"", commands);

        /// <summary>The same, started with these options instead (a tablet, unless they say --phone).</summary>
        public static string RunWith(string options, params string[] commands)
        {
            var dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(dir, "AndroidHost.dll")}\" {options}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(start);
            var output = new StringBuilder();
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            foreach (var command in commands.Append("quit"))
                process.StandardInput.WriteLine(command);
            if (!process.WaitForExit(120000))
                process.Kill(true);
            process.WaitForExit();
            lock (output) return output.ToString();
        }
    }
}
