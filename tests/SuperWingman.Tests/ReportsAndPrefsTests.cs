/*
 * Works the reports tab, file-transfer mode, preferences and unit settings that reach the channels
 * view model, against the shared app and its simulated unit. Most tests connect, mark the unit's
 * log, act through Run commands, then wait until the unit's log and the app's views agree.
 * Switches and unit settings a test turns on are turned off again in a finally block. The last
 * tests instead run the phone head through a script and check its printed output; one of them runs
 * twice over the same data directory to see a preference survive a restart.
 */
using System;
using System.IO;
using System.Linq;
using BluetoothLE.Core;
using SuperWingman.Utilities;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>Sound reports, file-transfer mode, preferences and the unit settings they show.</summary>
    [Collection("app")]
    public class ReportsAndPrefsTests
    {
        readonly AppFixture _app;
        public ReportsAndPrefsTests(AppFixture app) { _app = app; }

        /// <summary>
        /// Matches a dialog whose title or message equals the text exactly; partial text does not
        /// count.
        /// </summary>
        bool DialogShows(string text) => _app.Host.Dialogs.Any(d => d.Title == text || d.Message == text);

        [Fact]
        public void ReportFieldsShowAndEditsAreKeptByTheUnit()
        {
            _app.Connect();
            _app.Run("tap ReportsNav");
            // The roll the unit pushed at connect shows in the first row.
            Assert.True(_app.WaitFor(() => _app.Host.Run("show RowContent#1").Contains("\"A001\""), 10));
            // Differs between runs, so a value the unit kept from an earlier run can't pass for
            // this edit; a tick count of 123456789 gives "P56789".
            var producer = "P" + Environment.TickCount % 100000;
            var mark = _app.UnitMark();
            _app.Run($"set RowContent#3 {producer}");
            // The edit reaches the unit as a one-key JSON object; the doubled braces are literal
            // braces in the interpolated string.
            Assert.True(_app.WaitForUnit($"unit: report field {{\"producer\":\"{producer}\"}}", mark, 10));
            // The session's "Use Rec Folder" sends the placeholder; the unit's echo names it in the entry.
            _app.Run("set RecFolderSwitch on");
            Assert.True(_app.WaitForUnit("unit: report field {\"session\":\"<Record Folder>\"}", mark, 10));
            Assert.True(_app.WaitFor(() => _app.Host.Run("show RowContent#2").Contains("\"Record Folder\""), 10));

            // After a reconnect the app shows what the unit kept.
            _app.Disconnect();
            _app.Connect();
            _app.Run("tap ReportsNav");
            // The table is read once into rows by the "is var" pattern, so all three checks see
            // the same text.
            Assert.True(_app.WaitFor(() => _app.Host.Run("show ReportTable") is var rows
                && rows.Contains($"\"{producer}\"") && rows.Contains("\"Record Folder\"") && rows.Contains("RecFolderSwitch on"), 10));
        }

        [Fact]
        public void CreateReportWritesCsvAndPdfAndComposesTheEmail()
        {
            _app.Connect();
            _app.Run("tap ReportsNav");
            // Counts the mail folders before the tap, or 0 if the outbox doesn't exist yet, so a
            // new folder can be told from old ones.
            var before = Directory.Exists(Xamarin.Essentials.Email.Outbox) ? Directory.GetDirectories(Xamarin.Essentials.Email.Outbox).Length : 0;
            _app.Run("set SSDSwitch on");
            _app.Run("set CSVSwitch on");
            _app.Run("set PDFSwitch on");
            var mark = _app.UnitMark();
            try
            {
                // The three switches set above reach the unit in one create-report request,
                // checked against the unit's log line.
                _app.Run("tap ReportButton");
                Assert.True(_app.WaitForUnit("unit: create report drives 1 flags 2", mark, 10));
                Assert.True(_app.WaitFor(() => Directory.Exists(Xamarin.Essentials.Email.Outbox)
                    && Directory.GetDirectories(Xamarin.Essentials.Email.Outbox).Length > before, 15));
            }
            finally
            {
                // Turned off even on failure, so later tests don't start with them on.
                _app.Run("set SSDSwitch off");
                _app.Run("set CSVSwitch off");
                _app.Run("set PDFSwitch off");
            }
            // The last folder by name is taken as the new mail.
            var mail = Directory.GetDirectories(Xamarin.Essentials.Email.Outbox).OrderBy(d => d).Last();
            Assert.Contains("Subject: Sound Report", File.ReadAllText(Path.Combine(mail, "message.txt")));
            // The attachments are named after the roll, A001.
            Assert.StartsWith("SOUND REPORT,Roll,A001", File.ReadAllText(Path.Combine(mail, "A001_SSD.CSV")));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(mail, "A001_SSD.pdf")));
            // The busy overlay is gone and the tab is usable again.
            Assert.True(_app.WaitFor(() => !_app.Shows("Generating report"), 10));
        }

        [Fact]
        public void ReportErrorStatusesShowTheAppsMessages()
        {
            _app.Connect();
            _app.Run("tap ReportsNav");
            // Each case turns one drive on, taps Create Report, then turns the drive off before
            // checking, so the next case starts with none selected; the message doubles as the
            // assertion's text, to tell failures apart.
            void Expect(string drive, string message)
            {
                _app.Run($"set {drive}Switch on");
                _app.Run("tap ReportButton");
                _app.Run($"set {drive}Switch off");
                Assert.True(_app.WaitFor(() => DialogShows(message), 10), message);
                _app.Run("dialog OK");
            }
            try
            {
                // With no card inserted yet, only the bare message shows.
                Expect("SD1", "(SD 1) Sound report could not be created.");
                // A write-protected card in slot 1 adds its reason to the same message.
                _app.Unit.SetCard(1, inserted: true, writeProtected: true);
                Expect("SD1", "(SD 1) Sound report could not be created. The drive is write protected.");
                // Card 2 is inserted but holds no takes, which gives the empty-folder reason.
                _app.Unit.SetCard(2, inserted: true);
                Expect("SD2", "(SD 2) Sound report could not be created. There are no takes in the folder.");
            }
            finally
            {
                // Both slots are emptied again for later tests.
                _app.Unit.SetCard(1, inserted: false);
                _app.Unit.SetCard(2, inserted: false);
            }
        }

        [Fact]
        public void FileTransferModeShowsItsScreenUntilExit()
        {
            _app.Connect();
            _app.Run("tap PrefsNav");
            var mark = _app.UnitMark();
            // Turning the mode on sends 1 to the unit and swaps the tabs for the exit screen;
            // PrefsNav going away shows the tab bar is hidden.
            _app.Run("set FileTransferModeSwitch on");
            Assert.True(_app.WaitForUnit("unit: file transfer mode 1", mark, 10));
            Assert.True(_app.WaitFor(() => _app.Shows("Exit File Transfer Mode") && !_app.Shows("PrefsNav"), 10));
            // A link dropped under the screen takes it down; once reconnected, the mode brings it back.
            var printed = _app.OutputMark();
            Radio.SwitchOff(_app.Unit);
            Assert.True(_app.Printed("Attempting to reconnect...", printed));
            // The dropped link must take the exit screen down within 10 seconds.
            Assert.True(_app.WaitFor(() => !_app.Shows("Exit File Transfer Mode"), 10));
            Radio.SwitchOn(_app.Unit);
            // The reconnect here gets 30 seconds, longer than the other waits.
            Assert.True(_app.WaitFor(() => _app.Unit.IsConnected && !_app.Shows("dialog showing"), 30));
            _app.Run("tap PrefsNav");
            mark = _app.UnitMark();
            _app.Run("set FileTransferModeSwitch on");
            Assert.True(_app.WaitForUnit("unit: file transfer mode 1", mark, 10));
            Assert.True(_app.WaitFor(() => _app.Shows("Exit File Transfer Mode") && !_app.Shows("PrefsNav"), 10));
            mark = _app.UnitMark();
            _app.Run("tap Exit");
            // Exit sends 0, and once the screen is gone the switch reads off.
            Assert.True(_app.WaitForUnit("unit: file transfer mode 0", mark, 10));
            Assert.True(_app.WaitFor(() => !_app.Shows("Exit File Transfer Mode") && _app.Shows("FileTransferModeSwitch off"), 10));
        }

        [Fact]
        public void PreferencesChangeTheViews()
        {
            _app.Connect();
            _app.Run("tap PrefsNav");
            Assert.Contains("\"SD-Remote Version: 1.0\"", _app.Run("show Version"));   // the manifest's versionName
            try
            {
                _app.Run("set HideChannelMuteSwitch on");
                _app.Run("set AutoPFLChannelSwitch off");
                _app.Run("tap EightChannelNav1");
                // On the 1-8 tab the strips now show no mute buttons.
                Assert.False(_app.Shows("MuteBtn"));
                // Without auto PFL, opening and closing channel settings solos nothing.
                var mark = _app.UnitMark();
                // Opens and closes a channel's settings; the meter group line shows the unit has
                // answered, after which no solo may be in the log.
                _app.Run("tap ChannelSettingsButton#1");
                _app.Run("tap EightChannelNav1");
                Assert.True(_app.WaitForUnit("unit: meter group 01", mark, 10));
                // Skip(mark) keeps only lines logged since the taps; the log is enumerated under a
                // lock on itself.
                lock (_app.Unit.Log)
                    Assert.DoesNotContain(_app.Unit.Log.Skip(mark), l => l.Contains("unit: solo"));
            }
            finally
            {
                // Restores both switches, then goes back to 1-8 so the check after finally can see
                // the mute buttons again.
                _app.Run("tap PrefsNav");
                _app.Run("set HideChannelMuteSwitch off");
                _app.Run("set AutoPFLChannelSwitch on");
                _app.Run("tap EightChannelNav1");
            }
            Assert.True(_app.Shows("MuteBtn"));
        }

        [Fact]
        public void HiddenChannelMutesStayHiddenAfterARestart()
        {
            // A new data directory under the temp path, unique by Guid and passed to both runs, so
            // the second starts from what the first saved.
            var data = $"--data \"{Path.Combine(Path.GetTempPath(), "swrestart-" + Guid.NewGuid().ToString("N"))}\"";
            // First run: dismisses the start dialog, plugs in USB, then turns the mute-hiding
            // switch on.
            Phone.RunWith(data, "wait 3", "dialog OK", "usb on", "wait 4", "tap PrefsNav", "set HideChannelMuteSwitch on");
            // Second run over the same data: the strips show arm buttons but no mute buttons, and
            // the switch still reads on.
            var output = Phone.RunWith(data, "wait 3", "dialog OK", "show", "tap PrefsNav", "show HideChannelMuteSwitch");
            Assert.Contains("ArmBtn", output);
            Assert.DoesNotContain("MuteBtn", output);
            Assert.Contains("Switch #HideChannelMuteSwitch on", output);
        }

        [Fact]
        public void UnitSettingsFromTheStatusShow()
        {
            _app.Connect();
            // Fetched once; each poll below reads it on the UI thread through OnUi.
            var channels = LinkedStateManager.Instance.ChannelsViewModel;
            try
            {
                // Only the unit side is changed; the app must pick the values up by itself.
                _app.Unit.PhantomVoltage = 12;
                _app.Unit.InputExpander = (false, true, false, 0);
                _app.Unit.FaderDisplay = false;
                // Expected on screen: "12V" phantom, an SL-6 source and no fader gain updates.
                Assert.True(_app.WaitFor(() => _app.Host.OnUi(() => channels.PhantomVoltage == "12V"
                    && channels.SelectableSourceValues.Any(s => s.Name.Contains("SL-6"))
                    && !channels.DisplayFaderGainUpdates), 10));
            }
            finally
            {
                _app.Unit.PhantomVoltage = 48;
                _app.Unit.InputExpander = default;
                _app.Unit.FaderDisplay = true;
            }
            // Checked after finally: the restored values must show again, as 48V with no SL-6
            // source.
            Assert.True(_app.WaitFor(() => _app.Host.OnUi(() => channels.PhantomVoltage == "48V"
                && !channels.SelectableSourceValues.Any(s => s.Name.Contains("SL-6")) && channels.DisplayFaderGainUpdates), 10));
        }

        [Fact]
        public void PhoneReportAndFileTransfer()
        {
            // One scripted phone run; the phone's tab names differ from the tablet's (Reports_Nav,
            // Prefs_Nav), and the waits let the unit answer before the next command.
            var output = Phone.Run("wait 4", "tap BLEButton", "wait 4", "tap Reports_Nav",
                "set RowContent#3 Jane", "set SSDSwitch on", "set CSVSwitch on", "set PDFSwitch on", "tap ReportButton", "wait 3",
                "tap Prefs_Nav", "set FileTransferModeSwitch on", "wait 1", "show", "tap Exit", "wait 1", "show FileTransferModeSwitch");
            Assert.Contains("unit: report field {\"producer\":\"Jane\"}", output);
            Assert.Contains("unit: create report drives 1 flags 2", output);
            // Exactly one printed line records the composed email, and it must list both
            // attachments.
            var email = output.Split('\n').Single(l => l.StartsWith("email: \"Sound Report\""));
            Assert.Contains("A001_SSD.CSV", email);
            Assert.Contains("A001_SSD.pdf", email);
            Assert.Contains("unit: file transfer mode 1", output);
            Assert.Contains("Button #Exit \"Exit File Transfer Mode\"", output);
            Assert.Contains("unit: file transfer mode 0", output);
            Assert.Contains("Switch #FileTransferModeSwitch off", output);
        }
    }
}
