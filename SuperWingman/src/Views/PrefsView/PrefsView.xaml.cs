/*
 * Runs the preferences panel: it restores display and monitoring options saved in
 * Application.Current.Properties into its switches, then writes each later change back to that
 * store and raises events that report the new choice. The constructor must wire handlers before
 * restoring values, and it subscribes to the MIDI controller, the connection view model and the
 * transport model so the panel follows their state. The file-transfer switch is driven both by the
 * user and by controller events, and it is only usable while version 7 features are enabled and
 * the transport is stopped. Connection type buttons mirror the view model's connection type and
 * set it on a background task.
 */
using SuperWingman.Models.Connection;
using System;
using System.Dynamic;
using System.Threading.Tasks;
using SuperWingman.ViewModels;
using SuperWingman.Utilities;
using SuperWingman.Graphics;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.MidiCommunication;
using Xamarin.Forms;
using SuperWingman.Models.TransportModel;
using SuperWingman.Views.TranportControls;
using SuperWingman.ViewModels.Routing;

namespace SuperWingman.Views.PrefsView
{
    public partial class PrefsView : ContentView
    {

        /// <summary>
        /// Both sends file-transfer requests and reports file-transfer mode changes back through
        /// HandleFileTransferModeChangeEvent, which the constructor subscribes to.
        /// </summary>
        MidiController _mc;
        private readonly ConnectionViewModel _ConnectionViewModel;
        private readonly IChannelSettingsModel _ChannelSettingsModel;
        private readonly RoutingViewModel _routingViewModel;
        private readonly ITransportModel _transportModel;

        // hiding stuff
        bool _trimsHidden;
        /// <summary>
        /// Each hide flag is true when its strip is hidden. All start false and are overwritten
        /// from stored properties in the constructor. The public *Enabled properties expose the
        /// inverse.
        /// </summary>
        bool _fadersHidden;
        bool _busFadersHidden;
        bool _outputFadersHidden;
        bool _muteHidden;
        /// <summary>
        /// Stays false until EnableVersion7Features(true) is called. While it is false,
        /// HandleTransportState leaves the file-transfer switch untouched.
        /// </summary>
        bool _v7FeaturesEnabled;

