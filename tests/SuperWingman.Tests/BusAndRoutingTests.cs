using System;
using System.Linq;
using AndroidHost;
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Utilities;
using SuperWingman.ViewModels.Routing;
using SuperWingman.Views.Buses;
using SuperWingman.Views.Routing;
using Xamarin.Forms;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>Bus and output strips, bus/output settings and the routing matrix, on the tablet and the phone.</summary>
    [Collection("app")]
    public class BusAndRoutingTests
    {
        readonly AppFixture _app;
        public BusAndRoutingTests(AppFixture app) { _app = app; }

        T Get<T>(string name) where T : Element => (T)_app.Host.Find(name);

        bool UiHolds(Func<bool> condition) => _app.WaitFor(condition, 10);

        /// <summary>How many elements with this name the user sees now (call on the UI thread).</summary>
        int Seen(string name) => _app.Host.Seen(_app.Host.CurrentPage).Count(e => e.StyleId == name);

        /// <summary>Runs the command and returns the line the unit printed for it, which must start with the given text.</summary>
        string UnitAnswers(string command, string line)
        {
            int mark = _app.UnitMark();
            _app.Run(command);
            Assert.True(_app.WaitForUnit(line, mark, 10), $"the unit got no \"{line}\" after \"{command}\"");
            lock (_app.Unit.Log)
                return _app.Unit.Log.Skip(mark).First(l => l.Contains(line));
        }

        /// <summary>A routing tile of the bus/output settings, found by its label.</summary>
        BusRoutingElement Tile(string label) => (BusRoutingElement)Get<Label>(label).Parent.Parent;

        /// <summary>A tile's colour for each channel route the unit reports: unrouted, pre, post, post-send.</summary>
        static readonly Color[] RouteColors = { Color.Gray, Color.LightGreen, Color.Orange, Color.LightBlue };

        static bool On(string unitLine) => unitLine.EndsWith("= on");

        [Fact]
        public void BusAndOutputStripsSendFaderMuteArmAndNameAndShowTheEcho()
        {
            _app.Connect();
            var buses = LinkedStateManager.Instance.BusesViewModel;
            UnitAnswers("tap BusesNav", "unit: meter group 09");

            // Mute and arm (Bus 1, and Bus L) go out as notes; the strips follow the unit's echo.
            bool muted = On(UnitAnswers("tap MuteBtn#3", "unit: mute bus 1 = "));
            Assert.True(UiHolds(() => Get<Button>("MuteBtn#3").BackgroundColor == (muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor)));
            UnitAnswers("tap MuteBtn#3", "unit: mute bus 1 = ");
            bool locked = !_app.Host.OnUi(() => Get<BusStripView>("BusL").ArmEnabled);
            if (locked)
                _app.Run("tap Armok");
            foreach (var (button, bus) in new[] { ("ArmBtn#1", "bus L"), ("ArmBtn#3", "bus 1") })
            {
                bool armed = On(UnitAnswers("tap " + button, $"unit: arm {bus} = "));
                Assert.True(UiHolds(() => Get<Button>(button).BackgroundColor == (armed ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor)));
                UnitAnswers("tap " + button, $"unit: arm {bus} = ");
            }
            if (locked)
                _app.Run("tap Armok");

            // Dragging Bus 1's fader up sends its new level.
            var fader = UnitAnswers("drag Bus1 100 80", "unit: fader bus 1 = ");
            Assert.True(int.Parse(fader.Split('=')[1]) > 12000, fader);

            // A name typed on the strip goes out as BNM (ONM on the Outputs tab); the strip shows the unit's echo.
            // The strips show a fader's level for two seconds, over their name buttons.
            Assert.True(UiHolds(() => Seen("ChannelButton") == 12));
            _app.Run("tap ChannelButton#3");
            UnitAnswers("set ChEditor Dialog", "unit: setting BNM bus 1 = Dialog");
            Assert.True(UiHolds(() => Get<Button>("ChannelButton#3").Text == "Dialog"));
            _app.Run("tap ChannelButton#3");
            UnitAnswers("set ChEditor Bus 1", "unit: setting BNM bus 1 = Bus 1");

            UnitAnswers("tap OutputsNav", "unit: meter group 0A");
            Assert.True(UiHolds(() => Seen("ChannelButton") == 12));
            _app.Run("tap ChannelButton#4");
            UnitAnswers("set ChEditor Boom", "unit: setting ONM X2 = Boom");
            Assert.True(UiHolds(() => Get<Button>("ChannelButton#4").Text == "Boom"));
            _app.Run("tap ChannelButton#4");
            UnitAnswers("set ChEditor X2", "unit: setting ONM X2 = X2");
            muted = On(UnitAnswers("tap MuteBtn#1", "unit: mute out L = "));
            Assert.True(UiHolds(() => buses.GetBusMute(EightSeriesSignals.OutL) == muted
                && Get<Button>("MuteBtn#1").BackgroundColor == (muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor)));
            UnitAnswers("tap MuteBtn#1", "unit: mute out L = ");
        }

        [Fact]
        public void BusAndOutputSettingsSendEachSettingAndRouteAndShowTheEcho()
        {
            _app.Connect();
            var buses = LinkedStateManager.Instance.BusesViewModel;
            UnitAnswers("tap BusesNav", "unit: meter group 09");

            // Bus L's settings open from its strip with auto-AFL: the L/R solo note, shown once the unit echoes it.
            Assert.True(UiHolds(() => Seen("BusSettingsButton") == 12));
            bool solo = On(UnitAnswers("tap BusSettingsButton#1", "unit: solo bus L = "));
            Assert.True(UiHolds(() => Get<Switch>("SoloToggle").IsToggled == solo && Get<Button>("ArmToggle").Text == "Bus L"));
            UnitAnswers("tap SoloToggle", "unit: solo bus L = " + (solo ? "off" : "on"));
            Assert.True(UiHolds(() => Get<Switch>("SoloToggle").IsToggled == !solo));

            // Bus 1: limiter, link, mute and name go out as settings and notes; the model takes the unit's echo.
            _app.Run("tap Ch1");
            Assert.True(UiHolds(() => Get<Button>("ArmToggle").Text == "Bus 1" && Get<Entry>("TrackNameEntry").Text == buses.GetBusName(EightSeriesSignals.Bus1)));
            foreach (var (toggle, line, state) in new (string, string, Func<bool>)[]
            {
                ("LimiterToggle", "unit: setting BLM bus 1 = ", () => buses.GetBusLimiterEnabled(EightSeriesSignals.Bus1)),
                ("LinkToggle", "unit: setting BML bus 1 = ", () => buses.GetLinked(EightSeriesSignals.Bus1)),
                ("MuteToggle", "unit: mute bus 1 = ", () => buses.GetBusMute(EightSeriesSignals.Bus1)),
            })
            {
                bool on = On(UnitAnswers("tap " + toggle, line));
                Assert.True(UiHolds(() => state() == on && Get<Switch>(toggle).IsToggled == on), toggle);
                UnitAnswers("tap " + toggle, line);
                Assert.True(UiHolds(() => state() == !on && Get<Switch>(toggle).IsToggled == !on), toggle);
            }
            UnitAnswers("set TrackNameEntry Mix", "unit: setting BNM bus 1 = Mix");
            Assert.True(UiHolds(() => buses.GetBusName(EightSeriesSignals.Bus1) == "Mix"));
            UnitAnswers("set TrackNameEntry Bus 1", "unit: setting BNM bus 1 = Bus 1");

            // Its routing rows: input 3 cycles pre/post/send/off, bus L and com 1 go on and off; each tile shows the unit's answer.
            var route = UnitAnswers("tap 3", "unit: route input 3 to bus 1 = ");
            Assert.True(UiHolds(() => Tile("3").RoutingColor == RouteColors[int.Parse(route.Split('=')[1])]));
            bool routed = On(UnitAnswers("tap L", "unit: route bus L to bus 1 = "));
            Assert.True(UiHolds(() => Tile("L").RoutingColor == (routed ? Color.Blue : Color.Gray)));
            routed = On(UnitAnswers("tap \"Rtn 1\"", "unit: route com 1 to bus 1 = "));
            Assert.True(UiHolds(() => Tile("Rtn 1").RoutingColor == (routed ? Color.Blue : Color.Gray)));
            UnitAnswers("tap Ch1", "unit: meter group 09");

            // An output: delay, record/stop/play mutes and the routing of input 5 to X1.
            UnitAnswers("tap OutputsNav", "unit: meter group 0A");
            Assert.True(UiHolds(() => Seen("BusSettingsButton") == 12));
            UnitAnswers("tap BusSettingsButton#3", "unit: meter group 0A");
            Assert.True(UiHolds(() => Get<Button>("ArmToggle").Text == "X1"));
            int delay = (int)buses.GetOutputDelay(EightSeriesSignals.X1) + 20;
            UnitAnswers($"set DelaySlider {delay}", $"unit: setting ODL X1 = {delay}");
            Assert.True(UiHolds(() => Get<Label>("DelayLabel").Text == $"{delay} ms"));
            foreach (var (toggle, key, state) in new (string, string, Func<bool>)[]
            {
                ("RecMuteToggle", "ORM", () => buses.GetOutputRecordMute(EightSeriesSignals.X1)),
                ("StopMuteToggle", "OSM", () => buses.GetOutputStopMute(EightSeriesSignals.X1)),
                ("PlayMuteToggle", "OPM", () => buses.GetOutputPlayMute(EightSeriesSignals.X1)),
            })
            {
                bool on = On(UnitAnswers("tap " + toggle, $"unit: setting {key} X1 = "));
                Assert.True(UiHolds(() => state() == on && Get<Switch>(toggle).IsToggled == on), toggle);
                UnitAnswers("tap " + toggle, $"unit: setting {key} X1 = ");
            }
            route = UnitAnswers("tap 5", "unit: route input 5 to X1 = ");
            Assert.True(UiHolds(() => Tile("5").RoutingColor == RouteColors[int.Parse(route.Split('=')[1])]));
            // Moving to X2 in the header solos nothing, even with auto-AFL.
            int mark = _app.UnitMark();
            _app.Run("tap Ch4");
            Assert.True(UiHolds(() => Get<Button>("ArmToggle").Text == "X2"));
            Assert.False(_app.WaitForUnit("unit: solo", mark, 2));
            UnitAnswers("tap Ch4", "unit: meter group 0A");
            Assert.True(UiHolds(() => Seen("ArmToggle") == 0));
        }

        /// <summary>Opens (+) or closes (-) a group of the routing matrix: 1-5 the destination groups, 6-8 the sources.</summary>
        void Group(int index, bool open)
        {
            if ((Get<Button>($"ToggleButton#{index}").Text == "+") == open)
                _app.Run($"tap ToggleButton#{index}");
            Assert.True(UiHolds(() => Get<Button>($"ToggleButton#{index}").Text == (open ? "-" : "+")));
        }

        /// <summary>The name the user taps a routing square by: its place among the squares in sight.</summary>
        string Square(RoutingGroups from, int row, RoutingGroups to, int column) => _app.Host.OnUi(() =>
        {
            var squares = _app.Host.Seen(_app.Host.CurrentPage).Where(e => e.StyleId == "ToggleSquareFrame").ToList();
            int at = squares.FindIndex(e => ((ToggleSquare)e.Parent).ViewModel is RoutingSquareViewModel s
                && s.FromGroup == from && s.GroupFromY == row && s.ToGroup == to && s.GroupToX == column);
            Assert.True(at >= 0, $"no square {from} {row} -> {to} {column} in sight");
            return $"ToggleSquareFrame#{at + 1}";
        });

        RoutingValues ValueOf(string square) => ((ToggleSquare)Get<Frame>(square).Parent).ViewModel.RoutingValue;

        [Fact]
        public void RoutingMatrixCyclesARouteAndShowsTheUnitsAnswerAndOpensSettingsFromAHeader()
        {
            _app.Connect();
            var shown = DateTime.UtcNow;
            UnitAnswers("tap RoutingNav", "unit: meter group 00");
            Assert.True(UiHolds(() => Seen("RoutingUI") == 1));
            Assert.True(DateTime.UtcNow - shown < TimeSpan.FromSeconds(10), "the Routing tab took " + (DateTime.UtcNow - shown));

            // Channels to buses: input 2 to bus 1 steps to the route the unit answers.
            Group(6, true);
            Group(1, true);
            var square = Square(RoutingGroups.Channel, 1, RoutingGroups.Bus, 2);
            Assert.True(_app.Host.OnUi(() => Host.Absolute(Get<Label>("B1").Parent.Parent).X == Host.Absolute(Get<Frame>(square)).X), "bus 1's header is not over its column");
            var route = UnitAnswers("tap " + square, "unit: route input 2 to bus 1 = ");
            Assert.True(UiHolds(() => ValueOf(square) == (RoutingValues)int.Parse(route.Split('=')[1])));

            // A digital output goes out with its channel 0-based and comes back 1-based: the same square shows it.
            Group(5, true);
            square = Square(RoutingGroups.Channel, 2, RoutingGroups.USBOut, 1);
            Assert.True(_app.Host.OnUi(() => Host.Absolute(_app.Host.Seen(_app.Host.CurrentPage).OfType<TopRoutingElement>()
                .Single(h => h.ViewModel.DestinationGroup == RoutingGroups.USBOut && h.ViewModel.Index == 1)).X == Host.Absolute(Get<Frame>(square)).X), "USB 2's header is not over its column");
            route = UnitAnswers("tap " + square, "unit: route input 3 to USB out 2 = ");
            var expected = new[] { RoutingValues.Unrouted, RoutingValues.Prefader, RoutingValues.Postfader, RoutingValues.Unrouted }[int.Parse(route.Split('=')[1])];
            Assert.True(UiHolds(() => ValueOf(square) == expected));
            Assert.True(_app.Host.OnUi(() => ValueOf(Square(RoutingGroups.Channel, 1, RoutingGroups.USBOut, 1)) == RoutingValues.Unrouted
                && ValueOf(Square(RoutingGroups.Channel, 3, RoutingGroups.USBOut, 1)) == RoutingValues.Unrouted));

            // One open group per axis unless "Multiple Tabs" is on; a closed group keeps only its summary squares.
            Assert.Equal("+", Get<Button>("ToggleButton#1").Text);
            _app.Run("tap Multiple");
            Group(1, true);
            Assert.True(UiHolds(() => Get<Button>("ToggleButton#5").Text == "-"));
            _app.Run("tap Multiple");
            Group(5, false);
            Group(1, false);
            Assert.True(UiHolds(() => _app.Host.Seen(_app.Host.CurrentPage).Count(e => e.StyleId == "ToggleSquareFrame" && ((ToggleSquare)e.Parent).ViewModel != null) == 0));

            // A column header opens that bus's settings; closing them comes back here.
            Group(1, true);
            UnitAnswers("tap B3", "unit: meter group 09");
            Assert.True(UiHolds(() => Get<Button>("ArmToggle").Text == "Bus 3"));
            UnitAnswers("tap Ch3", "unit: meter group 00");
            Assert.True(UiHolds(() => Seen("RoutingUI") == 1 && Seen("ArmToggle") == 0));
        }

        /// <summary>The phone: a non-armable strip's button mutes (with arm lock off), a tap on a strip's
        /// meter opens its settings, their routing matrix opens and closes, and a swipe brings the outputs.</summary>
        [Fact]
        public void PhoneStripsMuteOpenSettingsWithTheirRoutingMatrixAndSwipeToOutputs()
        {
            var output = Phone.Run("wait 4", "tap BLEButton", "wait 4",
                "tap Prefs_Nav", "tap ArmLockSwitch", "tap BusOutputNav", "wait 1",
                "tap ArmBtn#5", "wait 1", "show Bus3",
                "drag Bus3 10 10", "wait 1", "show ArmToggle",
                "tap MatrixRow", "tap 3", "wait 1", "tap Close", "show ArmToggle",
                "tap BusOutputNav", "wait 1", "swipe Bus3 up", "wait 1", "tap ArmBtn#3", "wait 1", "show Bus1");
            int at = 0;
            foreach (var expected in new[]
            {
                "unit: mute bus 3 = on", "Label #MuteLabel \"Bus 3\"",
                "unit: solo bus 3 = on", "Button #ArmToggle \"Bus 3\"",
                "tap: Button #MatrixRow", "unit: route input 3 to bus 3 = 1", "tap: Button \"Close\"", "Button #ArmToggle \"Bus 3\"",
                "unit: meter group 0A", "unit: mute out L = on", "Label #MuteLabel \"L Out\"",
            })
            {
                int found = output.IndexOf(expected, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"no \"{expected}\" after position {at} in:\n{output}");
                at = found + expected.Length;
            }
            Assert.DoesNotContain("error:", output);
        }
    }
}
