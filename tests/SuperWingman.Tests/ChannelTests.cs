/*
 * Drives the running app through its host's scripted taps, drags and `set` commands, and checks
 * each user action from two sides: the line the unit logs after a mark, and the app's model and
 * controls once the unit's echo comes back. All tests share one app through the "app" collection
 * fixture. Each test therefore first navigates with Strips or OpenSettings. Several tests restore
 * what they change (arm lock, a recordable bit, the link type) in finally blocks. The last test
 * instead runs a phone script and searches its printed output.
 */
using System;
using System.Linq;
using AndroidHost;
using SkiaSharp.Views.Forms;
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Utilities;
using SuperWingman.Views.Meters;
using Xamarin.Forms;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>Channel strips, channel settings and channel names, on the tablet's 1-8 strips.</summary>
    [Collection("app")]
    public class ChannelTests
    {
        /// <summary>
        /// Shared by every test in the "app" collection, so any state one test leaves behind is
        /// what the next one starts from.
        /// </summary>
        readonly AppFixture _app;
        public ChannelTests(AppFixture app) { _app = app; }

        /// <summary>
        /// Read anew on each use through the LinkedStateManager singleton, so waits that poll it
        /// see the latest echoed values.
        /// </summary>
        static IChannelSettingsModel Model => LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel;

        /// <summary>
        /// Both the lookup and the cast run on the UI thread; the cast throws if the named element
        /// is of another type.
        /// </summary>
        T Find<T>(string name) where T : Element => _app.Host.OnUi(() => (T)_app.Host.Find(name));

        /// <summary>Connected, on the 1-8 strips (a settings page left open closes).</summary>
        void Strips()
        {
            // Waiting for the eighth strip's settings button makes sure the strip page is on
            // screen before the caller taps anything on it.
            _app.Connect();
            _app.Run("tap EightChannelNav1");
            Assert.True(_app.WaitFor(() => _app.Shows("ChannelSettingsButton#8"), 10));
        }

        /// <summary>The last line the unit printed since mark that starts with text (waits for one).</summary>
        string UnitSaid(string text, int mark)
        {
            // Fails with the missing text if no matching line arrives within 10 s. The log is read
            // under its lock, as every read of it here is. Skip(mark) drops lines from before the
            // action, and Last takes the newest match, so a later echo wins over an earlier one.
            Assert.True(_app.WaitForUnit("unit: " + text, mark, 10), "the unit never said " + text);
            lock (_app.Unit.Log)
                return _app.Unit.Log.Skip(mark).Last(l => l.StartsWith("unit: " + text));
        }

        /// <summary>
        /// A normal echo such as "mute input 4 = on" or a forced source line counts as on; anything
        /// else, such as "= off", counts as off.
        /// </summary>
        static bool On(string line) => line.EndsWith("= on") || line.EndsWith("(forced)");
        /// <summary>
        /// For "fader input 1 = 8263" the substring after the last '=' is " 8263"; int.Parse
        /// accepts the leading space and returns 8263, and it throws on a line with no number
        /// there.
        /// </summary>
        static int Value(string line) => int.Parse(line.Substring(line.LastIndexOf('=') + 1));

        /// <summary>Opens the settings of a 1-8 strip as the user does (its "Ch n" button).</summary>
        void OpenSettings(int strip)
        {
            // Settings are only reachable from the strips, so this first reconnects and shows the
            // 1-8 page.
            Strips();
            _app.Run("tap ChannelSettingsButton#" + strip);
            // The track name entry only appears on the settings page, so seeing it means the page
            // has opened.
            Assert.True(_app.WaitFor(() => _app.Shows("TrackNameEntry"), 10));
        }

        /// <summary>Closes the settings with the current channel's navigation button.</summary>
        void CloseSettings(int channel)
        {
            // Tapping the button of the channel already shown closes the page; the entry
            // disappearing confirms it.
            _app.Run("tap Ch" + channel);
            Assert.True(_app.WaitFor(() => !_app.Shows("TrackNameEntry"), 10));
        }

        [Fact]
        public void StripFaderAndTrimDragsReachTheUnitAndTheStripFollowsItsEcho()
        {
            // The user drags a fader (right of the bar's middle) or trim (left) handle up from where it is
            // drawn: at (1 - value/16383) of the travel, a handle 2/18 of the canvas high.
            void DragHandle(int strip, bool fader, double value, double up)
            {
                // Takes the first visible SKCanvasView inside the strip's meter, looked up on the
                // UI thread.
                var canvas = _app.Host.OnUi(() => Host.Visible(_app.Host.Find("_meter#" + strip)).OfType<SKCanvasView>().First());
                // The handle is 2/18 of the canvas high. The fader bar is 25 px right of the
                // middle and the trim bar 20 px left of it.
                double height = canvas.Height, handle = 2 * height / 18, x = canvas.Width / 2 + (fader ? 25 : -20);
                // Worked: with a height of 180 the handle is 20, so value 16383 gives y = 10
                // (top), value 0 gives y = 170, and value 8191 gives about 90.
                double y = (1 - value / 16383) * (height - handle) + handle / 2;
                // A vertical drag that starts on the handle's centre and moves it up by `up`
                // pixels.
                _app.Run($"drag _meter#{strip} {x} {y} {x} {y - up}");
            }

            Strips();
            var mark = _app.UnitMark();
            // The drag starts from the model's current fader value, so it grabs the handle
            // wherever the last test left it.
            DragHandle(1, true, Model.GetFader(EightSeriesSignals._1), 40);
            // Polls until the model holds exactly the value the unit echoed, so the strip follows
            // the unit and not the local drag.
            Assert.True(_app.WaitFor(() => Model.GetFader(EightSeriesSignals._1) == Value(UnitSaid("fader input 1 = ", mark)), 10));
            // Maps the 0-16383 range onto -40.5 to +16.0 dB. For example, 0 gives -40.5, 16383
            // gives 16.0, and 8263 gives about -12.0.
            double dB = Model.GetFader(EightSeriesSignals._1) / 16383.0 * 56.5 - 40.5;
            // The meter's drawn fader level must agree with the echoed value to within 0.3 dB.
            Assert.True(Math.Abs(dB - Find<CustomControls.Meter>("_meter#1").faderValue) < 0.3);

            mark = _app.UnitMark();
            DragHandle(2, false, Model.GetTrim(EightSeriesSignals._2), 60);
            // The trim handle is checked only against the model and the echo, not against a dB
            // value.
            Assert.True(_app.WaitFor(() => Model.GetTrim(EightSeriesSignals._2) == Value(UnitSaid("trim input 2 = ", mark)), 10));
        }

        [Fact]
        public void StripMuteTogglesOnTheUnitAndTheStripShowsItsEcho()
        {
            Strips();
            var mark = _app.UnitMark();
            _app.Run("tap MuteBtn#4");
            // The starting mute state is unknown and the tap toggles it, so the expected state
            // comes from the unit's echo.
            bool muted = On(UnitSaid("mute input 4 = ", mark));
            // The button colour must match the echoed state, with the muted colour when on and the
            // normal strip colour when off.
            Assert.True(_app.WaitFor(() => Find<Button>("MuteBtn#4").BackgroundColor == (muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor), 10));
            Assert.Equal(muted, Model.GetMute(EightSeriesSignals._4));
        }

        [Fact]
        public void StripArmNeedsArmokAndARecordableTrackAndShowsTheUnitsEcho()
        {
            Strips();
            var strip5 = Find<ChannelStripView>("Ch5View");
            // ArmEnabled true means arm presses are allowed; if they are not, the test unlocks
            // here and locks again in finally.
            bool unlocked = strip5.ArmEnabled;
            if (!unlocked)
                _app.Run("tap Armok");
            try
            {
                var mark = _app.UnitMark();
                _app.Run("tap ArmBtn#5");
                // As with mute, the tap toggles, so the expected arm state comes from the echo.
                bool armed = On(UnitSaid("arm input 5 = ", mark));
                Assert.True(_app.WaitFor(() => Find<Button>("ArmBtn#5").BackgroundColor == (armed ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor), 10));

                // A track the unit cannot record on: the app's alert, and nothing sent.
                _app.Unit.Recordable &= ~(1L << 5);
                // Clearing bit 5 of the unit's recordable mask must make strip 6 non-recordable;
                // waiting for the view ensures the app has taken the change in.
                Assert.True(_app.WaitFor(() => !Find<ChannelStripView>("Ch6View").Recordable, 10));
                mark = _app.UnitMark();
                // An output mark, so Printed only searches what the app prints after this point.
                var printed = _app.OutputMark();
                _app.Run("tap ArmBtn#6");
                // Arming a non-recordable track shows an alert, and the mark check further down
                // proves nothing reached the unit.
                Assert.True(_app.Printed("Track(s) cannot be armed", printed));
                // Dismisses the alert so the following taps reach the strip page.
                _app.Run("dialog OK");

                // With the arm lock on, a strip's Arm sends nothing either.
                _app.Run("tap Armok");
                // An arm press made while the arm lock is on.
                _app.Run("tap ArmBtn#5");
                _app.Run("tap Armok");
                // A mute tap whose echo is awaited next. Waiting for it gives the earlier taps
                // time to reach the unit before the log is searched.
                _app.Run("tap MuteBtn#3");
                UnitSaid("mute input 3", mark);
                // The mark dates from before the ArmBtn#6 tap, so this single check covers both
                // the refused track and the locked press.
                lock (_app.Unit.Log)
                    Assert.DoesNotContain(_app.Unit.Log.Skip(mark), l => l.StartsWith("unit: arm"));
            }
            finally
            {
                // Restores bit 5 and the original lock state even when an assertion above fails,
                // so later tests see a recordable track 6.
                _app.Unit.Recordable |= 1L << 5;
                if (!unlocked)
                    _app.Run("tap Armok");
            }
        }

        [Fact]
        public void ALinkedPairFollowsItsFirstChannel()
        {
            // Opens strip 1's settings and taps LinkToggle until its text reads the requested
            // type, then closes the page.
            void LinkTo(string type)
            {
                OpenSettings(1);
                // Each tap steps the link type once the unit has echoed the last one.
                for (string shown; (shown = Find<Button>("LinkToggle").Text) != type;)
                {
                    _app.Run("tap LinkToggle");
                    // Waits for the text to change before the next tap, so every step follows the
                    // unit's echo of the previous one.
                    Assert.True(_app.WaitFor(() => Find<Button>("LinkToggle").Text != shown, 10));
                }
                CloseSettings(1);
            }

            LinkTo("Stereo");
            try
            {
                // With a stereo link, channel 2 must be reported as the even member of a linked
                // pair.
                Assert.True(LinkedStateManager.Instance.IsLinkedAndEven_unknown(EightSeriesSignals._2));
                var mark = _app.UnitMark();
                _app.Run("tap MuteBtn#2");
                _app.Run("tap MuteBtn#1");
                // Both strips are tapped, but the state is read from the echo for input 2 and must
                // equal the one echoed for input 1.
                bool muted = On(UnitSaid("mute input 2 = ", mark));
                Assert.Equal(muted, On(UnitSaid("mute input 1 = ", mark)));
                lock (_app.Unit.Log)
                    Assert.Single(_app.Unit.Log.Skip(mark), l => l.StartsWith("unit: mute input 2"));
                var color = muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor;
                // Both buttons must show the same echoed state.
                Assert.True(_app.WaitFor(() => Find<Button>("MuteBtn#1").BackgroundColor == color && Find<Button>("MuteBtn#2").BackgroundColor == color, 10));
            }
            finally
            {
                // Puts the pair back to Unlinked even on failure, which the other strip tests rely
                // on.
                LinkTo("Unlinked");
            }
        }

        [Fact]
        public void SettingsSwitchesAndDelayReachTheUnitAndShowItsEcho()
        {
            OpenSettings(3);
            // Each row is a settings control, the unit's line prefix for it, and the model getter
            // that must follow the echo.
            var rows = new (string control, string said, Func<bool> model)[]
            {
                ("MuteToggle", "mute input 3 = ", () => Model.GetMute(EightSeriesSignals._3)),
                ("SoloToggle", "solo input 3 = ", () => Model.GetSolo(EightSeriesSignals._3)),
                ("PhaseToggle", "setting PHI input 3 = ", () => Model.GetPhase(EightSeriesSignals._3)),
                ("LimiterToggle", "setting LIM input 3 = ", () => Model.GetLimiter(EightSeriesSignals._3)),
                ("HPFToggle", "setting LCE input 3 = ", () => Model.GetLowcutEnable(EightSeriesSignals._3)),
                ("IsoToggle", "setting ISO input 3 = ", () => Model.GetISO(EightSeriesSignals._3)),
            };
            foreach (var (control, said, model) in rows)
            {
                var mark = _app.UnitMark();
                _app.Run("tap " + control);
                // Each control toggles, so the expected state comes from the unit's line.
                bool on = On(UnitSaid(said, mark));
                Assert.True(_app.WaitFor(() => model() == on, 10), control);
                // Iso is a button reading "Post" when on and "Pre" when off; the other rows are
                // switches checked through IsToggled.
                if (control == "IsoToggle")
                    Assert.True(_app.WaitFor(() => Find<Button>(control).Text == (on ? "Post" : "Pre"), 10));
                else
                    Assert.True(_app.WaitFor(() => Find<Switch>(control).IsToggled == on, 10), control);
            }

            var before = _app.UnitMark();
            // Picks a delay other than the current one (40 becomes 70, anything else becomes 40),
            // so a new unit line is certain.
            int delay = Model.GetDelay(EightSeriesSignals._3) == 40 ? 70 : 40;
            _app.Run($"set DelaySlider {delay}");
            Assert.True(_app.WaitForUnit($"unit: setting DLY input 3 = {delay}", before, 10));
            // Integer division drops the remainder, so 70 shows as "7 ms" and 40 as "4 ms".
            Assert.True(_app.WaitFor(() => Find<Label>("DelayLabel").Text == $"{delay / 10} ms", 10));
            CloseSettings(3);
        }

        [Fact]
        public void SettingsPickersPhantomAndTheRestrictedSourceDialog()
        {
            OpenSettings(4);
            var mark = _app.UnitMark();
            // The high-pass frequency button is disabled while low cut is off, so low cut is
            // switched on first.
            if (!Find<Button>("HPFTapped").IsEnabled)
            {
                _app.Run("tap HPFToggle");
                Assert.True(_app.WaitFor(() => Find<Button>("HPFTapped").IsEnabled, 10));
            }
            // Alternates between 150 and 160 Hz so the picked value always differs from the
            // current one.
            uint hpf = Model.GetLowcutFrequency(EightSeriesSignals._4) == 150 ? 160u : 150u;
            _app.Run("tap HPFTapped");
            // The dialog command picks the entry with that text from the opened picker.
            _app.Run($"dialog {hpf}");
            Assert.True(_app.WaitForUnit($"unit: setting LCF input 4 = {hpf}", mark, 10));
            Assert.True(_app.WaitFor(() => Find<Button>("HPFTapped").Text == $"{hpf} Hz", 10));

            _app.Run("tap SourceSelectionRow");
            _app.Run("dialog Mic 7");
            Assert.True(_app.WaitForUnit("unit: source input 4 = 7", mark, 10));
            // The phantom switch must be shown once the mic source is, and the source button must
            // read "Mic 7".
            Assert.True(_app.WaitFor(() => _app.Shows("Button \"Mic 7\"") && _app.Shows("PhantomToggle"), 10));
            var before = _app.UnitMark();
            _app.Run("tap PhantomToggle");
            bool phantom = On(UnitSaid("phantom input 4 = ", before));
            Assert.True(_app.WaitFor(() => Model.GetPhantom(EightSeriesSignals._4) == phantom && Find<Switch>("PhantomToggle").IsToggled == phantom, 10));

            // Input 4 has Mic 7 now: the unit refuses it for input 5, and the user forces it.
            _app.Run("tap Ch5");
            // ArmToggle's text names the channel on show, so "Ch 5" confirms the page has moved to
            // input 5.
            Assert.True(_app.WaitFor(() => Find<Button>("ArmToggle").Text == "Ch 5", 10));
            before = _app.UnitMark();
            var printed = _app.OutputMark();
            _app.Run("tap SourceSelectionRow");
            _app.Run("dialog Mic 7");
            // Mic 7 now belongs to input 4, so the unit's first reply for input 5 is a refusal.
            Assert.True(_app.WaitForUnit("unit: source input 5 = 7 refused", before, 10));
            Assert.True(_app.Printed("Invalid Routing", printed));
            // Confirming the "Invalid Routing" alert makes the app resend the source as forced,
            // and the model must then hold Mic7.
            _app.Run("dialog OK");
            Assert.True(_app.WaitForUnit("unit: source input 5 = 7 (forced)", before, 10));
            Assert.True(_app.WaitFor(() => Model.GetSource(EightSeriesSignals._5) == InputSource.Mic7 && _app.Shows("Button \"Mic 7\""), 10));
            CloseSettings(5);
        }

        [Fact]
        public void SettingsSlidersArmLinkAndNavigation()
        {
            OpenSettings(6);
            var mark = _app.UnitMark();
            _app.Run("set FaderSlider 0.5");
            // Worked: 8263 / 16383 × 56.5 − 40.5 ≈ −12.0, which is the FaderLabel text checked
            // below.
            Assert.True(_app.WaitForUnit("unit: fader input 6 = 8263", mark, 10));
            _app.Run("set TrimSlider 0.5");
            // 8191 is half of 16383 rounded down.
            Assert.True(_app.WaitForUnit("unit: trim input 6 = 8191", mark, 10));
            _app.Run("set PanSlider 20");
            Assert.True(_app.WaitForUnit("unit: pan input 6 = 20", mark, 10));
            Assert.True(_app.WaitFor(() => Model.GetFader(EightSeriesSignals._6) == 8263 && Model.GetTrim(EightSeriesSignals._6) == 8191 && Model.GetPan(EightSeriesSignals._6) == 20, 10));
            Assert.True(_app.WaitFor(() => Find<Label>("FaderLabel").Text == "-12.0 dB" && Find<Label>("PanLabel").Text == "L60", 10));
            // A move shows at once the level it sends (-26.5 dB), not its own slider position.
            Assert.Equal("-26.5 dB", _app.Host.OnUi(() => { ((Slider)_app.Host.Find("FaderSlider")).Value = 0.25; return ((Label)_app.Host.Find("FaderLabel")).Text; }));

            mark = _app.UnitMark();
            _app.Run("tap ArmToggle");
            bool armed = On(UnitSaid("arm input 6 = ", mark));
            Assert.True(_app.WaitFor(() => Find<Button>("ArmToggle").BackgroundColor == (armed ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor), 10));

            // The link type cycles None, Stereo, MidSide and back, each as the unit echoes it.
            foreach (var (type, text) in new[] { (1, "Stereo"), (2, "MS"), (0, "Unlinked") })
            {
                // Each step must actually change the text, so a tap that did nothing cannot pass
                // as the next link type.
                Assert.NotEqual(text, Find<Button>("LinkToggle").Text);
                mark = _app.UnitMark();
                _app.Run("tap LinkToggle");
                Assert.True(_app.WaitForUnit($"unit: link type input 6 = {type}", mark, 10));
                Assert.True(_app.WaitFor(() => Find<Button>("LinkToggle").Text == text, 10));
            }

            mark = _app.UnitMark();
            _app.Run("tap Ch7");
            // Moving to another channel from the settings page solos it on the unit.
            Assert.True(_app.WaitForUnit("unit: solo input 7 = on", mark, 10));
            // The link row then names the 7-8 pair.
            Assert.True(_app.WaitFor(() => Find<Button>("ArmToggle").Text == "Ch 7" && Find<Label>("LinkRowLabel").Text == "Link 7-8:", 10));
            CloseSettings(7);
        }

        [Fact]
        public void RenamingFromTheStripAndFromSettingsNamesTheTrackAndInvalidNamesAreRefused()
        {
            Strips();
            // Alternates between two names so the rename is always a change.
            string name = Find<Button>("ChannelButton#6").Text == "Boom 6" ? "Boom six" : "Boom 6";
            var mark = _app.UnitMark();
            _app.Run("tap ChannelButton#6");
            _app.Run($"set ChEditor \"{name}\"");
            // Strip 6 of the 1-8 bank goes out as "track name 0 7", and the next take's name is
            // read at index 7; strip 8 later goes out as 9.
            Assert.True(_app.WaitForUnit($"unit: track name 0 7 = {name}", mark, 10));
            Assert.True(_app.WaitFor(() => Find<Button>("ChannelButton#6").Text == name && LinkedStateManager.Instance.ChannelsViewModel.NextTake.GetTrackName(7) == name, 10));

            // A name with a character a channel name can't have is refused as it is typed.
            mark = _app.UnitMark();
            _app.Run("tap ChannelButton#6");
            _app.Run("set ChEditor Bad*Name");
            // A name line still reaches the unit, but never one carrying the refused text, and the
            // strip keeps its previous name.
            Assert.True(_app.WaitForUnit("unit: track name 0 7 = ", mark, 10));
            lock (_app.Unit.Log)
                Assert.DoesNotContain(_app.Unit.Log.Skip(mark), l => l.Contains("Bad*Name"));
            Assert.Equal(name, Find<Button>("ChannelButton#6").Text);

            OpenSettings(8);
            mark = _app.UnitMark();
            // Quoting passes a name that contains a space as one value.
            _app.Run($"set TrackNameEntry \"Lav {name}\"");
            Assert.True(_app.WaitForUnit($"unit: track name 0 9 = Lav {name}", mark, 10));
            CloseSettings(8);
            Assert.True(_app.WaitFor(() => Find<Button>("ChannelButton#8").Text == $"Lav {name}", 10));
        }

        [Fact]
        public void PhoneStripsSettingsAndNames()
        {
            // The phone's strips have a sideways fader and an Arm button (behind the arm lock in
            // Prefs); a tap on a strip's meter opens its settings, where mute and the name are.
            var output = Phone.Run("wait 4", "tap BLEButton", "wait 4",
                "tap Prefs_Nav", "tap ArmLockSwitch", "tap CH1_8_Nav", "wait 1",
                "drag _meter#3 210 30 250 30", "tap ArmBtn#4", "drag _meter#5 100 30 100 30", "wait 1",
                "tap MuteToggle", "tap PhaseToggle", "set TrackNameEntry Lav3", "wait 1", "show TrackNameEntry", "set FaderSlider 0.25", "show FaderLabel",
                "tap CH1_8_Nav", "wait 1", "show");
            // The script's strip indexes differ from the inputs the unit reports. The drag on
            // _meter#3 gives input 1 and ArmBtn#4 gives input 2. The zero-length drag on _meter#5
            // acts as a tap that solos input 3 and opens its settings.
            Assert.Contains("unit: fader input 1 = ", output);
            Assert.Contains("unit: arm input 2 = off", output);
            Assert.Contains("unit: solo input 3 = on", output);
            Assert.Contains("unit: mute input 3 = on", output);
            Assert.Contains("unit: setting PHI input 3 = on", output);
            // The name typed in settings goes out as track 4 for input 3.
            Assert.Contains("unit: track name 0 4 = Lav3", output);
            Assert.Contains("Entry #TrackNameEntry \"Lav3\"", output);
            // The phone label has no space before "dB".
            Assert.Contains("Label #FaderLabel \"-26.5dB\"", output);
            // Back on the strips, strip 3 shows the unit's mute (its muted overlay) with the new name.
            Assert.Contains("Label #MuteLabel \"Lav3\"", output.Substring(output.LastIndexOf("> show")));
        }
    }
}