        public PrefsView(IChannelSettingsModel setM, ConnectionViewModel convm, ITransportModel transport, MidiController controller, RoutingViewModel routingViewModel)
        {
            InitializeComponent();

            _mc = controller;
            _mc.HandleFileTransferModeChangeEvent += OnFileTransferModeChange; 
            _ChannelSettingsModel = setM;
            _ConnectionViewModel = convm;

            // The version provider comes from the platform through DependencyService, so the label
            // text depends on a platform implementation of IAppVersionProvider.
            var versionProvider = DependencyService.Get<IAppVersionProvider>();
            Version.Text = $"SD-Remote Version: {versionProvider.AppVersion}";

            _ConnectionViewModel.DeviceModelUpdated += OnDeviceModelUpdated;
            _ConnectionViewModel.ConnectionTypeChanged += OnConnectionTypeChanged;
            _routingViewModel = routingViewModel;

            // Initialize button colors by type
            UpdateConnectionTypeButtons(_ConnectionViewModel.ConnectionType);


            // hide ConnectionType button on iOS until they sort out their bluetooth issues
            if                                            (Device.RuntimePlatform != Device.Android)
            {
                // This runs on every platform other than Android. The row heights are set to zero
                // so the hidden controls leave no empty gap.
                ConnectionTypeLabel.IsVisible = false;
                USBButton.IsEnabled = false;
                USBButton.IsVisible = false;
                BLEButton.IsEnabled = false;
                BLEButton.IsVisible = false;
                ConnectionLabelRow.Height = 0;
                BufferRow.Height = 0;
            }

            // setting preferences get stored on the mobile device so they will be remembered upon reopening the app
            if (Application.Current.Properties.ContainsKey(PropertyKeys.HideTrims))
            {
                // If the stored value is not a bool, the cast throws, the catch ignores it, and
                // the field keeps its default of false. The same pattern repeats for each stored
                // key below.
                try
                {
                    _trimsHidden = (bool)Application.Current.Properties[PropertyKeys.HideTrims];
                }
                catch (InvalidCastException)
                {

                }
            }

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

            // These switches are set before any Toggled handler is attached in this constructor.
            // Restoring them here therefore runs none of the handlers wired below.
            ChannelTrimSwitch.IsToggled = this._trimsHidden;
            HideFaderSwitch.IsToggled = this._fadersHidden;
            HideBusesSwitch.IsToggled = this._busFadersHidden;
            HideOutputsSwitch.IsToggled = this._outputFadersHidden;

            // These handlers are attached before the IsToggled assignments below. Restoring a
            // switch to true therefore raises Toggled, which recolours the thumb and pushes the
            // value into the model it controls.
            AutoAFLBusSwitch.Toggled += AutoAFLBusSwitch_Toggled;
            AutoPFLChannelSwitch.Toggled += AutoPFLChannelSwitch_Toggled;
            FileTransferModeSwitch.Toggled += FileTransferModeSwitch_Toggled;
            HideChannelMuteSwitch.Toggled += HideChannelMuteSwitch_Toggled;
            SingleRoutingGroupSwitch.Toggled += SingleRoutingGroupSwitch_Toggled;

            // The switch shows the opposite of the view model flag. For example,
            // AllowMultipleGroupsExpanded false turns the switch on.
            SingleRoutingGroupSwitch.IsToggled = !routingViewModel.AllowMultipleGroupsExpanded;

            // Initialize value
            if (Application.Current.Properties.ContainsKey(PropertyKeys.AutoAFLBus))
            {
                try
                {
                    // The setter writes to the channel settings model and saves only when the
                    // value differs from the model's current value. The switch is then set from
                    // the model two steps below.
                    AutoAFLBusSwitchToggled = (bool)Application.Current.Properties[PropertyKeys.AutoAFLBus];
                }
                catch (InvalidCastException)
                {

                }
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

            AutoAFLBusSwitch.IsToggled = setM.AutoAFLBus;
            AutoPFLChannelSwitch.IsToggled = setM.AutoPFLChannel;

            if (Application.Current.Properties.ContainsKey(PropertyKeys.ArmLock))
            {
                try
                {
                    // No outside code can have subscribed to UpdateArmok while the constructor is
                    // still running, so restoring the value here only stores and re-saves it.
                    ArmEnabled = (bool)Application.Current.Properties[PropertyKeys.ArmLock];
                }
                catch(InvalidCastException)
                {

                }
            }

            if (Application.Current.Properties.ContainsKey(PropertyKeys.HideChannelMute))
            {
                try
                {
                    _muteHidden = (bool)Application.Current.Properties[PropertyKeys.HideChannelMute];
                }
                catch (InvalidCastException)
                {

                }
            }
            HideChannelMuteSwitch.IsToggled = _muteHidden;
            _transportModel = transport;
            // _v7FeaturesEnabled is still false at this point, so this call changes nothing. The
            // file-transfer switch is first gated when EnableVersion7Features(true) runs.
            HandleTransportState(transport.TransportState);
            _transportModel.TransportStateChanged += OnTransportStateUpdated; 
        }

        private void OnTransportStateUpdated(object sender, TransportStatusArgs e)
        {
            HandleTransportState(e.TransportState);
        }

        private void HandleTransportState(TransportState state)
        {
            // For example, with version 7 features enabled, a stopped transport enables the switch
            // and any other state disables it.
            if (_v7FeaturesEnabled)
            {
                bool inStop = state.IsStopped();
                FileTransferModeSwitch.IsEnabled = inStop;
            }
        }

        /// <summary>
        /// Each getter inverts its hide flag, except ChannelMuteHidden, which reports the flag as
        /// it is.
        /// </summary>
        public bool FadersEnabled => !_fadersHidden;
        public bool BusFadersEnabled => !_busFadersHidden;
        public bool OutputFadersEnabled => !_outputFadersHidden;
        public bool ChannelMuteHidden => _muteHidden;

        /// <summary>
        /// A value of 0 turns the switch off, which raises FileTransferModeSwitch_Toggled with
        /// false and re-enables the switch. Any other value shows the mode as on and locks the
        /// switch.
        /// </summary>
        void OnFileTransferModeChange(object sender, byte enabled)
        {
            if (enabled == 0)
            {
                FileTransferModeSwitch.IsToggled = false;
                return;
            }

            // The handler is detached while the switch is turned on. Otherwise the handler would
            // send RequestFileTransferMode(1) back to the controller for a change that came from
            // it.
            FileTransferModeSwitch.Toggled -= FileTransferModeSwitch_Toggled;
            FileTransferModeSwitch.IsToggled = true;
            FileTransferModeSwitch.IsEnabled = false;
            FileTransferModeSwitch.Toggled += FileTransferModeSwitch_Toggled;
        }

        /// <summary>
        /// Storing e.Value goes through AutoAFLBusSwitchToggled, which updates the model and
        /// persists the choice. The thumb colour marks the on state.
        /// </summary>
        void AutoAFLBusSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            AutoAFLBusSwitchToggled = e.Value;
            if (e.Value) {
                AutoAFLBusSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                AutoAFLBusSwitch.ThumbColor = Color.White;
            }
        }

