/*
 * Checks the take list against the simulated unit's own take list: loading at connect, take
 * details and track names, play, recording, false take, metadata edits and the next-take fields.
 * The helpers read the app's views as printed text and wait on that text. Each test marks the
 * unit's log before acting, so only new requests count. Values sent to the unit carry _tag, so
 * whatever a reconnect shows can only come from this run. Dispose returns the app to the 1-8 tab
 * after every test, and the last test runs the same flows through a phone script.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using SuperWingman.CustomControls;
using SuperWingman.Graphics;
using Xamarin.Forms;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>The take list, take metadata, next-take fields and track names, against the unit's own take list.</summary>
    [Collection("app")]
    public class TakeListTests : IDisposable
    {
        readonly AppFixture _app;
        /// <summary>
        /// Ticks / 10000 is milliseconds, and % 100000 keeps 0 to 99999; for example 1234567 ms
        /// gives "34567".
        /// </summary>
        readonly string _tag = (DateTime.UtcNow.Ticks / 10000 % 100000).ToString();

        public TakeListTests(AppFixture app) { _app = app; }

        /// <summary>Each test leaves the app on the 1-8 tab, where it shows after connecting.</summary>
        public void Dispose() => _app.Host.Run("tap EightChannelNav1");

        /// <summary>
        /// Reads a view as the text the host prints for it; the helpers below search that text.
        /// </summary>
        string Show(string name) => _app.Host.Run("show " + name);

        /// <summary>The take table's row that shows the take's name.</summary>
        string Row(string name) => Show("TakeTable").Split('\n').FirstOrDefault(l => l.Contains($"\"{name}\"")) ?? "";

        /// <summary>Whether the take details' circle button shows the take circled.</summary>
        bool Circled() => _app.Host.OnUi(() => ((VisualElement)_app.Host.Find("CircleButton")).BackgroundColor == Art.CHANNEL_MUTED_COLOR);

        /// <summary>
        /// Waits up to 10 seconds for the unit's line after the given mark.
        /// </summary>
        bool UnitGot(string line, int from) => _app.WaitForUnit(line, from, 10);

        void OpenTakeList()
        {
            _app.Connect();
            _app.Run("tap TakeListNav");
            // Loaded means T001's row carries its time and the loading indicator has left the
            // screen, within 15 seconds.
            Assert.True(_app.WaitFor(() => Row("T001").Contains("01:00:00:00") && !Show("").Contains("TakeListLoadingInd"), 15));
        }

        /// <summary>Taps a take's row and waits for its details: its track names come after its fields.</summary>
        void Select(string take)
        {
            _app.Run("tap " + take);
            Assert.True(_app.WaitFor(() =>
            {
                // Only lines starting with "  - " are rows; the header line is skipped.
                var rows = Show("TakeChannelsTable").Split('\n').Where(l => l.StartsWith("  - ")).ToList();
                // Ready once there is a row and every row's name entry holds a quoted value, since
                // the track names arrive after the take's fields.
                return rows.Count > 0 && rows.All(l => Regex.IsMatch(l, "#NameContent#\\d+ \""));
            }, 10));
        }

        void Reconnect()
        {
            _app.Disconnect();
            _app.Connect();
        }

        [Fact]
        public void TakeListLoadsAtConnectWithEachTakesFields()
        {
            _app.Connect();
            var mark = _app.UnitMark();
            // The mark comes first, so the requests sent during this connect are the ones
            // searched.
            Reconnect();
            Assert.True(UnitGot("unit: take list request", mark));
            Assert.True(UnitGot("unit: take handles request 0 ", mark));
            Assert.True(UnitGot("unit: take info request 1", mark));
            OpenTakeList();
            string handles;
            // The handles request line ends with the take count; the last one since the mark is
            // used.
            lock (_app.Unit.Log) handles = _app.Unit.Log.Skip(mark).Last(l => l.StartsWith("unit: take handles request 0 "));
            int count = int.Parse(handles.Split(' ').Last());
            // One row more than the takes, for the [Next] row, which the check below finds on the
            // first line after the header.
            Assert.Contains($"TakeTable: {count + 1} rows", Show("TakeTable"));
            Assert.Contains("\"Line check\"", Row("T001"));
            Assert.Contains("[Next]", Show("TakeTable").Split('\n')[1]);
        }

        [Fact]
        public void SelectingATakeShowsItsDetailsAndTrackNames()
        {
            OpenTakeList();
            var mark = _app.UnitMark();
            Select("T003");
            Assert.True(UnitGot("unit: take info request 3", mark));
            Assert.True(UnitGot("unit: track name request 3 2", mark));
            Assert.Contains("\"Input 1\"", Show("TakeChannelsTable"));
            Assert.Contains("\"Demo\"", Show("ProjectEditor"));
            Assert.Contains("\"03\"", Show("TakeEditor"));
            // Leaving a take for another writes none of its track names back to the unit.
            Select("T001");
            lock (_app.Unit.Log)
                Assert.DoesNotContain(_app.Unit.Log.Skip(mark), l => Regex.IsMatch(l, @"unit: track name \d+ \d+ ="));
        }

        [Fact]
        public void PlayOnTheTakeListPlaysTheSelectedTake()
        {
            OpenTakeList();
            // Stopping first means the lit play button seen later is new.
            _app.Run("tap StopButton");
            Assert.True(_app.WaitFor(() => _app.Lit("StopButton"), 10));
            Select("T001");
            var mark = _app.UnitMark();
            _app.Run("tap PlayButton");
            Assert.True(UnitGot("unit: play take 1", mark));
            // The "/-" in the time label is the sign of playing that the test waits on.
            Assert.True(_app.WaitFor(() => _app.Lit("PlayButton") && Show("RecordTimeLabel").Contains("/-"), 10));
            _app.Run("tap StopButton");
            Assert.True(_app.WaitFor(() => _app.Lit("StopButton"), 10));
        }

        [Fact]
        public void EditedTakeMetadataIsKeptByTheUnitAndShowsAfterAReload()
        {
            OpenTakeList();
            Select("T002");
            var mark = _app.UnitMark();
            _app.Run($"set ProjectEditor P{_tag}");
            _app.Run($"set SceneEditor S{_tag}");
            // The "7" typed here reaches the unit as "07".
            _app.Run("set TakeEditor 7");
            _app.Run($"set NotesEditor N{_tag}");
            _app.Run("tap CircleButton");
            Assert.True(UnitGot($"unit: take update 2 {{\"proj\":\"P{_tag}\"}}", mark));
            Assert.True(UnitGot($"unit: take update 2 {{\"scene\":\"S{_tag}\"}}", mark));
            Assert.True(UnitGot("unit: take update 2 {\"take\":\"07\"}", mark));
            Assert.True(UnitGot($"unit: take update 2 {{\"notes\":\"N{_tag}\"}}", mark));
            Assert.True(UnitGot("unit: take update 2 {\"circle\":true}", mark));
            Assert.True(_app.WaitFor(Circled, 10));
            Select("[Next]");
            // Toggled from its current value, so an update is sent whatever an earlier run left;
            // take 0 is the [Next] take.
            bool sticky = Show("StickyEditor").Contains("\"1\"");
            _app.Run($"set StickyEditor {(sticky ? 0 : 1)}");
            Assert.True(UnitGot($"unit: take update 0 {{\"sticky\":\"{(sticky ? 0 : 1)}\"}}", mark));

            // After a reconnect, only what the unit kept can fill these fields.
            Reconnect();
            OpenTakeList();
            Assert.True(_app.WaitFor(() => Row("T002").Contains($"\"N{_tag}\""), 10));
            Select("T002");
            Assert.True(_app.WaitFor(() => Show("SceneEditor").Contains($"\"S{_tag}\"") && Show("ProjectEditor").Contains($"\"P{_tag}\"")
                && Show("TakeEditor").Contains("\"07\"") && Circled(), 10));
        }

        [Fact]
        public void TrackNameEditedInTakeInfoRowReachesTheUnit()
        {
            OpenTakeList();
            Select("T001");
            var mark = _app.UnitMark();
            // The fourth name row reaches the unit as track 3 of take 1.
            _app.Run($"set NameContent#4 Trk{_tag}");
            Assert.True(UnitGot($"unit: track name 1 3 = Trk{_tag}", mark));
            // The unit's echo is what the take keeps: it shows again when the take is picked again.
            Select("T002");
            Select("T001");
            Assert.True(_app.WaitFor(() => Show("TakeChannelsTable").Contains($"\"Trk{_tag}\""), 10));
        }

        [Fact]
        public void NextTakeFieldsInTheInfoBarShowTheUnitsNextTakeAndAreEditable()
        {
            _app.Connect();
            // The next take's scene and take number as the unit answered them at connect.
            Assert.True(_app.WaitFor(() => Regex.IsMatch(Show("NextTakeDisplay"), "#TakeField#\\d+ \"\\d\\d+\""), 10));
            var fields = Show("NextTakeDisplay");
            Assert.DoesNotContain("(disabled)", fields);
            // The field IDs end in a number, so the exact IDs are read from the view before
            // setting them.
            string scene = Regex.Match(fields, @"#(SceneField#\d+)").Groups[1].Value, notes = Regex.Match(fields, @"#(NotesField#\d+)").Groups[1].Value;
            var mark = _app.UnitMark();
            _app.Run($"set {scene} X{_tag}");
            _app.Run($"set {notes} M{_tag}");
            Assert.True(UnitGot($"unit: take update 0 {{\"scene\":\"X{_tag}\"}}", mark));
            Assert.True(UnitGot($"unit: take update 0 {{\"notes\":\"M{_tag}\"}}", mark));
            Assert.Contains($"\"X{_tag}\"", Show("NextTakeDisplay"));
        }

        [Fact]
        public void RecordingAddsATakeAtTheTopAndFalseTakeRemovesIt()
        {
            OpenTakeList();
            // The first row after the header, [Next], names the take the recording will become.
            string next = Regex.Match(Show("TakeTable").Split('\n')[1], "\"(T\\d+)\"").Groups[1].Value;
            var mark = _app.UnitMark();
            _app.Run("tap RecButton");
            Assert.True(UnitGot("unit: transport record", mark));
            // The new take appears just below the [Next] row, marked [Current] and with a running
            // time.
            Assert.True(_app.WaitFor(() => Show("TakeTable").Split('\n')[2].Contains($"\"{next}\"") && Row(next).Contains("[Current]") && Row(next).Contains("#TakeTime"), 10));
            _app.Run("tap StopButton");
            Assert.True(_app.WaitFor(() => _app.Lit("StopButton"), 10));
            _app.Run("tap FalseTakeButton");
            // The false take asks for confirmation, and OK sends it.
            _app.Run("dialog OK");
            Assert.True(UnitGot("unit: false take", mark));
            // Row returns "" once no row names the take.
            Assert.True(_app.WaitFor(() => Row(next) == "", 10));
        }
    
        [Fact]
        public void PhoneRowsOpenTheirDetailsPlayAndFollowRecordingAndFalseTake()
        {
            var output = Phone.Run("wait 3", "tap BLEButton", "wait 3", "tap TakeList_Nav", "wait 2",
                "tap T001", "wait 1", "show", $"set SceneEditor Q{_tag}", $"set NameContent#4 Ph{_tag}",
                "tap TakeList_Nav", "tap TakeListPlayImage#3", "wait 1", "show RecordTimeLabel", "tap StopButton",
                "tap [Next]", "wait 1", $"set SceneEditor R{_tag}",
                "tap TakeList_Nav", "tap RecButton", "wait 1", "show TakeTable", "tap StopButton", "wait 1",
                "tap FalseTakeButton", "dialog OK", "wait 1", "show TakeTable");
            // What a command printed: from its echo to the next command's.
            string After(string command, int nth = 1)
            {
                // Finds the nth echo "> command" by searching again from one past the last hit;
                // the assert fails if there are fewer.
                int at = -1;
                for (int i = 0; i < nth; i++)
                    at = output.IndexOf("> " + command + "\n", at + 1, StringComparison.Ordinal);
                Assert.True(at >= 0, command);
                // The text runs to the next echoed command, or to the end of the output for the
                // last one.
                int end = output.IndexOf("\n> ", at + 1, StringComparison.Ordinal);
                return end < 0 ? output.Substring(at) : output.Substring(at, end - at);
            }
            // Whether the unit printed the line after the command.
            bool UnitThen(string command, string line) => output.IndexOf(line, output.IndexOf("> " + command + "\n", StringComparison.Ordinal), StringComparison.Ordinal) >= 0;
            // The row opens its details: the take's fields and track names from the unit.
            Assert.True(UnitThen("tap T001", "unit: take info request 1"));
            // Both checks read the first "show" in the script, printed after T001 opened.
            Assert.Contains("Entry #TakeEditor \"01\"", After("show"));
            Assert.Contains("Entry #NameContent#3 \"Input 1\"", After("show"));
            Assert.True(UnitThen($"set SceneEditor Q{_tag}", $"unit: take update 1 {{\"scene\":\"Q{_tag}\"}}"));
            Assert.True(UnitThen($"set NameContent#4 Ph{_tag}", $"unit: track name 1 3 = Ph{_tag}"));
            // The row's play button plays that take; the unit reports playing.
            Assert.True(UnitThen("tap TakeListPlayImage#3", "unit: play take 1"));
            // Playing shows as "/-" in the time label.
            Assert.Contains("/-", After("show RecordTimeLabel"));
            // The next take's fields are edited in its row's details.
            Assert.True(UnitThen($"set SceneEditor R{_tag}", $"unit: take update 0 {{\"scene\":\"R{_tag}\"}}"));
            // A recording comes in at the top, as the current take; a false take removes it.
            var recorded = After("show TakeTable").Split('\n').Where(l => l.StartsWith("  - ")).ToList();
            // The second row holds the recording, T004, marked [Current].
            Assert.Contains("\"T004\"", recorded[1]);
            Assert.Contains("[Current]", recorded[1]);
            Assert.True(UnitThen("dialog OK", "unit: false take"));
            // The second "show TakeTable", after the false take, no longer lists T004.
            Assert.DoesNotContain("\"T004\"", After("show TakeTable", 2));
        }
    }
}
