/*
 * Drives the shared app through connecting to the simulated unit over Bluetooth and USB:
 * passwords, a challenge, identify, a dropped link, pause and resume, and a refused product
 * family. Each test marks the unit's log with UnitMark before acting, then waits for unit lines
 * logged after that mark, so lines left by earlier tests in the shared "app" collection can't
 * satisfy it. A unit setting that a test changes is put back in a finally block. Most tests end by
 * connecting again, so the next test starts connected.
 */
using BluetoothLE.Core;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>Connecting to a unit: password, disconnect, identify, reconnect, sleep, USB, refusal.</summary>
    [Collection("app")]
    public class ConnectionTests
    {
        /// <summary>
        /// The app and unit shared by every class in the "app" collection; whatever one test leaves
        /// behind, the next one sees.
        /// </summary>
        readonly AppFixture _app;
        public ConnectionTests(AppFixture app) { _app = app; }

        [Fact]
        public void DisconnectShowsTheListAndPickingTheUnitConnectsAgain()
        {
            // Starting disconnected puts the device list on screen, which the Bluetooth tap below
            // then leaves.
            _app.Disconnect();
            // This time the unit challenges the app, which must answer with its own key.
            _app.Unit.Challenge = true;
            try
            {
                // Taken before the tap, so only unit lines logged after it are searched, each
                // within 15 seconds.
                var mark = _app.UnitMark();
                _app.Run("tap BLEButton");
                Assert.True(_app.WaitForUnit("unit: challenge response ok", mark, 15));
                Assert.True(_app.WaitForUnit("unit: meter group 01", mark, 15));
                // The device list going away is the app's side of the same connection.
                Assert.True(_app.WaitFor(() => !_app.Shows("MidiDeviceList"), 10));
            }
            finally
            {
                // Reset even when an assertion fails, or every later connect would be challenged.
                _app.Unit.Challenge = false;
            }
        }

        [Fact]
        public void PasswordIsCheckedThenRememberedForTheNextConnect()
        {
            _app.Disconnect();
            // With a password set on the unit, tapping the Bluetooth button brings up the password
            // entry instead of connecting.
            _app.Unit.Password = "1234";
            try
            {
                _app.Run("tap BLEButton");
                Assert.True(_app.WaitFor(() => _app.Shows("PasswordEntry"), 10));
                var mark = _app.UnitMark();
                // A wrong password first: the unit logs the refusal, and the app shows its message
                // in InfoLabel.
                _app.Run("set PasswordEntry 9999");
                Assert.True(_app.WaitForUnit("unit: password wrong", mark));
                Assert.True(_app.WaitFor(() => _app.Host.Run("show InfoLabel").Contains("Incorrect Password."), 10));

                // The switch is tapped before the right password is sent; the reconnect below
                // expects no prompt.
                _app.Run("tap PasswordSwitch");
                _app.Run("set PasswordEntry 1234");
                Assert.True(_app.WaitForUnit("unit: password ok", mark));
                Assert.True(_app.WaitFor(() => _app.Unit.IsConnected && !_app.Shows("PasswordEntry"), 10));

                // The stored hash answers the unit's next request without the prompt.
                _app.Disconnect();
                // A fresh mark, so the "password ok" from the first round can't be matched again.
                mark = _app.UnitMark();
                _app.Run("tap BLEButton");
                Assert.True(_app.WaitForUnit("unit: password ok", mark, 15));
                Assert.False(_app.Shows("PasswordEntry"));

                // Cancel goes back to the list.
                _app.Disconnect();
                // A password that differs from the stored one brings the prompt back, giving
                // Cancel something to cancel.
                _app.Unit.Password = "5678";
                _app.Run("tap BLEButton");
                Assert.True(_app.WaitFor(() => _app.Shows("PasswordEntry"), 15));
                _app.Run("tap Cancel");
                // Cancel lands on the device list, seen from the unit's serial in it.
                Assert.True(_app.WaitFor(() => _app.Host.Run("show MidiDeviceList").Contains(_app.Unit.Serial), 10));
                Assert.False(_app.Shows("dialog showing"));   // no reconnect to the unit just cancelled
            }
            finally
            {
                // Clearing the password first lets this reconnect go through without a prompt.
                _app.Unit.Password = null;
                _app.Connect();
            }
        }

        [Fact]
        public void IdentifySendsThePhonesNameToTheUnit()
        {
            _app.Disconnect();
            // Identify is tapped from the device list; the unit logs the identify and then a
            // Bluetooth disconnect, so the app is not left connected.
            var mark = _app.UnitMark();
            _app.Run("tap IDENTIFY");
            Assert.True(_app.WaitForUnit("unit: identify Android tablet", mark, 15));
            Assert.True(_app.WaitForUnit("unit: bluetooth disconnected", mark, 15));
            _app.Connect();
        }

        [Fact]
        public void ADroppedLinkReconnectsToTheSameUnit()
        {
            _app.Connect();
            var mark = _app.UnitMark();
            // A mark on the app's printed output, kept apart from the unit's log mark, so only
            // output after the radio goes off is searched.
            var printed = _app.OutputMark();
            Radio.SwitchOff(_app.Unit);
            Assert.True(_app.Printed("Attempting to reconnect...", printed));
            // Once the radio is back, the app must reconnect by itself within 20 seconds, with no
            // tap from the test.
            Radio.SwitchOn(_app.Unit);
            Assert.True(_app.WaitForUnit("unit: connect", mark, 20));
            Assert.True(_app.WaitFor(() => _app.Unit.IsConnected && !_app.Shows("dialog showing"), 10));
        }

        [Fact]
        public void LeavingTheAppDisconnectsAndComingBackReconnects()
        {
            _app.Connect();
            var mark = _app.UnitMark();
            // Pausing alone must disconnect the unit, and resuming must connect it again; both
            // waits use the same mark.
            _app.Run("pause");
            Assert.True(_app.WaitForUnit("unit: bluetooth disconnected", mark));
            _app.Run("resume");
            Assert.True(_app.WaitForUnit("unit: connect", mark, 20));
            Assert.True(_app.WaitFor(() => _app.Unit.IsConnected && !_app.Shows("dialog showing"), 10));
        }

        [Fact]
        public void UsbConnectsOnceTheCableIsInMidiMode()
        {
            _app.Connect();
            // USB is picked on the preferences tab; Run returns what the command printed, which
            // the next assertion searches.
            _app.Run("tap PrefsNav");
            _app.Run("tap USBButton");
            try
            {
                // The USB_STATE broadcast reaches the app: a cable in file-transfer mode gets its message.
                Assert.Contains("USB needs to be set to MIDI", _app.Run("usb on mtp"));
                _app.Run("dialog OK");
                var mark = _app.UnitMark();
                // A cable plugged in outside file-transfer mode connects: the unit reports a meter
                // group and that USB is attached.
                _app.Run("usb on");
                Assert.True(_app.WaitForUnit("unit: meter group", mark, 15));
                Assert.True(_app.WaitForUnit("unit: usb attached", mark));

                // Back on Bluetooth, the device list's USB button switches to USB and connects.
                _app.ShowDeviceList();
                mark = _app.UnitMark();
                // On the device list the USB button both switches the transport and connects.
                _app.Run("tap USBBtn");
                Assert.True(_app.WaitForUnit("unit: connect", mark, 15));
                Assert.True(_app.WaitFor(() => !_app.Shows("MidiDeviceList"), 10));
            }
            finally
            {
                // Unplugs, dismisses the dialog that raises and goes back to Bluetooth, so later
                // tests connect as before.
                _app.Host.Run("usb off");
                _app.Host.Run("dialog OK");
                _app.Run("tap PrefsNav");
                _app.Run("tap BLEButton");
                _app.Connect();
            }
        }

        [Fact]
        public void AUnitOfAnotherProductFamilyIsRefused()
        {
            _app.Disconnect();
            // A product family other than 0 must bring up the Unsupported Device dialog and leave
            // the unit unconnected.
            _app.Unit.ProductFamily = 1;
            try
            {
                _app.Run("tap BLEButton");
                Assert.True(_app.WaitFor(() => _app.Shows("dialog showing: Unsupported Device"), 15));
                Assert.False(_app.Unit.IsConnected);
                _app.Run("dialog OK");
            }
            finally
            {
                _app.Unit.ProductFamily = 0;
                _app.Connect();
            }
        }
    }
}