        void AutoPFLChannelSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            AutoPFLChannelSwitchToggled = e.Value;
            if (e.Value) {
                AutoPFLChannelSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                AutoPFLChannelSwitch.ThumbColor = Color.White;
            }
        }

        void SingleRoutingGroupSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // The view model flag is the inverse of the switch: on means only one routing group
            // may be expanded at a time.
            _routingViewModel.AllowMultipleGroupsExpanded = !e.Value;
            if (e.Value)
            {
                SingleRoutingGroupSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
               SingleRoutingGroupSwitch.ThumbColor = Color.White;
            }       
        }

        /// <summary>
        /// Turning the switch on sends the request and disables the switch, so the user cannot turn
        /// it off directly. Only OnFileTransferModeChange with 0, or EnableVersion7Features(false),
        /// turns it off again.
        /// </summary>
        void FileTransferModeSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (e.Value == true)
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

        public event EventHandler<bool> FaderButtonPressed;
        public event EventHandler<bool> BusFaderButtonPressed;
        public event EventHandler<bool> OutputFaderButtonPressed;    
        public event EventHandler<bool> ChannelMuteButtonPressed;

        public event EventHandler<bool> TrimsButtonPressed;
       
        /// <summary>
        /// The hidden flag is stored and the save is started before TrimsButtonPressed is raised,
        /// so subscribers see the updated state.
        /// </summary>
        void ChannelTrimSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            this._trimsHidden = e.Value;

            // save to persistent storage
            Application.Current.Properties[PropertyKeys.HideTrims] = this._trimsHidden;

            // SavePropertiesAsync is not awaited, so the handler returns before the save
            // completes.
            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            // Subscribers receive "shown" rather than "hidden". For example, switching trims to
            // hidden raises the event with false.
            TrimsButtonPressed?.Invoke(this, !_trimsHidden);
            if (e.Value) {
                ChannelTrimSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                ChannelTrimSwitch.ThumbColor = Color.White;
            }
        }

        void HideFaderSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            this._fadersHidden = e.Value;

            // save to persistent storage
            Application.Current.Properties[PropertyKeys.HideFaders] = this._fadersHidden;

            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            // Subscribers receive the inverse of the switch. For example, turning HideFaderSwitch
            // on raises FaderButtonPressed with false.
            FaderButtonPressed?.Invoke(this, !_fadersHidden);
            if (e.Value) {
                HideFaderSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                HideFaderSwitch.ThumbColor = Color.White;
            }
        }
      
        void HideBusFadersSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            this._busFadersHidden = e.Value;

            // save to persistent storage
            Application.Current.Properties[PropertyKeys.HideBusFaders] = this._busFadersHidden;

            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            BusFaderButtonPressed?.Invoke(this, !_busFadersHidden);
            if (e.Value) {
                HideBusesSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                HideBusesSwitch.ThumbColor = Color.White;
            }
        }

        void HideOutputFadersSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            this._outputFadersHidden = e.Value;

            // save to persistent storage
            Application.Current.Properties[PropertyKeys.HideOutputFaders] = this._outputFadersHidden;

            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            OutputFaderButtonPressed?.Invoke(this, !_outputFadersHidden);
            if (e.Value) {
                HideOutputsSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                HideOutputsSwitch.ThumbColor = Color.White;
            }
        }

        void HideChannelMuteSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            this._muteHidden = e.Value;

            // save to persistent storage
            Application.Current.Properties[PropertyKeys.HideChannelMute] = this._muteHidden;

            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            // Unlike the other hide handlers, this event carries the hidden flag itself. For
            // example, turning the switch on raises it with true.
            ChannelMuteButtonPressed?.Invoke(this, this._muteHidden);
            if (e.Value) {
                HideChannelMuteSwitch.ThumbColor = Art.TakeListDataLabel;
            } else {
                HideChannelMuteSwitch.ThumbColor = Color.White;
            }
        }

        /// <summary>
        /// Disabling first turns the file-transfer switch off, which runs its Toggled handler. That
        /// handler re-enables the switch, which the step below then disables again.
        /// </summary>
        public void EnableVersion7Features(bool enable)
        {
            if(!enable)
            {
                FileTransferModeSwitch.IsToggled = false;
            }
            HideFaderSwitch.IsEnabled = enable;
            HideBusesSwitch.IsEnabled = enable;
            HideOutputsSwitch.IsEnabled = enable;
            HideChannelMuteSwitch.IsEnabled = enable;
            _v7FeaturesEnabled = enable;
            if (!_v7FeaturesEnabled)
            {
                // This must come after the IsToggled change above, because that change's handler
                // sets IsEnabled to true.
                FileTransferModeSwitch.IsEnabled = false;
            } else
            {
                // Re-enabling applies the current transport state at once, so the switch is usable
                // only if the transport is already stopped.
                HandleTransportState(_transportModel.TransportState);
            }
        }

        /// <summary>
        /// The setter acts only on a real change: it raises UpdateArmok and then persists the new
        /// value under the ArmLock key.
        /// </summary>
        public bool ArmEnabled
        {
            get => _ArmEnabled;
            set
            {
                if (value != _ArmEnabled)
                {
                    _ArmEnabled = value;
                    UpdateArmok?.Invoke(this, new LockStatusArgs(_ArmEnabled));
                    Application.Current.Properties[PropertyKeys.ArmLock] = _ArmEnabled;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();
                }
            }
        }
        /// <summary>
        /// This follows the same pattern as ArmEnabled: on a change it raises UpdateTranok and
        /// persists the value under the TranLock key.
        /// </summary>
        public bool TransportEnabled
        {
            get => _TransportEnabled;
            set
            {
                if (value != _TransportEnabled)
                {
                    _TransportEnabled = value;
                    UpdateTranok?.Invoke(this, new LockStatusArgs(_TransportEnabled));
                    Application.Current.Properties[PropertyKeys.TranLock] = _TransportEnabled;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// The value lives in the channel settings model rather than in this view. Writing the same
        /// value again neither stores nor saves anything.
        /// </summary>
        public bool AutoAFLBusSwitchToggled
        {
            get => _ChannelSettingsModel.AutoAFLBus;
            set
            {
                if (value != _ChannelSettingsModel.AutoAFLBus)
                {
                    _ChannelSettingsModel.AutoAFLBus = value;
                    Application.Current.Properties[PropertyKeys.AutoAFLBus] = _ChannelSettingsModel.AutoAFLBus;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();
                }
            }
        }

        public bool AutoPFLChannelSwitchToggled
        {
            get => _ChannelSettingsModel.AutoPFLChannel;
            set
            {
                if (value != _ChannelSettingsModel.AutoPFLChannel)
                {
                    _ChannelSettingsModel.AutoPFLChannel = value;
                    Application.Current.Properties[PropertyKeys.AutoPFLChannel] = _ChannelSettingsModel.AutoPFLChannel;
                    Xamarin.Forms.Application.Current.SavePropertiesAsync();
                }
            }
        }
        public event EventHandler<LockStatusArgs> UpdateArmok;
        /// <summary>
        /// Each call inverts ArmEnabled, so every release flips the lock, raises UpdateArmok and
        /// saves the new value.
        /// </summary>
        public void ArmokReleased(object sender, EventArgs args)
        {
            ArmEnabled = !ArmEnabled;
        }


        public event EventHandler<LockStatusArgs> UpdateTranok;

        void OnDeviceModelUpdated(object sender, EventArgs args)
        {

        }

        private bool _ArmEnabled;

        private bool _TransportEnabled;
        void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            UpdateConnectionTypeButtons(_ConnectionViewModel.ConnectionType);
        }

        /// <summary>
        /// Only Bluetooth highlights the BLE button. Every other connection type highlights the USB
        /// button.
        /// </summary>
        void UpdateConnectionTypeButtons(ConnectionType type)
        {
            if (type == ConnectionType.Bluetooth)
            {
                USBButton.BackgroundColor = Color.White;
                USBButton.TextColor = Color.Black;
                BLEButton.BackgroundColor = Color.Blue;
                BLEButton.TextColor = Color.White;
            } else
            {
                BLEButton.BackgroundColor = Color.White;
                BLEButton.TextColor = Color.Black;
                USBButton.BackgroundColor = Color.Blue;
                USBButton.TextColor = Color.White;
            }
        }

        void USBButtonReleased(object sender, EventArgs e)
        {
            // Nothing happens if USB is already selected. Otherwise the buttons are recoloured at
            // once, before the view model has changed.
            if (_ConnectionViewModel.ConnectionType != ConnectionType.USB) {
                UpdateConnectionTypeButtons(ConnectionType.USB);
                SetConnectionTypeAsync(ConnectionType.USB);
            }
        }

        void BLEButtonReleased(object sender, EventArgs e)
        {
            if (_ConnectionViewModel.ConnectionType != ConnectionType.Bluetooth)
            {
                UpdateConnectionTypeButtons(ConnectionType.Bluetooth);
                SetConnectionTypeAsync(ConnectionType.Bluetooth);
            }
        }

        private void SetConnectionTypeAsync(ConnectionType type)
        {
            // The setter runs on a thread-pool task that is not awaited, so the method returns
            // before the connection type changes. If the view model then raises
            // ConnectionTypeChanged, OnConnectionTypeChanged repaints the buttons from its value.
            Task.Run(() => _ConnectionViewModel.ConnectionType = type);
        }
    }
}
