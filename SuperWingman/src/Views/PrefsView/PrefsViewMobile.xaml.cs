/*
 * Shows the app's preference switches, fills them from values saved in
 * Application.Current.Properties when built, and writes most changes back through
 * SavePropertiesAsync. The fader-hiding switches raise events that carry the "shown" sense, the
 * inverse of the stored "hidden" flag. The arm and transport lock properties raise UpdateArmok and
 * UpdateTranok. The file-transfer switch asks the MidiController for file transfer mode and
 * follows the controller's replies and the transport state, but only while version 7 features are
 * on. The connection-type buttons repaint at once and set the ConnectionViewModel's type on a
 * background task, and that model's change event repaints them again on the main thread.
 */
using SuperWingman.Graphics;
using SuperWingman.MidiCommunication;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.Connection;
using SuperWingman.Models.TransportModel;
using SuperWingman.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Utilities;
using SuperWingman.Views.TranportControls;

namespace SuperWingman.Views.PrefsView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrefsViewMobile : ContentView
    {
        /// <summary>
        /// Controller used to request file transfer mode; the constructor subscribes to its
        /// mode-change event.
        /// </summary>
        private MidiController _mc;
        private readonly ConnectionViewModel _ConnectionViewModel;
        private readonly IChannelSettingsModel _ChannelSettingsModel;
        private readonly ITransportModel _transportModel;

        /// <summary>
        /// Each of these three flags holds the "hidden" sense and stays false (faders shown) when
        /// no saved value exists.
        /// </summary>
        private bool _fadersHidden = false;
        private bool _busFadersHidden = false;
        private bool _outputFadersHidden = false;
        /// <summary>
        /// Stays false until EnableVersion7Features(true), so transport state cannot enable the
        /// file-transfer switch before then.
        /// </summary>
        private bool _v7FeaturesEnabled = false;

        public PrefsViewMobile(IChannelSettingsModel setM, ConnectionViewModel convm, ITransportModel transport, MidiController controller)
        {
            InitializeComponent();
            _mc = controller;
            _mc.HandleFileTransferModeChangeEvent += OnFileTransferModeChange;
            _ChannelSettingsModel = setM;
            _ConnectionViewModel = convm;

            IAppVersionProvider appVersion = DependencyService.Get<IAppVersionProvider>();
            lblVersion.Text = appVersion.AppVersion;

            _ConnectionViewModel.DeviceModelUpdated += OnDeviceModelUpdated;
            _ConnectionViewModel.ConnectionTypeChanged += OnConnectionTypeChanged;
            // Paints the buttons from the current type, because the change event only fires on
            // later changes.
            UpdateConnectionTypeButtons(_ConnectionViewModel.ConnectionType);

            // The connection grid stays visible only when both checks pass: the platform is
            // Android and the device is a tablet.
            if (Device.RuntimePlatform != "Android")
            {
                grdConnectionType.IsVisible = false;
            }
            if (Device.Idiom != TargetIdiom.Tablet)
            {
                grdConnectionType.IsVisible = false;
            }

            // These handlers are attached before the saved values are restored, so the IsToggled
            // assignments below run them whenever a value differs from the switch's current state.
            // For example, a saved HideFaders of true turns the switch on, and
            // HideFaderSwitch_Toggled then stores the same value, saves it and paints the thumb.
            HideFaderSwitch.Toggled += HideFaderSwitch_Toggled;
            HideBusesSwitch.Toggled += HideBusFadersSwitch_Toggled;
            HideOutputsSwitch.Toggled += HideOutputFadersSwitch_Toggled;
            AutoAFLBusSwitch.Toggled += AutoAFLBusSwitch_Toggled;
            AutoPFLChannelSwitch.Toggled += AutoPFLChannelSwitch_Toggled;
            FileTransferModeSwitch.Toggled += FileTransferModeSwitch_Toggled;

            // With no saved key the option defaults to true. A saved value that is not a bool
            // throws InvalidCastException, which is swallowed, leaving the model's current value.
            // The setter changes the model and saves only when the value differs.
            if (Application.Current.Properties.ContainsKey(PropertyKeys.AutoAFLBus))
            {
                try
                {
                    AutoAFLBusSwitchToggled = (bool)Application.Current.Properties[PropertyKeys.AutoAFLBus];
                }
                catch (InvalidCastException)
                {

                }
            }
            else
            {
                AutoAFLBusSwitchToggled = true;
            }

            if (Application.Current.Properties.ContainsKey(PropertyKeys.AutoPFLChannel))
            {
                try
                {
                    AutoPFLChannelSwitchToggled = (bool)Application.Current.Properties[PropertyKeys.AutoPFLChannel];
                }
                catch (InvalidCastException)
                {

                }
            }
            else
            {
                AutoPFLChannelSwitchToggled = true;
            }

            // The switches take the model's values after the restore; any change runs the Toggled
            // handler only to recolour the thumb, since the model already matches.
            AutoAFLBusSwitch.IsToggled = setM.AutoAFLBus;
            AutoPFLChannelSwitch.IsToggled = setM.AutoPFLChannel;

            if (Application.Current.Properties.ContainsKey(PropertyKeys.HideFaders))
            {
                try
                {
                    _fadersHidden = (bool)Application.Current.Properties[PropertyKeys.HideFaders];
                }
                catch (InvalidCastException)
                {
                }
            }
            if (Application.Current.Properties.ContainsKey(PropertyKeys.HideBusFaders))
            {
                try
                {
                    _busFadersHidden = (bool)Application.Current.Properties[PropertyKeys.HideBusFaders];
                }
                catch (InvalidCastException)
                {
                }
            }
            if (Application.Current.Properties.ContainsKey(PropertyKeys.HideOutputFaders))
            {
                try
                {
                    _outputFadersHidden = (bool)Application.Current.Properties[PropertyKeys.HideOutputFaders];
                }
                catch (InvalidCastException)
                {
                }
            }
            HideFaderSwitch.IsToggled = _fadersHidden;
            HideBusesSwitch.IsToggled = _busFadersHidden;
            HideOutputsSwitch.IsToggled = _outputFadersHidden;

            // A missing lock key leaves the field default (_ArmEnabled false, _TranEnabled true).
            if (Application.Current.Properties.ContainsKey(PropertyKeys.ArmLock))
            {
                try
                {
                    ArmEnabled = (bool)Application.Current.Properties[PropertyKeys.ArmLock];
                }
                catch (InvalidCastException)
                {
                }
            }
            if (Application.Current.Properties.ContainsKey(PropertyKeys.TranLock))
            {
                try
                {
                    TranEnabled = (bool)Application.Current.Properties[PropertyKeys.TranLock];
                }
                catch (InvalidCastException)
                {
                }
            }
            // The switch shows the inverse of ArmEnabled. The handler is detached while it is set
            // so the restore cannot flip the flag through ArmokReleased. For example, ArmEnabled
            // false turns the switch on, and a later user toggle flips ArmEnabled to true.
            ArmLockSwitch.Toggled -= ArmokReleased;
            ArmLockSwitch.IsToggled = !ArmEnabled;
            ArmLockSwitch.Toggled += ArmokReleased;

            TranLockSwitch.Toggled -= TranokReleased;
            TranLockSwitch.IsToggled = !TranEnabled;
            TranLockSwitch.Toggled += TranokReleased;

            _transportModel = transport;
            // Has no effect here, because _v7FeaturesEnabled is still false during construction.
            HandleTransportState(transport.TransportState);
            _transportModel.TransportStateChanged += OnTransportStateUpdated;
        }

        private void OnTransportStateUpdated(object sender, TransportStatusArgs e)
        {
            HandleTransportState(e.TransportState);
        }

        /// <summary>
        /// While version 7 features are on, the file-transfer switch can be used only when the
        /// transport is stopped; otherwise its enabled state is left as it is.
        /// </summary>
        private void HandleTransportState(TransportState state)
        {
            if (_v7FeaturesEnabled)
            {
                bool stopped = state.IsStopped();
                FileTransferModeSwitch.IsEnabled = stopped;
            }
        }

        /// <summary>
        /// Each value is the inverse of its hidden flag, matching the values the fader events
        /// carry.
        /// </summary>
        public bool FadersEnabled { get { return !_fadersHidden; } }
        public bool BusFadersEnabled { get { return !_busFadersHidden; } }
        public bool OutputFadersEnabled { get { return !_outputFadersHidden; } }

        /// <summary>
        /// A value of 0 turns the switch off, which runs FileTransferModeSwitch_Toggled and enables
        /// the switch again. Any other value turns it on with the handler detached, so no second
        /// request goes to the controller, and keeps it disabled.
        /// </summary>
        private void OnFileTransferModeChange(object sender, byte enabled)
        {
            if (enabled == 0)
            {   //Special case: If the microphones is in file transfer mode, and you disconnect from within the app.
                //  You'll have to actually reboot the micropohone to exit out. By deactivating the switch here,
                //  It will alow the user to click it and exit the file transfer mode
                FileTransferModeSwitch.IsToggled = false;
                return;
            }

            FileTransferModeSwitch.Toggled -= FileTransferModeSwitch_Toggled;
            FileTransferModeSwitch.IsToggled = true;
            FileTransferModeSwitch.IsEnabled = false;
            FileTransferModeSwitch.Toggled += FileTransferModeSwitch_Toggled;
        }

        /// <summary>
        /// Stores the choice through AutoAFLBusSwitchToggled, which saves it, and marks the on
        /// state with the highlight thumb colour.
        /// </summary>
        private void AutoAFLBusSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            AutoAFLBusSwitchToggled = e.Value;

            if (e.Value)
            {
                AutoAFLBusSwitch.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                AutoAFLBusSwitch.ThumbColor = Color.White;
            }
        }

        /// <summary>
        /// Same pattern as the AFL bus switch, for the channel PFL option.
        /// </summary>
        private void AutoPFLChannelSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            AutoPFLChannelSwitchToggled = e.Value;

            if (e.Value)
            {
                AutoPFLChannelSwitch.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                AutoPFLChannelSwitch.ThumbColor = Color.White;
            }
        }

        /// <summary>
        /// Turning the switch on sends request 1 and disables the switch, so the user cannot turn
        /// it off. After that, only a 0 from the controller or EnableVersion7Features(false) turns
        /// it off. Turning it off only enables the switch again and resets the thumb colour.
        /// </summary>
        private void FileTransferModeSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value)
            {
                _mc.RequestFileTransferMode(1);
                FileTransferModeSwitch.IsEnabled = false;
                FileTransferModeSwitch.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                FileTransferModeSwitch.IsEnabled = true;
                FileTransferModeSwitch.ThumbColor = Color.White;
            }
        }

        //hide faders event
        public event EventHandler<bool> FaderButtonPressed;
        /// <summary>
        /// All three events carry true when that group of faders should be shown.
        /// </summary>
        public event EventHandler<bool> BusFaderButtonPressed;
        public event EventHandler<bool> OutputFaderButtonPressed;

        /// <summary>
        /// Stores and saves the hidden flag, then raises the event with its inverse; for example,
        /// switch on gives hidden true and the event carries false. The save is not awaited.
        /// </summary>
        private void HideFaderSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            _fadersHidden = e.Value;
            Application.Current.Properties[PropertyKeys.HideFaders] = _fadersHidden;
            Application.Current.SavePropertiesAsync();
            FaderButtonPressed?.Invoke(this, !_fadersHidden);
            if (e.Value)
            {
                HideFaderSwitch.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                HideFaderSwitch.ThumbColor = Color.White;
            }
        }

        /// <summary>
        /// Same sequence as HideFaderSwitch_Toggled, for bus faders.
        /// </summary>
        private void HideBusFadersSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            _busFadersHidden = e.Value;
            Application.Current.Properties[PropertyKeys.HideBusFaders] = _busFadersHidden;
            Application.Current.SavePropertiesAsync();
            BusFaderButtonPressed?.Invoke(this, !_busFadersHidden);
            if (e.Value)
            {
                HideBusesSwitch.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                HideBusesSwitch.ThumbColor = Color.White;
            }
        }

        /// <summary>
        /// Same sequence as HideFaderSwitch_Toggled, for output faders.
        /// </summary>
        private void HideOutputFadersSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            _outputFadersHidden = e.Value;
            Application.Current.Properties[PropertyKeys.HideOutputFaders] = _outputFadersHidden;
            Application.Current.SavePropertiesAsync();
            OutputFaderButtonPressed?.Invoke(this, !_outputFadersHidden);
            if (e.Value)
            {
                HideOutputsSwitch.ThumbColor = Art.TakeListDataLabel;
            }
            else
            {
                HideOutputsSwitch.ThumbColor = Color.White;
            }
        }

        /// <summary>
        /// On disable, the file-transfer switch is turned off first, and its handler enables it
        /// again. The IsEnabled = false further down then overrides that, so the order matters. On
        /// enable, the switch's enabled state comes from the current transport state.
        /// </summary>
        public void EnableVersion7Features(bool enable)
        {
            if (!enable)
                FileTransferModeSwitch.IsToggled = false;

            // The three hide switches can be used only while version 7 features are on; their
            // saved values stay as they are.
            HideFaderSwitch.IsEnabled = enable;
            HideBusesSwitch.IsEnabled = enable;
            HideOutputsSwitch.IsEnabled = enable;

            _v7FeaturesEnabled = enable;
            if (!_v7FeaturesEnabled)
                FileTransferModeSwitch.IsEnabled = false;
            else
                HandleTransportState(_transportModel.TransportState);
        }

        //UI lock logic----------------------------------------------------------------

        public bool ArmEnabled
        {
            get
            {
                return _ArmEnabled;
            }
            set
            {
                // Only an actual change raises UpdateArmok and saves, so setting the same value
                // again does nothing.
                if (value != _ArmEnabled)
                {
                    _ArmEnabled = value;
                    UpdateArmok?.Invoke(this, new LockStatusArgs(_ArmEnabled));
                    Application.Current.Properties[PropertyKeys.ArmLock] = _ArmEnabled;
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        public bool TranEnabled
        {
            get
            {
                return _TranEnabled;
            }
            set
            {
                // Same rule as ArmEnabled: only a change raises UpdateTranok and saves.
                if (value != _TranEnabled)
                {
                    _TranEnabled = value;
                    UpdateTranok?.Invoke(this, new LockStatusArgs(_TranEnabled));
                    Application.Current.Properties[PropertyKeys.TranLock] = _TranEnabled;
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// Has no backing field; reads and writes go straight to the channel settings model, and
        /// only a change is saved.
        /// </summary>
        public bool AutoAFLBusSwitchToggled
        {
            get
            {
                return _ChannelSettingsModel.AutoAFLBus;
            }
            set
            {
                if (value != _ChannelSettingsModel.AutoAFLBus)
                {
                    _ChannelSettingsModel.AutoAFLBus = value;

                    Application.Current.Properties[PropertyKeys.AutoAFLBus] = _ChannelSettingsModel.AutoAFLBus;
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// Same as AutoAFLBusSwitchToggled, backed by the model's AutoPFLChannel.
        /// </summary>
        public bool AutoPFLChannelSwitchToggled
        {
            get
            {
                return _ChannelSettingsModel.AutoPFLChannel;
            }
            set
            {
                if (value != _ChannelSettingsModel.AutoPFLChannel)
                {
                    _ChannelSettingsModel.AutoPFLChannel = value;

                    Application.Current.Properties[PropertyKeys.AutoPFLChannel] = _ChannelSettingsModel.AutoPFLChannel;
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// These defaults apply when no lock value has been saved.
        /// </summary>
        private bool _ArmEnabled = false;
        private bool _TranEnabled = true;

        /// <summary>
        /// Event for Meter Arm lock changes.
        /// Other parts of the app can subscribe to this event to be notified
        /// about changes to the Meter Arm lock.
        /// </summary>
        public event EventHandler<LockStatusArgs> UpdateArmok;
        /// <summary>
        /// Click handler for ArmLock
        /// </summary>
        public void ArmokReleased(object sender, EventArgs args)
        {
            //Change state
            ArmEnabled = !ArmEnabled;
        }
        /// <summary>
        /// This function returns ArmLock item state
        /// </summary>
        public bool ArmokStatus()
        {
            // Returns the same value as the ArmEnabled property.
            return ArmEnabled;
        }

        /// <summary>
        /// Event for Meter Transport lock changes.
        /// Other parts of the app can subscribe to this event to be notified
        /// about changes to the Meter Transport lock.
        /// </summary>
        public event EventHandler<LockStatusArgs> UpdateTranok;
        /// <summary>
        /// Click handler for TranLock
        /// </summary>
        public void TranokReleased(object sender, EventArgs args)
        {
            //Change state
            TranEnabled = !TranEnabled;
        }
        /// <summary>
        /// This function returns TranLock item state
        /// </summary>
        public bool TranokStatus()
        {
            // Returns the same value as the TranEnabled property.
            return TranEnabled;
        }

        //Connection Type Buttons

        private void OnDeviceModelUpdated(object sender, EventArgs args)
        {

        }

        /// <summary>
        /// The change can come from the background task in SetConnectionTypeAsync, so the repaint
        /// is sent to the main thread.
        /// </summary>
        private void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => UpdateConnectionTypeButtons(_ConnectionViewModel.ConnectionType));
        }

        /// <summary>
        /// The selected button gets a blue background with white text and the other button gets
        /// white with black text. Any type other than Bluetooth is painted as USB.
        /// </summary>
        private void UpdateConnectionTypeButtons(ConnectionType type)
        {
            if (type == ConnectionType.Bluetooth)
            {
                USBButton.SetValue(BackgroundColorProperty, Color.White);
                USBButton.SetValue(Button.TextColorProperty, Color.Black);
                BLEButton.SetValue(BackgroundColorProperty, Color.Blue);
                BLEButton.SetValue(Button.TextColorProperty, Color.White);
            }
            else
            {
                BLEButton.SetValue(BackgroundColorProperty, Color.White);
                BLEButton.SetValue(Button.TextColorProperty, Color.Black);
                USBButton.SetValue(BackgroundColorProperty, Color.Blue);
                USBButton.SetValue(Button.TextColorProperty, Color.White);
            }
        }

        /// <summary>
        /// Clicks on the type already selected do nothing. Otherwise the buttons repaint at once,
        /// before the background assignment finishes.
        /// </summary>
        private void USBButtonReleased(object sender, EventArgs e)
        {
            if (_ConnectionViewModel.ConnectionType != ConnectionType.USB)
            {
                UpdateConnectionTypeButtons(ConnectionType.USB);
                SetConnectionTypeAsync(ConnectionType.USB);
            }
        }

        /// <summary>
        /// Same as USBButtonReleased, for Bluetooth.
        /// </summary>
        private void BLEButtonReleased(object sender, EventArgs e)
        {
            if (_ConnectionViewModel.ConnectionType != ConnectionType.Bluetooth)
            {
                UpdateConnectionTypeButtons(ConnectionType.Bluetooth);
                SetConnectionTypeAsync(ConnectionType.Bluetooth);
            }
        }

        private void SetConnectionTypeAsync(ConnectionType type)
        {
            // The property setter runs on a thread-pool task that is not awaited, so this method
            // returns before the type is set.
            Task.Run(() =>
            {
                return _ConnectionViewModel.ConnectionType = type;
            });
        }
    }
}
