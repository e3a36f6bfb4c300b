/*
 * Covers the transport bar, false take, the transport and arm locks, the status bar, meter banks
 * and bank mapping on the shared app fixture, plus two phone scripts. Each check takes a unit
 * mark, acts through _app.Run, and waits for the unit's line before waiting for the UI to reflect
 * it. UI reads go through Ui so that they run on the UI thread. Press is the common transport step
 * that most tests build on. Tests that change the arm lock or the bank state put them back before
 * they end.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using SuperWingman.CustomControls;
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Models.Connection;
using SuperWingman.Utilities;
using SuperWingman.Views;
using SuperWingman.Views.TranportControls;
using Xamarin.Forms;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>Transport, false take, locks, the status bar, meters and bank navigation.</summary>
    [Collection("app")]
    public class TransportAndMetersTests
    {
        /// <summary>
        /// The buttons Press inspects; after each press, exactly the pressed one must be lit.
        /// </summary>
        static readonly string[] TransportButtons = { "RecButton", "StopButton", "PlayButton", "FFButton", "RewButton" };
        readonly AppFixture _app;
        public TransportAndMetersTests(AppFixture app) { _app = app; }

        T Ui<T>(Func<T> func) => _app.Host.OnUi(func);
        /// <summary>
        /// Does no thread switch of its own, so callers wrap it in Ui.
        /// </summary>
        T Find<T>(string name) where T : Element => (T)_app.Host.Find(name);
        string Text(string name) => Ui(() => Find<Label>(name).Text);
        /// <summary>The frame behind the timecode, coloured by the transport state.</summary>
        Color TimecodeColour() => Ui(() => ((Frame)Find<Grid>("settingsGrid").Parent).BackgroundColor);
        /// <summary>
        /// Counts matching lines after a mark under the log's lock, for checks where the number of
        /// sends matters and not just their presence.
        /// </summary>
        int UnitLines(string line, int from) { lock (_app.Unit.Log) return _app.Unit.Log.Skip(from).Count(l => l.Contains(line)); }

        void Press(string button, string unitLine, Color colour)
        {
            var mark = _app.UnitMark();
            _app.Run("tap " + button);
            Assert.True(_app.WaitForUnit("unit: transport " + unitLine, mark, 10), unitLine);
            // Only the pressed button may be lit, and the timecode frame must take the colour
            // given for that state.
            Assert.True(_app.WaitFor(() => TransportButtons.All(b => _app.Lit(b) == (b == button)) && TimecodeColour() == colour, 10), button);
        }

        [Fact]
        public void TransportButtonsReachTheUnitAndTheBarAndTimecodeFollowItsState()
        {
            _app.Connect();
            _app.Run("tap EightChannelNav1");
            // Starts from stop so the record press below is a real state change.
            Press("StopButton", "stop", Art.TCStopColor);

            // Keeps the timecode from before recording, so it can be shown to move.
            var timecode = Text("TimeCodeLabel");
            Press("RecButton", "record", Art.TCRecColor);
            // The file time and the timecode run while recording.
            Assert.True(_app.WaitFor(() => Text("RecordTimeLabel") != "00:00:00:0" && Text("TimeCodeLabel") != timecode, 10), Text("RecordTimeLabel"));

            Press("StopButton", "stop", Art.TCStopColor);
            Press("PlayButton", "play", Art.TCPlayColor);
            // While playing the bar shows elapsed and remaining time of the take.
            Assert.True(_app.WaitFor(() => Regex.IsMatch(Text("RecordTimeLabel"), @"^\d\d:\d\d:\d\d/-\d\d:\d\d:\d\d$"), 10), Text("RecordTimeLabel"));
            Press("FFButton", "ff", Art.RewFFBlue);
            Press("RewButton", "rewind", Art.RewFFBlue);
            Press("StopButton", "stop", Art.TCStopColor);
        }

        [Fact]
        public void FalseTakeAfterTheConfirmDialogDropsTheUnitsLastTake()
        {
            _app.Connect();
            _app.Run("tap TakeListNav");
            // Record a take: it gets the name the bar shows for the next file.
            Assert.True(_app.WaitFor(() => Regex.IsMatch(Text("CurrentFilenameLabel"), @"^T\d{3}$"), 10));
            var take = Text("CurrentFilenameLabel");
            Press("RecButton", "record", Art.TCRecColor);
            Press("StopButton", "stop", Art.TCStopColor);
            // The table's contents as the host prints them, with each take name in quotes.
            string Rows() => _app.Host.Run("show TakeTable");
            // After stopping, the bar moves on to a new file name and the recorded take appears as
            // a row.
            Assert.True(_app.WaitFor(() => Text("CurrentFilenameLabel") != take && Rows().Contains($"\"{take}\""), 10), Rows());

            var mark = _app.UnitMark();
            // The output of the tap holds the confirm dialog's text.
            var shown = _app.Run("tap FalseTakeButton");
            Assert.Contains("Delete last take?", shown);
            _app.Run("dialog OK");
            Assert.True(_app.WaitForUnit("unit: false take", mark, 10));
            // The false take removes the row of the take just recorded.
            Assert.True(_app.WaitFor(() => !Rows().Contains($"\"{take}\""), 10), Rows());
            _app.Run("tap EightChannelNav1");
        }

        [Fact]
        public void TransportAndArmLocksBlockTheirButtons()
        {
            _app.Connect();
            _app.Run("tap EightChannelNav1");
            var bar = Find<TransportControlBar>("TransportControlBar");

            // Transport lock (locked while TransportEnabled is true): the buttons are disabled and
            // nothing reaches the unit until it is lifted.
            if (!Ui(() => bar.TransportEnabled))
                _app.Run("tap Tranok");
            var mark = _app.UnitMark();
            // The host reports the tap as landing on a disabled button.
            Assert.Contains("disabled", _app.Host.Run("tap RecButton"));
            _app.Run("tap Tranok");
            _app.Run("tap StopButton");
            Assert.True(_app.WaitForUnit("unit: transport stop", mark, 10));
            // The locked record press never reaches the unit, even after the lock is lifted.
            Assert.Equal(0, UnitLines("unit: transport record", mark));

            // Arm lock (locked while ArmEnabled is false): a locked arm press sends nothing.
            bool unlocked = Ui(() => bar.ArmEnabled);
            // The lock is turned on if needed, so the first arm press below is always locked.
            if (unlocked)
                _app.Run("tap Armok");
            mark = _app.UnitMark();
            _app.Run("tap ArmBtn#1");
            _app.Run("tap Armok");
            _app.Run("tap ArmBtn#1");
            // After unlocking, one press gives one arm line.
            Assert.True(_app.WaitForUnit("unit: arm input 1 =", mark, 10));
            _app.Run("tap ArmBtn#1");
            // A second unlocked press gives exactly two lines; a third would mean the locked press
            // got through.
            Assert.True(_app.WaitFor(() => UnitLines("unit: arm input 1 =", mark) == 2, 10));
            // Ends unlocked, so a fixture that started locked is locked again here.
            if (!unlocked)
                _app.Run("tap Armok");
        }

        [Fact]
        public void PhoneLocksAreThePrefsSwitches()
        {
            var output = Phone.Run("wait 3", "tap BLUETOOTH", "wait 4",
                "tap Prefs_Nav", "tap TranLockSwitch", "tap CH1_8_Nav", "tap RecButton",
                "tap Prefs_Nav", "tap TranLockSwitch", "tap CH1_8_Nav", "tap StopButton",
                "tap ArmBtn#3", "tap Prefs_Nav", "tap ArmLockSwitch", "tap CH1_8_Nav", "tap ArmBtn#3", "wait 1");
            // The first meter-group request shows that the phone connected.
            Assert.Contains("unit: meter group 01", output);
            Assert.Contains("is disabled", output);
            Assert.DoesNotContain("unit: transport record", output);
            Assert.Contains("unit: transport stop", output);
            // The first ArmBtn#3 press is made under the arm lock, so only the press after the
            // Prefs switch is toggled reaches the unit.
            Assert.Single(Regex.Matches(output, "unit: arm input 1 ="));
        }

        [Fact]
        public void StatusBarShowsTheUnitsStatusTimecodeAndBattery()
        {
            _app.Connect();
            _app.Run("tap EightChannelNav1");
            // The header values must match exactly what the unit reports.
            Assert.True(_app.WaitFor(() => Text("SampleRateLabel") == "48000" && Text("SourceLabel") == "INT/24" && Text("FrameRateLabel") == "30ND", 10));
            Assert.Matches(@"^SSD \d\d:\d\d$", Text("SSDLabel"));
            Assert.Equal("SD1 --:--", Text("SD1Label"));
            Assert.Matches(@"^T\d{3}$", Text("CurrentFilenameLabel"));
            Assert.Matches(@"^\d\d:\d\d:\d\d:\d\d$", Text("TimeCodeLabel"));
            Assert.Equal("87%", Text("PercentRemaining"));
            Assert.Equal("05:12", Text("TimeRemaining"));
            Assert.Equal("Battery", Text("PowerSource"));
        }

        [Fact]
        public void EachBankButtonSendsItsMeterGroupAndItsStripsShowThatBank()
        {
            _app.Connect();
            // nav button, meter group, first strip's label, the first signal of the bank (34 bus 1, 44 out L)
            var tabs = new (string nav, string group, string firstStrip, int signal)[]
            {
                ("EightChannelNav2", "02", "Ch 9", 8), ("EightChannelNav3", "03", "Ch 17", 16), ("EightChannelNav4", "04", "Ch 25", 24),
                ("SixteenChannelNav1", "05", "Ch 1", 0), ("SixteenChannelNav2", "06", "Ch 17", 16),
                ("BusesNav", "09", "Bus L", 34), ("OutputsNav", "0A", "L Out", 44), ("EightChannelNav1", "01", "Ch 1", 0),
            };
            foreach (var (nav, group, firstStrip, signal) in tabs)
            {
                var mark = _app.UnitMark();
                _app.Run("tap " + nav);
                Assert.True(_app.WaitForUnit("unit: meter group " + group, mark, 10), nav);
                Assert.True(_app.WaitFor(() => _app.Shows($"\"{firstStrip}\""), 10), nav);
                // The unit's meters for that group arrive (a report of another size is dropped): the bank's first signal moves.
                var meters = signal < 32 ? LinkedStateManager.Instance.ChannelsViewModel.ChannelMeters : LinkedStateManager.Instance.BusesViewModel.ChannelMeters;
                // Clearing the entry on the UI thread means only a meter report that arrives after
                // the tab change can make Peak positive.
                Ui(() => meters[signal] = default);
                Assert.True(_app.WaitFor(() => meters[signal].Peak > 0, 10), nav);
            }

            // Strip 1 of 9-16 is input 9: its mute reaches the unit as input 9, the strip follows the
            // unit's echo, and still shows it after the unit resends the bank on coming back.
            _app.Run("tap EightChannelNav2");
            var muteMark = _app.UnitMark();
            _app.Run("tap MuteBtn#1");
            Assert.True(_app.WaitForUnit("unit: mute input 9 =", muteMark, 10));
            bool muted;
            // The mute toggles, so the expected colour comes from the echo.
            lock (_app.Unit.Log) muted = _app.Unit.Log.Skip(muteMark).Last(l => l.Contains("unit: mute input 9 =")).EndsWith("on");
            var colour = muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor;
            Color MuteColour() => Ui(() => Find<Button>("MuteBtn#1").BackgroundColor);
            Assert.True(_app.WaitFor(() => MuteColour() == colour, 10));
            _app.Run("tap EightChannelNav1");
            muteMark = _app.UnitMark();
            _app.Run("tap EightChannelNav2");
            // Coming back to bank 2 makes the app request meter group 02 again.
            Assert.True(_app.WaitForUnit("unit: meter group 02", muteMark, 10));
            // The strip still shows the echoed mute state and the Ch 9 label after the return.
            Assert.True(_app.WaitFor(() => MuteColour() == colour && _app.Shows("\"Ch 9\""), 10));
            _app.Run("tap MuteBtn#1");
            // Exactly one line since the new mark shows the tap still goes to input 9; the two
            // taps also put input 9's mute back as it was.
            Assert.True(_app.WaitFor(() => UnitLines("unit: mute input 9 =", muteMark) == 1, 10));
            _app.Run("tap EightChannelNav1");
        }

        /// <summary>The bank a tab sets again on a reconnect (UpdateState) maps each strip to a channel
        /// that maps back to the same strip; on 5-20 strip 1 is input 5.</summary>
        [Fact]
        public void EachTabsBankMapsItsStripsToChannelsAndBack()
        {
            _app.Connect();
            var model = MidiBankHelper.Model;
            try
            {
                // For every tab, each strip goes to a channel and back to the same strip.
                foreach (var tab in new[] { Tabs._1_8, Tabs._5_12, Tabs._9_16, Tabs._13_20, Tabs._17_24, Tabs._25_32, Tabs._1_16, Tabs._17_32, Tabs._5_20 })
                    for (var strip = EightSeriesSignals._1; strip <= EightSeriesSignals._8; strip++)
                        Assert.Equal(strip, Ui(() => { MidiBankHelper.UpdateState(tab, ModelID._888); return MidiBankHelper.ToMidiBankChannel_ch(MidiBankHelper.FromMidiBankChannel_ch(strip)); }));
                // After the loop the bank is still 5-20, so strip 1 becomes input 5.
                Assert.Equal(EightSeriesSignals._5, Ui(() => MidiBankHelper.FromMidiBankChannel_ch(EightSeriesSignals._1)));
            }
            finally
            {
                // Restores the 1-8 bank with the model saved before the loop; the loop itself ran
                // with _888.
                Ui(() => { MidiBankHelper.UpdateState(Tabs._1_8, model); return 0; });
                _app.Run("tap EightChannelNav1");
            }
        }

        [Fact]
        public void PhoneBanksChangeBySwipingTheStrips()
        {
            var output = Phone.Run("wait 3", "tap BLUETOOTH", "wait 4",
                "drag Ch1View 500 0", "wait 1", "show", "drag Ch1View 0 500", "tap CH1_16_Nav", "drag Ch1View 500 0",
                "tap BusOutputNav", "swipe Bus1 up", "wait 1");
            // Groups are expected in script order: 01 on connect, 02 after the first swipe, 01
            // after dragging back, 05 for CH1_16_Nav, 06 after its swipe, 09 for BusOutputNav and
            // 0A after swiping up.
            var groups = Regex.Matches(output, "unit: meter group (..)").Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "01", "02", "01", "05", "06", "09", "0A" }, groups);
            // After the first swipe the third arm button reads "9", the first input of the 9-16
            // bank.
            Assert.Contains("Button #ArmBtn#3 \"9\"", output);
        }
    }
}
