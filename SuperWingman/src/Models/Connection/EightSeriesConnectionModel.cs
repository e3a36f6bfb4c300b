/*
 * Adapts a MidiController for the connection screens. It forwards the controller's events as its
 * own, re-raising most of them with itself as sender. It passes user actions (device selection,
 * identify, scan restart, password entry or cancel, USB choice) back to the controller. Device
 * state such as protocol version, model, plugins and connection status is read straight from the
 * controller; the only state kept here is whether to save the password. Password entry hashes the
 * text with SHA-1, sends the digest and can store it keyed by the connected device's serial.
 */
using SuperWingman.MidiCommunication;
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SuperWingman.Models.Connection
{
    public class EightSeriesConnectionModel : IConnectionModel
    {
        public const string SCORPIO_MODEL_STRING = "Scorpio";
        public const string _883_MODEL_STRING = "833";
        public const string _888_MODEL_STRING = "888";

        private readonly MidiController _MidiComm;
        /// <summary>
        /// Set by the save-password switch and false until toggled.
        /// </summary>
        private bool _ShouldSavePassword;

        #region Public Interface
        public EightSeriesConnectionModel(MidiController m)
        {
            _MidiComm = m;

            _MidiComm.ConnectionStatusUpdated += OnConnectionStatusUpdated;
            _MidiComm.ProtocolVersionChanged += OnProtocolVersionChanged;
            _MidiComm.Version7FeaturesSupportedChanged += OnVersion7FeaturesSupportedChanged;
            _MidiComm.FalseTakeSupportedChanged += OnFalseTakeSupportedChanged;
            _MidiComm.DeviceModelUpdated += OnDeviceModelUpdated;
            _MidiComm.ShowDeviceList += OnShowDeviceList;
            _MidiComm.HideDeviceList += OnHideDeviceList;
            _MidiComm.ShowPasswordScreen += OnShowPasswordScreen;
            _MidiComm.HidePasswordScreen += OnHidePasswordScreen;
            _MidiComm.PasswordFailed += OnPasswordFailed;
            _MidiComm.EnableList += OnEnableDeviceList;
            _MidiComm.ConnectionTypeChanged += OnConnectionTypeChanged; 

            // Binds SendConnectionEvent to the controller's handler, so OnConnectionButtonPressed
            // reaches the controller with this model as sender.
            SendConnectionEvent += _MidiComm.OnConnectionButtonPressed;
        }
        public event EventHandler PasswordFailed;
        /// <summary>
        /// Passes the controller's original sender through, unlike most forwarders here, which
        /// substitute this model. The event is invoked without a null check, so a handler must be
        /// attached before a password can fail.
        /// </summary>
        private void OnPasswordFailed(object sender, EventArgs e)
        {
            PasswordFailed(sender, e);
        }

        /// <summary>
        /// Only a sender that is an EightSeriesMidiDeviceInfo opens a BLE device; any other sender
        /// is ignored.
        /// </summary>
        public void OnMidiDeviceSelected(object sender, EventArgs args)
        {
            if (sender is EightSeriesMidiDeviceInfo selection)
            {
                _MidiComm.OpenBLEMidiDevice(selection, true);
            }
        }
        public ObservableCollection<EightSeriesMidiDeviceInfo> MidiDevices
        {
            get => _MidiComm.MidiDevices;
        }
        public event EventHandler ShowDeviceList;
        public event EventHandler HideDeviceList; 
        public event EventHandler EnableList;
       

        public bool IsBluetoothScanning { get => _MidiComm.IsBluetoothScanning; }

        public void OnEnableDeviceList(object sender, EventArgs eventArgs)
        {
            EnableList(this, eventArgs);
        }

        /// <summary>
        /// Cancelling only stops the BLE scan; this method does not hide the list.
        /// </summary>
        public void OnDeviceListcanel(object sender, EventArgs e)
        {
            _MidiComm.StopBLEScan();
        }
        
        /// <summary>
        /// Also raises EnableList, so the list is shown and enabled in one step; both events need
        /// subscribers when this runs.
        /// </summary>
        private void OnShowDeviceList(object sender, EventArgs e)
        {
            ShowDeviceList(this, e);
            EnableList(this, e);
        }
        private void OnHideDeviceList(object sender, EventArgs e)
        {
            HideDeviceList(this, e);
        }

        private void OnProtocolVersionChanged(object sender, EventArgs e)
        {
            ProtocolVersionChanged(this, e);
        }
        /// <summary>
        /// These two use null-conditional invocation, so they run even with no subscribers.
        /// </summary>
        private void OnVersion7FeaturesSupportedChanged(object sender, EventArgs e)
        {
            Version7FeaturesSupportChanged?.Invoke(this, e);
        }
        private void OnFalseTakeSupportedChanged(object sender, bool supported)
        {
            FalseTakeSupportChanged?.Invoke(this, supported);
        }
        public event EventHandler ProtocolVersionChanged;
        public event EventHandler Version7FeaturesSupportChanged;
        public event EventHandler<bool> FalseTakeSupportChanged;
        public uint ProtocolVersion
        {
            get => _MidiComm.ProtocolVersion;
        }
        public ModelID DeviceModel { get => _MidiComm.Model; }
        public event EventHandler DeviceModelUpdated;
        public void OnDeviceModelUpdated(object sender, EventArgs args)
        {
            DeviceModelUpdated(this, args);
        }

        public PluginIDs DevicePlugins { get => _MidiComm.PluginIDs; }

        public void OnConnectionStatusUpdated(object sender, ConnectStatusArgs args)
        {
            ConnectionStatusChanged(this, args);
        }
        public event EventHandler<ConnectStatusArgs> ConnectionStatusChanged;

        /// <summary>
        /// Re-raised through SendConnectionEvent, which the constructor bound to the controller.
        /// </summary>
        public void OnConnectionButtonPressed(Object sender, EventArgs args)
        {
            SendConnectionEvent(this, args);
        }
        public event EventHandler SendConnectionEvent;
        public event EventHandler ShowPasswordScreen;
        public event EventHandler HidePasswordScreen;

        private void OnShowPasswordScreen(object sender, EventArgs args)
        {
            ShowPasswordScreen(this, args);
        }
        /// <summary>
        /// A sender that is not an EightSeriesMidiDeviceInfo reaches the controller as null.
        /// </summary>
        public void OnIdentifyDevice(object sender, EventArgs e)
        {
            _MidiComm.BeginIdentifyBLEDevice(sender as EightSeriesMidiDeviceInfo);
        }

        #region State console properties
        public void RestartScan()
        {
            _MidiComm.RestartScan();
        }
        public ConnectionStatus ConnectionStatus
        {
            get => _MidiComm.AppConnectionStatus;
        }
        public bool Version7FeaturesSupported
        {
            get => _MidiComm.Version7FeaturesSupported;
        }
        public bool FalseTakeSupported
        {
            get => _MidiComm.FalseTakeSupported;
        }
        #endregion

        #region Password enter screen

        /// <summary>
        /// The pending password is cancelled before scanning restarts. ShowDeviceList is then
        /// raised directly, so EnableList is not raised as it is in OnShowDeviceList.
        /// </summary>
        public void OnPasswordCancelled(object sender, EventArgs e)
        {
            _MidiComm.CancelPassword();
            _MidiComm.RestartScan();
            ShowDeviceList(this, new EventArgs());
        }
        /// <summary>
        /// The password text arrives as the sender, and a non-string sender does nothing. An empty
        /// string still hashes to a 20-byte digest that is sent.
        /// </summary>
        public void OnPasswordEntered(Object sender, EventArgs e)
        {
            String passwordString = sender as String;

            if (passwordString != null)
            {
                if (string.IsNullOrEmpty(passwordString))
                    passwordString = String.Empty;

                byte[] hashBytes = new byte[20];

                using (SHA1 sha1 = SHA1.Create())
                {
                    hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(passwordString));
                }

                // The digest is sent before saving. When the switch is on, it is stored as Base64
                // under the connected BLE serial, and Wait() blocks until the write finishes.
                _MidiComm.SendPassword(hashBytes, false);

                // save the password if the user wants to
                if (_ShouldSavePassword)
                    SecureStorage.SetAsync(_MidiComm.ConnectedBLESerial, Convert.ToBase64String(hashBytes)).Wait();
            }
            return;
        }
        public void OnHidePasswordScreen(object sender, EventArgs args)
        {
            HidePasswordScreen(this, args);
        }
        /// <summary>
        /// Only read the next time a password is entered.
        /// </summary>
        public void OnPasswordSwitchToggled(object sender, ToggledEventArgs e)
        {
            _ShouldSavePassword = e.Value;
        }
        #endregion

        #region Connection type selection screen
        /// <summary>
        /// Only sets the controller's ConnectionType. This model raises ConnectionTypeChanged only
        /// when the controller reports the change.
        /// </summary>
        public void OnConnectUSB(object sender, EventArgs args)
        {
            ConnectionType = ConnectionType.USB;
        }
        public ConnectionType ConnectionType { get => _MidiComm.ConnectionType; set => _MidiComm.ConnectionType = value; }

        private void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            ConnectionTypeChanged(this, e);
        }
        /// <summary>
        /// The empty default delegate lets OnConnectionTypeChanged raise this event with no
        /// subscribers.
        /// </summary>
        public event EventHandler ConnectionTypeChanged = delegate { };
        #endregion
    }
    #endregion
}
