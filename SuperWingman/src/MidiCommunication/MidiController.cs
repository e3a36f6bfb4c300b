/*
 * Drives a MIDI link to a recorder over Bluetooth LE or USB, runs the connection handshake, turns
 * UI edits into MIDI channel and SysEx messages, and turns incoming device messages into
 * main-thread events. A BLE scan fills MidiDevices. Choosing a device opens it through the shared
 * IMidiAccess, whose StateChanged Add and Open notifications lead to OpenBleMidi and then
 * SendDeviceInfoRequest. Incoming bytes pass through MidiFramer and a handler chain whose sinks
 * call back into the On... methods here; OnDeviceInfoReceived validates the unit and sends a
 * connection request, and OnConnectionConfirmation marks the link Connected. All outgoing traffic
 * goes through SendPacket under portLock, a nested thread coalesces trim and delay edits, and
 * timers run the keep-alive, device-list purging and the connection and reconnection timeouts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BluetoothLE.Core.Events;
using Commons.Music.Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperWingman.Bluetooth;
using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.Connection;
using SuperWingman.Models.DigitalOutputs;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.Timecode;
using SuperWingman.Models.TransportModel;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.Meters;
using SuperWingman.MidiCommunication.MidiMessageHandlers;
using SuperWingman.USBDetection;
using SuperWingman.Utilities;
using SuperWingman.Views;
using SuperWingman.Views.MetaDataBar;
using SuperWingman.Views.TakeListView;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SuperWingman.MidiCommunication
{
    public class MidiController : IMidiOutputPort
    {
        /// <summary>
        /// Cancelled and replaced with a fresh source on every status change in
        /// SetConnectionStatus, so anything holding the previous token sees cancellation when the
        /// link state moves.
        /// </summary>
        CancellationTokenSource TokenSource;
		/// <summary>
		/// Created stopped. OpenBleMidi starts it with a zero due time once BLE ports open, and
		/// CloseMidiPorts stops it again, so keep-alives go out only while a BLE link is open.
		/// </summary>
		private readonly Timer BLEKeepAliveTimer;
		private const int KeepAlivePeriodMS = 300;

        /// <summary>
        /// Used by CancelPassword as the pause between ending the link and closing the ports a
        /// second time.
        /// </summary>
        private const int BLEDeviceListPeriodMS = 1000;

		/// <summary>
		/// Passed as the only service filter to StartScanningForDevices, so the scan reports only
		/// devices that advertise this profile.
		/// </summary>
		const string BleTargetProfileID = "03b80e5a-ede8-4b33-a751-6ce34ec4c700";

		/// <summary>
		/// One-shot timer armed while a lost BLE link is being looked for; when it expires,
		/// ReconnectTimeout gives up. It is disposed once device info arrives or the status reaches
		/// Connected.
		/// </summary>
		Timer _reconnectionTimeout;
        /// <summary>
        /// One-shot timer for a BLE open attempt. Besides timing out, its non-null state is what
        /// lets SendDeviceInfoRequest send over Bluetooth, so clearing it also ends the retry loop.
        /// </summary>
        Timer _connectionTimeout;
		/// <summary>
		/// Stops StartBLEScan from putting up the 'Attempting to reconnect' alert a second time
		/// while it is already shown; reset when the attempt resolves.
		/// </summary>
		bool _reconnectDialogShown;
		ConnectionType _connectionType;

        /// <summary>
        /// Fires every second on a thread-pool thread and runs HandleTimer, which drops stale or
        /// purged devices from MidiDevices.
        /// </summary>
        readonly System.Timers.Timer BLEDeviceTimer;

        /// <summary>
        /// Coalesces trim and delay edits and sends them at a bounded rate; Disconnect clears its
        /// pending trim flags.
        /// </summary>
        private readonly ThrottledUpdateThread _updateThread;

		IAlertService _alertService;

        TransportState _transportState;

        /// <summary>
        /// Shared MIDI access object; InitMidiAccess replaces it whenever ports are closed with
        /// reinit set.
        /// </summary>
        IMidiAccess access;
        IMidiOutput midiOut;
        IMidiInput midiInput;
        /// <summary>
        /// Entry point for received bytes. MidiRxEvent feeds it, and it passes framed messages to
        /// the handler chain built in SetupMidiInputHandlers.
        /// </summary>
        MidiFramer msgHandler;
        ChannelMessageHandler _channelMessageHandler;
        /// <summary>
        /// Timestamp passed to midiOut.Send. It goes up by one for each packet, so it acts as a
        /// running packet count rather than a clock.
        /// </summary>
        long ts;

        public ConnectionType ConnectionType {
            get {
                return _connectionType;
            }
            set
            {
                // Only an Android tablet may change the transport. On any other device the value
                // is ignored but listeners are still notified, so the UI can fall back to the
                // stored type, which the constructor fixes at Bluetooth there.
                if(Device.RuntimePlatform != "Android" || Device.Idiom != TargetIdiom.Tablet)
                {
                    ConnectionTypeChanged.Invoke(this, new EventArgs());
                    return;
                }

                // Switching transports tears down the current link, forgets the BLE reconnect
                // target and reinitialises MIDI access. Selecting USB then explains the current
                // USB state and tries to connect at once. The new type is saved as an int in the
                // application properties, where the constructor reads it back; SavePropertiesAsync
                // is not awaited.
                if (_connectionType != value)
                {
                    _connectionType = value;
                    ReconnectToLastDevice = false;
                    ConnectedBLESerial = string.Empty;
                    ConnectionTypeChanged.Invoke(this, new EventArgs());
                    CloseMidiPorts(true,true);
                    if (_connectionType == ConnectionType.USB)
                    {
                        ShowUSBConnectionMessage();        
                        ConnectToUSB(false);
                    }
  
                    Application.Current.Properties[PropertyKeys.ConnectionType] = (int)_connectionType;
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        /// <summary>
        /// Explains the last USB state reported through MessagingCenter. It shows nothing when the
        /// state is already MIDI, a cable prompt when no connection was seen, and the MIDI-mode
        /// prompt for any other state, including the initial 'other' before any report arrives.
        /// </summary>
        private void ShowUSBConnectionMessage()
        {
            switch (_CurrentUSBState)
            {
                case USBState.midi:
                    break;
                case USBState.NoConnection:                    
                    ShowAlert(this, new AlertArgs("No USB Connection", "No USB Connection Detected.\nPlease verify that the tablet is connected to the device's USB A port and the device is turned on.", "Ok"));
                    break;
                default:
                    ShowAlert(this, new AlertArgs("USB needs to be set to MIDI", "Please verify that Android's USB type is set to MIDI.\nSwipe down from top of screen and select the USB box and Touch for more options. Select MIDI.", "Ok"));
                    break;
            }
        }

        public event EventHandler ConnectionTypeChanged = delegate { };

        /// <summary>
        /// Updated by USBStatusUpdated from MessagingCenter messages. It starts as 'other', so a
        /// USB prompt shown before the first report asks the user to switch to MIDI mode.
        /// </summary>
        private USBState _CurrentUSBState = USBState.other;

        /// <summary>
        /// Serial of the unit to reconnect to. It is set from the device info reply over Bluetooth
        /// and is also the SecureStorage key for stored passwords.
        /// </summary>
        internal string ConnectedBLESerial { get; private set; } = string.Empty;
        /// <summary>
        /// Guards midiInput and midiOut, so SendPacket never writes to a port that CloseMidiPorts
        /// is disposing at the same time.
        /// </summary>
        private readonly object portLock = new object();

        /// <summary>
        /// Decides what happens when a BLE port opens: Connect starts the handshake and Identify
        /// runs DoIdentifyMidi.
        /// </summary>
        private HandleConnectionState DoOnConnect = HandleConnectionState.Connect;

		public event EventHandler<ConnectionFailedEventArgs> ConnectionFailed = delegate { };

		/// <summary>
		/// Starts at the desired version and is lowered only by OnDeviceInfoReceived. It decides
		/// whether checksums are used and whether the out-of-date firmware warning appears.
		/// </summary>
		private uint _ProtocolVersion = DESIRED_PROTOCOL_VERSION;

		private bool _falseTakeSupported = true;
		public event EventHandler Version7FeaturesSupportedChanged = delegate { };
		public event EventHandler<bool> FalseTakeSupportedChanged = delegate { };

		/// <summary>
		/// Current and previous model. The Model setter moves the current value into the previous
		/// one on every assignment, and OnConnectionConfirmation compares the two to decide whether
		/// the stored meter group still applies.
		/// </summary>
		ModelID _model = ModelID.Unknown;
		ModelID _prevModel = ModelID.Unknown;
		public event EventHandler<byte> HandleFileTransferModeChangeEvent = delegate { };

		public event EventHandler<ConnectStatusArgs> ConnectionStatusUpdated = delegate { };

		public event EventHandler Version7FeatureSupportChanged = delegate { };

        public event EventHandler<FaderEventArgs> UpdateFader = delegate { };
        private readonly object _meterGroupLock = new object();
        /// <summary>
        /// Both meter group fields are read and written under _meterGroupLock, and the previous
        /// group is never set to None.
        /// </summary>
        private TelneMex.MeterGroup _meterGroup = TelneMex.MeterGroup.Chan1_8;
        private TelneMex.MeterGroup _previousMeterGroup = TelneMex.MeterGroup.Chan1_8;

        public event EventHandler<MeterUpdateArgs> MetersUpdated = delegate {};

        public event EventHandler<TransportStateChangedEventArgs> TransportStateChanged = delegate { };

        public event EventHandler<MidiNoteOnArgs> TransportStatusEvent = delegate { };
        public event EventHandler<MidiNoteOnArgs> ChannelSettingStatusEvent = delegate { };
        public event EventHandler<MidiNoteOnArgs> LeftRightArmStatusEvent = delegate { };
        public event EventHandler<MidiNoteOnArgs> LeftRightSoloStatusEvent = delegate { };


        public event EventHandler<ChannelEventArg> FaderChangeEvent = delegate { };
        public event EventHandler<ChannelEventArg> TrimChangeEvent = delegate { };
        public event EventHandler<ChannelEventArg> PanChangeEvent = delegate { };
        public event EventHandler<ChannelEventArg> LimiterChangeEvent = delegate { };

        public event EventHandler<TrimRangeEventArgs> TrimRangeChange = delegate { };
		public event EventHandler<LinkTypeEventArgs> LinkTypeChange = delegate { };

        public event EventHandler<ChannelEventArg> LinkChange = delegate { };
        public event EventHandler<ChannelEventArg> LimiterChange = delegate { };
        public event EventHandler<ChannelEventArg> PhaseChange = delegate { };
        public event EventHandler<ChannelEventArg> DelayChange = delegate { };
		public event EventHandler<ChannelEventArg> ISOChange = delegate { };
        public event EventHandler<ChannelEventArg> LowcutEnableChange = delegate { };
        public event EventHandler<ChannelEventArg> LowcutFrequencyChange = delegate { };
        public event EventHandler<ChannelEventArg> SourceChange = delegate { };
        public event EventHandler<ChannelEventArg> PhantomChange = delegate { };
        public event EventHandler<NameChangeEventArgs> BusNameChange = delegate { };
        public event EventHandler<NameChangeEventArgs> OutputNameChange = delegate { };
        public event EventHandler<ChannelEventArg> OutputDelayChange = delegate { };
        public event EventHandler<ChannelEventArg> BusLimiterChange = delegate { };
        public event EventHandler<ChannelEventArg> MuteChange = delegate { };
        public event EventHandler<ChannelEventArg> ArmChange = delegate { };
        public event EventHandler<ChannelEventArg> ChannelPowerChange = delegate { };
        public event EventHandler<ChannelEventArg> OutputStopMuteChange = delegate { };
        public event EventHandler<ChannelEventArg> OutputPlayMuteChange = delegate { };
        public event EventHandler<ChannelEventArg> OutputRecordMuteChange = delegate { };

		public event EventHandler<BusRoutingEventArgs<EightSeriesSignals, TelneMex.ChannelToBusRoute>> UpdateChannelToBusRouteChange = delegate { };
		public event EventHandler<BusRoutingEventArgs<TelneMex.Bus, bool>> UpdateBusToBusRouteChange = delegate { };
		public event EventHandler<BusRoutingEventArgs<TelneMex.ComReturn, bool>> UpdateComReturnToBusRouteChange = delegate { };

		public event EventHandler<AnalogOutputRoutingEventArgs<EightSeriesSignals, TelneMex.ChannelToBusRoute>> UpdateAnalogOutputToChannelRoute = delegate { };
        public event EventHandler<AnalogOutputRoutingEventArgs<TelneMex.Bus, bool>> UpdateAnalogOutputToBusRoute = delegate { };
        public event EventHandler<AnalogOutputRoutingEventArgs<TelneMex.ComReturn, bool>> UpdateAnalogOutputToComReturnRoute = delegate { };
        public event EventHandler<AnalogOutputRoutingEventArgs<EightSeriesSignals, bool>> UpdateAnalogOutputSilenceRoute = delegate { };

        public event EventHandler<DigitalOutputRoutingEventArgs<EightSeriesSignals, TelneMex.ChannelToBusRoute>> UpdateDigitalOutputToChannelRoute = delegate { };
		public event EventHandler<DigitalOutputRoutingEventArgs<TelneMex.Bus, bool>> UpdateDigitalOutputToBusRoute = delegate { };
		public event EventHandler<DigitalOutputRoutingEventArgs<TelneMex.ComReturn, bool>> UpdateDigitalOutputToComReturnRoute = delegate { };
        public event EventHandler<DigitalOutputRoutingEventArgs<EightSeriesSignals, bool>> UpdateDigitalOutputSilenceRoute = delegate { };

        public event EventHandler<TakeListInfoArgs> TakeListInfoUpdated = delegate { };
        public event EventHandler<TakeListHandlesRecievedArgs> TakeListHandlesReceived = delegate { };

        public event EventHandler<TakeUpdateArgs> TakeUpdated = delegate { };
        public event EventHandler<TakeTrackNameUpdateArgs> TakeTrackNameUpdated = delegate { };
        public event EventHandler<NewTakeSelectedArgs> RecordTakeUpdated = delegate { };
        public event EventHandler<TakeDeletedArgs> TakeDeleted = delegate { };

        public event EventHandler<JSONEventArgs> UnitSettingChanged = delegate { }; //hook for status updates

        public event EventHandler<TimecodeUpdateArgs> TimecodeUpdated = delegate { };

        public event EventHandler<JSONEventArgs> ReportFieldUpdated = delegate { };

        public event EventHandler<SoundReportStatusArgs> SoundReportStatusUpdated = delegate { };

		/// <summary>
		/// Order matters here: the handler chain and MIDI access must exist before the BLE adapter
		/// starts scanning, because a discovered device can reach OpenBLEMidiDevice and raise port
		/// notifications straight away.
		/// </summary>
		public MidiController(BluetoothLE.Core.LogErrorDelegate logError,
				BluetoothLE.Core.LogInfoDelegate logInfo)
        {
            // Starts the throttle thread immediately; it loops for the life of the process.
            _updateThread = new ThrottledUpdateThread(this);

			
			_alertService = DependencyService.Get<IAlertService>();

			// initialize/set connection type from app settings, if not set, set to BT
			if (Device.RuntimePlatform == "Android" && Device.Idiom == TargetIdiom.Tablet)
			{
                // A stored value that cannot be cast to ConnectionType leaves the field at its
                // default.
                if (Application.Current.Properties.ContainsKey(PropertyKeys.ConnectionType))
                {
                    try
                    {
                        _connectionType = (ConnectionType)Application.Current.Properties[PropertyKeys.ConnectionType];
                    }
                    catch (InvalidCastException) { }
                }
            }
            else
            {
                _connectionType = ConnectionType.Bluetooth;
            }

            // Pushes the initial status to MidiBankHelper even if it matches the current one.
            SetConnectionStatus(ConnectionStatus.NotConnected);
            MidiDevices = new ObservableCollection<EightSeriesMidiDeviceInfo>();
            SetupMidiInputHandlers();
            InitMidiAccess();

			// Timer to purge 'borked' devices
            BLEDeviceTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = 1000, // every second
                Enabled = true
            };
            
            // Elapsed runs on a thread-pool thread, which is why HandleTimer hands its removals to
            // the main thread.
            BLEDeviceTimer.Elapsed += delegate { HandleTimer(); };
            BLEDeviceTimer.Start();
			// End timer

			// Set up timer for keep-alive message (to the MIDI receiver, Should only run when connected
			BLEKeepAliveTimer = new Timer(SendKeepAlive, null, Timeout.Infinite, KeepAlivePeriodMS);

			// The BLE adapter comes from the platform DependencyService, and its logging delegates
			// are set before any scan starts.
			BTMidi = DependencyService.Get<IBLEAdapter>();
			// Add delegates to perform logging and log info messages
			BTMidi.BTAdapter.SetLogErrorDelegate(logError);
			BTMidi.BTAdapter.SetLogInfoDelegate(logInfo);

			//Bluetooth events we are interested in
			BTMidi.BTAdapter.DeviceDiscovered += OnDeviceDiscovered;
			BTMidi.BTAdapter.DeviceConnected += BTAdapter_DeviceConnected;
			BTMidi.BTAdapter.DeviceDisconnected += BTAdapter_DeviceDisconnected;
			BTMidi.BTAdapter.DeviceFailedToConnect += BTAdapter_DeviceFailedToConnect;
			BTMidi.BTAdapter.AdapterEnabledChanged += BTAdapter_EnableChanged;

            // Scans only when the connection type is Bluetooth.
            StartBLEScan();
            if (Device.RuntimePlatform != Device.iOS)
            {
                // The platform side posts permission results and USB state strings under these
                // message names. On iOS no subscription is made.
                Xamarin.Forms.MessagingCenter.Subscribe<string>("S", "LocationPermisson", LocationPermissionGranted);
                Xamarin.Forms.MessagingCenter.Subscribe<string>("S", "USBStateEvent", USBStatusUpdated);
            }

            TokenSource = new CancellationTokenSource();
        }




		/// <summary>
		/// Android 9 gets longer windows: 30 s to find a lost device and 20 s for a connection
		/// attempt, against 20 s and 10 s on other platforms.
		/// </summary>
		private int ReconnectTimeoutMS
		{
			get
			{
				if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major == 9)
				{
					return 30 * 1000; // 30 seconds
				}
				else
				{
					return 20 * 1000; // 20 seconds
				}
			}
		}

		/// <summary>
		/// Read each time OpenBLEMidiDevice arms _connectionTimeout.
		/// </summary>
		private int ConnectionTimeoutMS
		{
			get
			{
				if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major == 9)
				{
					return 20 * 1000; // 20 seconds
				}
				else
				{
					return 10 * 1000; // 10 seconds
				}
			}
		}

        /// <summary>
        /// A listed device that has not advertised again within 5 s is dropped by HandleTimer,
        /// unless a connection to it is in progress.
        /// </summary>
        private readonly TimeSpan BLETimeOut = TimeSpan.FromSeconds(5.0);




		/// <summary>
		/// The adapter's connect, disconnect and failure notices are only logged. Connection state
		/// is driven by the MIDI access StateChanged notifications instead.
		/// </summary>
		private void BTAdapter_DeviceConnected(object sender, DeviceConnectionEventArgs e)
		{
			this.LogToConsole($"Ble Connections {e.Device} {e.ErrorMessage}");
		}

		private void BTAdapter_DeviceDisconnected(object sender, DeviceConnectionEventArgs e)
		{
			this.LogToConsole($"Ble Disconnection {e.Device} {e.ErrorMessage}");
		}

		private void BTAdapter_DeviceFailedToConnect(object sender, DeviceConnectionEventArgs e)
		{
			this.LogToConsole($"Ble Connection Failed {e.Device} {e.ErrorMessage}");
		}

        /// <summary>
        /// Caches the USB state and, in USB mode, tells the user straight away what it means.
        /// </summary>
        private void USBStatusUpdated(string S)
        {
            _CurrentUSBState = USBWatcher.GetStateFromString(S);
            if (_connectionType == ConnectionType.USB)
            {
                ShowUSBConnectionMessage();
            }
        }


        /// <summary>
        /// Runs when the controller is collected and closes the ports with both flags true, which
        /// also fetches MIDI access again and raises EnableList.
        /// </summary>
        ~MidiController()
		{
            CloseMidiPorts(true,true);
		}

        /// <summary>
        /// The body is empty, so every LogToConsole call, including those in exception handlers,
        /// produces no output.
        /// </summary>
        private void LogToConsole(string s)
        {
        }

		/// <summary>
		/// ShowAlert, HideAlert and the other events declared without a default delegate are raised
		/// without a null check, so each needs a subscriber before the code can reach it.
		/// </summary>
		public event EventHandler<AlertArgs> ShowAlert;
        public event EventHandler<EventArgs> HideAlert;

        /// <summary>
        /// Any reply other than "Granted" stops scanning, empties the device list, hides it and
        /// warns that Bluetooth will stay off.
        /// </summary>
        private void LocationPermissionGranted(string s)
        {
            if (s== "Granted")
            {
                RestartScan();
            }
            else
            {
                StopBLEScan();
                HideDeviceList(this, new EventArgs());
                string title = "Bluetooth Permission Denied";
                string message = "Permission is required for Bluetooth functionality. Bluetooth will not function until Permission is granted.";
                this.ShowAlert(this, new AlertArgs(title, message, "OK"));
            }
        }

        /// <summary>
        /// Turning the adapter on restarts the scan and asks the platform for location permission.
        /// Turning it off while connected closes the ports without fetching access again or
        /// re-enabling the list.
        /// </summary>
        private void BTAdapter_EnableChanged(object sender, EventArgs args)
        {
            if (BTMidi.BTAdapter.IsEnabled)
            {
                RestartScan();
                MessagingCenter.Send<string>("", "AskLocation");
            }
            if (IsConnected)
            {
                if (!BTMidi.BTAdapter.IsEnabled)
                {
                    CloseMidiPorts(false, false);
                }
            }
        }
		public bool IsBluetoothScanning
		{
			get { return BTMidi.BTAdapter.IsScanning; }
		}

        /// <summary>
        /// Handles each advertisement. Names that cannot be parsed are ignored, new serials are
        /// added to MidiDevices on the main thread, and known serials get LastSeen refreshed so
        /// HandleTimer keeps them.
        /// </summary>
        void OnDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
        {
			var dev = new EightSeriesMidiDeviceInfo();
            if (!UpdateDeviceInfoFromAdvertisement(e, dev))
            {
                return;
            }




			var elements = MidiDevices.Where(x => x.UnitSerial == dev.UnitSerial);
			// The query is materialised once, so the Any and First checks both see the same
			// snapshot.
			var enumerable = elements as EightSeriesMidiDeviceInfo[] ?? elements.ToArray();
			if (enumerable.Any() == false)
			{
				MainThread.BeginInvokeOnMainThread(() => MidiDevices.Add(dev));
			}
			else
			{
				var first = enumerable.First();
				first.LastSeen = DateTime.Now;
				// The stored device object is replaced with the one from the latest advertisement,
				// so a later open uses the current handle.
				first.BLEDevice = dev.BLEDevice;
			}

            // Auto-reconnect: when the remembered serial shows up and no ports are open, the
            // device is opened as a normal connection. OpenBLEMidiDevice clears
            // ReconnectToLastDevice, so later advertisements do not trigger this again.
            if (ReconnectToLastDevice)
            {
                if (ConnectedBLESerial == dev.UnitSerial)
                {
                    if((midiOut==null)&&(midiInput == null))
                    {
                        DoOnConnect = HandleConnectionState.Connect;
                        OpenBLEMidiDevice(dev, false);
                    }
                }
            }

       }

		IBLEAdapter BTMidi;

        /// <summary>
        /// Runs once on a timer thread when a BLE open has not finished within ConnectionTimeoutMS.
        /// It replaces any alert with a failure message, drops the timer so SendDeviceInfoRequest
        /// stops retrying, closes the ports and records NoResponse.
        /// </summary>
        void ConnectionTimeout(Object state) {

            HideAlert(this, new EventArgs());
            ShowAlert(this, new AlertArgs("Bluetooth Connection", "Unable to connect to device. Please check Bluetooth settings and range.", "OK"));
            _connectionTimeout?.Dispose();

			_connectionTimeout = null;
            CloseMidiPorts();
			SetConnectionStatus(ConnectionStatus.NotConnected);
            SetConnectionFailureReason(ConnectionFailureReason.NoResponse);
		}

		/// <summary>
		/// Ends a reconnection attempt, either from the timer or when the user dismisses the
		/// 'Attempting to reconnect' alert. Stopping the scan also empties MidiDevices.
		/// </summary>
		void ReconnectTimeout(Object state) {
            ReconnectToLastDevice = false;
            HideAlert(this, new EventArgs());
            ShowAlert(this, new AlertArgs("No Bluetooth Connection", "Bluetooth connection lost.", "OK"));
			_reconnectDialogShown = false;

            _reconnectionTimeout?.Dispose();
            _reconnectionTimeout = null;

            StopBLEScan();
		}
        /// <summary>
        /// Starts a BLE connection to the chosen device, tearing down any existing BLE link first.
        /// AttemptingConnection keeps the entry from being purged, and the flow continues in
        /// OnMidiAccess_StateChanged when the port appears and then opens.
        /// </summary>
        public void OpenBLEMidiDevice(EightSeriesMidiDeviceInfo deviceInfo, bool newAttempt)
        {
			if (AppConnectionStatus==ConnectionStatus.Connected && (midiInput.Details.MidiInterfaceType == MidiInterfaceType.BluetoothLE))
			{
				SendBleDisconnectRequest();
				access.CloseDevices();
			}
			deviceInfo.AttemptingConnection = true;
            ReconnectToLastDevice = false;
            ConnectedBLESerial = string.Empty;

            DoOnConnect = HandleConnectionState.Connect;
            access.OpenBLEMidiDevice(BTMidi.BTAdapter, deviceInfo.BLEDevice);

			// Armed after the open request. Until it is disposed, SendDeviceInfoRequest may send
			// over Bluetooth.
			_connectionTimeout = new Timer(ConnectionTimeout, this, ConnectionTimeoutMS, Timeout.Infinite);
        }

        /// <summary>
        /// When true, OnDeviceDiscovered reopens the device whose serial matches
        /// ConnectedBLESerial, and StartBLEScan shows the reconnect alert.
        /// </summary>
        public bool ReconnectToLastDevice { get; set; }
        public bool ReconnectToBlueToothAfterSleep { get; set; }


        /// <summary>
        /// Removes every listed device that is not being connected to. The removals are queued to
        /// the main thread, which owns the collection.
        /// </summary>
        private void CleanUpMidiDevices()
        {
            foreach (var unit in MidiDevices.Where(d => !d.AttemptingConnection))
            {
                Device.BeginInvokeOnMainThread(() => MidiDevices.Remove(unit));
            }
        }

        /// <summary>
        /// Candidates are gathered first and removed afterwards on the main thread, so the
        /// collection is not changed while it is being enumerated. Example with BLETimeOut of 5 s:
        /// a device last seen 6 s ago is dropped, one seen 3 s ago stays, and one flagged
        /// AttemptingConnection stays whatever its age or Purge flag.
        /// </summary>
        private void HandleTimer()
        {
            IList<EightSeriesMidiDeviceInfo> removals = new List<EightSeriesMidiDeviceInfo>();

            foreach (var unit in MidiDevices)
            {
                if (unit.AttemptingConnection) { continue; }

                if (unit.Purge || (unit.LastSeen < DateTime.Now - BLETimeOut))
                {
                    removals.Add(unit);
                }
            }
            foreach (var unit in removals)
            {
                Device.BeginInvokeOnMainThread(() => MidiDevices.Remove(unit));
            }
        }

		/// <summary>
		/// Opens a device only to identify the tablet to it. The Identify state makes the Open
		/// notification run DoIdentifyMidi instead of the handshake.
		/// </summary>
		internal void BeginIdentifyBLEDevice(EightSeriesMidiDeviceInfo dev)
		{
			dev.AttemptingConnection = true;
            DoOnConnect = HandleConnectionState.Identify;
            access.OpenBLEMidiDevice(BTMidi.BTAdapter, dev.BLEDevice);
        }

        /// <summary>
        /// Runs on the thread that raised the Open notification and blocks it for about six
        /// seconds: four before sending the identify request and two before closing. The list is
        /// re-enabled before the entry matching ConnectedBLESerial is flagged for purge, because
        /// AttemptingConnection would otherwise stop HandleTimer from removing it.
        /// </summary>
        private void DoIdentifyMidi()
        {
            Task.Delay(4000).Wait();
            SendIndentifyRequest();
            Task.Delay(2000).Wait();
            SendBleDisconnectRequest();
            access.CloseDevices();
            EnableBleDeviceList();
            RemoveConnectedDeviceFromList();
        }

        public event EventHandler EnableList;

        /// <summary>
        /// Clears AttemptingConnection on every device so HandleTimer may purge them again, then
        /// tells the view the list can be used.
        /// </summary>
        private void EnableBleDeviceList()
        {
            foreach (var unit in MidiDevices)
            {
                unit.AttemptingConnection = false;
            }
            EnableList(this,new EventArgs());
        }


        //To keep the SD Remote App alive, we send this message every 300 ms
        private void SendKeepAlive(object state)
        {
            // Runs on the keep-alive timer thread every KeepAlivePeriodMS (300 ms). SendPacket
            // drops it when no output port is open.
            var pack = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0],
                SysExId.RenveVex[1],
                0x00,
                0x07,
                0xF7
            };
            SendPacket(pack);
        }


		// False Take is not supported by fw versons <= 7.19
		void SendFalseTake()
		{
			// Sent only after the user confirms in DoFalseTake.
			var pack = new byte[]
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0],
				SysExId.RenveVex[1],
				0x03,       // 
				0x0C,       //  FALSE TAKE
                0xF7        // End of packet
            };
			SendPacket(pack);
		}

		/// <summary>
		/// Asks for confirmation only while connected and stopped; in any other state the request
		/// is silently ignored.
		/// </summary>
		public void DoFalseTake(object sender, EventArgs e)
		{
			if (AppConnectionStatus == ConnectionStatus.Connected && _transportState.IsStopped())
			{
				_alertService.ShowConfirmationDlg("False Take", "Delete last take?", SendFalseTake, null);
			}
		}

        /// <summary>
        /// Parses the advertised name. It needs at least 14 characters, with a decimal digit first
        /// giving the model ID and the 12 characters from index 2 giving the serial; index 1 is
        /// skipped. Example: "3-ABCDEF123456" yields model 3 and serial "ABCDEF123456". A shorter
        /// name or a non-digit first character returns false. LastSeen is stamped whatever the
        /// outcome.
        /// </summary>
        private bool UpdateDeviceInfoFromAdvertisement(DeviceDiscoveredEventArgs advertisementArgs, EightSeriesMidiDeviceInfo deviceInfo)
		{
            bool gotParsed = false;

            if(advertisementArgs.Device != null)
            {
                deviceInfo.BLEDevice = advertisementArgs.Device;


                if (advertisementArgs.Device.Name != null)
                {
                    deviceInfo.DisplayName = advertisementArgs.Device.Name;  // SD-Remote, or 888, etc.
                    var ad = advertisementArgs.AdvertisementData;
                    if (ad != null)
                    {
                        var name = ad.DeviceName;

                        if (name != null)
                        {
                            if (name.Length >= 14)
                            {
                                bool success = int.TryParse(name.Substring(0, 1), out int ret);

                                if (success)
                                {
                                    deviceInfo.DeviceType = (ModelID)(byte)ret;
                                    deviceInfo.UnitSerial = name.Substring(2, 12);
                                    gotParsed = true;
                                }
                            }
                        }
                    }
                }
            }
			deviceInfo.LastSeen = DateTime.Now;
            return gotParsed;
		}

        /// <summary>
        /// When true, StartBLEScan does not show the reconnect alert, the Remove path does not show
        /// it either, and HandleDeviceRemoved does nothing.
        /// </summary>
        internal bool InBackground { get; set; }

        /// <summary>
        /// Stops and then starts scanning, so a fresh scan runs and StartBLEScan checks again
        /// whether to reconnect.
        /// </summary>
        internal void RestartScan()
        {
            if (ConnectionType == ConnectionType.Bluetooth)
            {
                StopBLEScan();
                StartBLEScan();
            }
        }

        /// <summary>
        /// Purges idle entries before scanning. The reconnect alert and the ReconnectTimeoutMS
        /// timer start only when a new scan actually begins, the app is in the foreground, no
        /// reconnect alert is up and a reconnect target exists.
        /// </summary>
        public void StartBLEScan()
        {
            if (ConnectionType == ConnectionType.Bluetooth)
            {
                CleanUpMidiDevices();

                if (!BTMidi.BTAdapter.IsScanning)
                {

                    BTMidi.BTAdapter.StartScanningForDevices(new[] { BleTargetProfileID });
                    if ((InBackground == false) && (_reconnectDialogShown == false) && ReconnectToLastDevice == true)
                    {
                        _reconnectDialogShown = true;
                        ShowAlert(this, new AlertArgs("",
                            "Attempting to reconnect...",
                            () => ReconnectTimeout(this)));
                        _reconnectionTimeout = new Timer(ReconnectTimeout, this, ReconnectTimeoutMS, Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// Also empties the whole device list on the main thread, including entries that are
        /// mid-connection, and forces a garbage collection there.
        /// </summary>
        public void StopBLEScan()
        {
            if (BTMidi.BTAdapter.IsScanning)
            {
                BTMidi.BTAdapter.StopScanningForDevices();
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                MidiDevices.Clear();
                GC.Collect();
            });

        }
        /// <summary>
        /// Called from the Add notification with the new port's device id, so ports are chosen by
        /// id rather than by first match. On failure the status drops to NotConnected and scanning
        /// resumes.
        /// </summary>
        void OpenBleMidi(int deviceId)
        {
            if (ConnectionType != ConnectionType.Bluetooth)
            {
                return;
            }
            if (OpenMidiPorts(MidiInterfaceType.BluetoothLE, false, deviceId))
            {
                if (midiInput.Details.MidiInterfaceType==MidiInterfaceType.BluetoothLE)
                {
                    // A due time of 0 sends the first keep-alive at once, then one every 300 ms.
                    BLEKeepAliveTimer.Change(0, KeepAlivePeriodMS);
                }
            }
            else
            {
                SetConnectionStatus(ConnectionStatus.NotConnected);
                StartBLEScan();
            }
        }

        public event EventHandler ShowDeviceList;
        public event EventHandler HideDeviceList;








		#region MIDI

        /// <summary>
        /// Reports the transport of the open input port, or Unknown when no port is open.
        /// </summary>
        public MidiInterfaceType MidiConnectionType
        {
            get
            {
                if(midiInput  != null)
                {
                    return midiInput.Details.MidiInterfaceType;
                }
                return MidiInterfaceType.Unknown;
            }
        }


        public ObservableCollection<EightSeriesMidiDeviceInfo> MidiDevices { get;  }
        /// <summary>
        /// Flags the entry instead of removing it, so HandleTimer removes it on its next tick,
        /// provided AttemptingConnection has been cleared.
        /// </summary>
        private void RemoveConnectedDeviceFromList()
        {
            if (MidiDevices.Any(x => x.UnitSerial == ConnectedBLESerial))
            {
                MidiDevices.FirstOrDefault(x => x.UnitSerial == ConnectedBLESerial).Purge = true;
            }
        }
        /// <summary>
        /// Central dispatcher for port changes from MIDI access. Add opens a newly appeared port
        /// when nothing is connected, Remove decides between reconnecting and giving up, and Open
        /// continues with identify or the handshake according to DoOnConnect.
        /// </summary>
        void OnMidiAccess_StateChanged(object sender, MidiConnectionEventArgs e)
        {
            switch (e.Type)
            {
                case MidiConnectionEventArgs.NotificationType.Add:
                    if(e.Port.MidiInterfaceType == MidiInterfaceType.BluetoothLE)
                    {

                        // BLE ports are taken only in Bluetooth mode and only while nothing is
                        // connected. Any DoOnConnect value other than Connect or Identify opens
                        // nothing.
                        if (ConnectionType == ConnectionType.Bluetooth)
                        {
                            // Only allow interaction when we are disconnected. 
                            if ((AppConnectionStatus == ConnectionStatus.NotConnected) || (AppConnectionStatus == ConnectionStatus.NoMidiConnections))
                            {
                                LogToConsole("MIDI Device Found");
                                switch (DoOnConnect)
                                {
                                    case HandleConnectionState.Connect:
                                    case HandleConnectionState.Identify:
                                        OpenBleMidi(e.Port.DeviceId);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                    }
                    else if (e.Port.MidiInterfaceType == MidiInterfaceType.USB)
                    {
					
                        // A USB port that appears while disconnected in USB mode starts a USB
                        // connection, so plugging in the cable reconnects without user action.
                        if ((AppConnectionStatus == ConnectionStatus.NotConnected) || (AppConnectionStatus == ConnectionStatus.NoMidiConnections))
                        {
                            if (ConnectionType == ConnectionType.USB)
                            {
                                ConnectToUSB(false);
                            }

                        }
                    }

                    break;
                case MidiConnectionEventArgs.NotificationType.Remove:
                    // Reached when the status is already NotConnected but the removed port is
                    // still the open one. The ports are closed without fetching access again, and
                    // the removal is handled as an interrupted connection.
                    if (AppConnectionStatus == ConnectionStatus.NotConnected)
                    {
                        bool wasConnected = false;
                        // See if port that went away was Attached ?
                        if (midiOut != null)
                        {
                            wasConnected = (e.Port.DeviceId == midiOut.Details.DeviceId);
                        }
                        if (midiInput != null)
                        {
                            wasConnected = wasConnected || (e.Port.DeviceId == midiInput.Details.DeviceId);
                        }
                        if (wasConnected)
                        {
                            LogToConsole("Connected MIDI Device is now Gone");
                            CloseMidiPorts(true, false);
                            HandleDeviceRemoved(true);
                        }
                    }
                    else if ((AppConnectionStatus != ConnectionStatus.NotConnected) && (AppConnectionStatus != ConnectionStatus.NoMidiConnections))
                    {
                        // Any other status means a link or handshake was in progress.
                        bool wasConnected = false;
                        LogToConsole("MIDI Device Removed");
                        // See if port that went away was Attached ?
                        if (midiOut != null)
                        {
                            wasConnected = (e.Port.DeviceId == midiOut.Details.DeviceId);
                        }
                        if (midiInput != null)
                        {
                            wasConnected = wasConnected || (e.Port.DeviceId == midiInput.Details.DeviceId);
                        }
                        if (wasConnected)
                        {
                            if (midiInput != null)
                            {
                                if (midiInput.Details.MidiInterfaceType == MidiInterfaceType.BluetoothLE)
                                {
                                    if ((AppConnectionStatus == ConnectionStatus.Connected) && (InBackground == false))
                                    {
                                        // Put up the Reconnecting Dialog...
                                        // We do this *before* CloseMidiPorts() so we can distinguish
                                        // between an involuntary Port Remove Event vs.
                                        // the graceful Remove Event that results from doing what
                                        // CloseMidiPorts does.
                                        _reconnectDialogShown = true;
                                        ShowAlert(this, new AlertArgs("",
                                            "Attempting to reconnect...",
                                            () => ReconnectTimeout(this)));
                                    }
                                }
                            }
                            // Worked out before CloseMidiPorts runs, because it resets the status
                            // to NotConnected through Disconnect. Connected always counts as
                            // interrupted; Connecting counts only while the BLE connection timer
                            // is still alive, so a USB handshake never does.
                            bool connecting = false;
                            if (AppConnectionStatus == ConnectionStatus.Connected)
                            {
                                connecting = true;
                            }
                            else if (AppConnectionStatus == ConnectionStatus.Connecting)
                            {
                                if (_connectionTimeout != null) { connecting = true; }
                            }

                            LogToConsole("Connected MIDI Device is now Gone! status = "+ AppConnectionStatus + ", reconnect = "+ connecting);
                            CloseMidiPorts(true, false);

                            if (connecting)
                            {
                                try
                                {
                                    // Get rid of the timer.  Not doing this would 
                                    // result in an orphaned timer
                                    _connectionTimeout?.Dispose();
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    _connectionTimeout = null;

                                }
                            }
                            // With connecting set, HandleDeviceRemoved may retry the device still
                            // flagged AttemptingConnection. ReconnectToLastDevice, set by a valid
                            // device info reply, then arms the reconnection window.
                            HandleDeviceRemoved(connecting);
                            // Start the Reconnection Timer 
                            if (ReconnectToLastDevice)
                            {
                                _reconnectionTimeout = new Timer(ReconnectTimeout, this, ReconnectTimeoutMS, Timeout.Infinite);
                            }
                        }
                    }
                    break;
 
                case MidiConnectionEventArgs.NotificationType.Open:
                    // Only BLE opens continue here; ConnectToUSB starts USB handshakes directly.
                    if (e.Port.MidiInterfaceType == MidiInterfaceType.BluetoothLE)
                    {
                        switch (DoOnConnect)
                        {
                            case HandleConnectionState.Identify:
                                DoIdentifyMidi();
                                break;
                            case HandleConnectionState.Connect:
                                DoConnectMidi();
                                break;
                            default:
                                break;
                        }
                    }
                    break;
            }
        }

		/// <summary>
		/// In the foreground and in Bluetooth mode, an interrupted connection is retried with the
		/// device still flagged AttemptingConnection: it becomes the reconnect target and scanning
		/// restarts, so OnDeviceDiscovered reopens it when it advertises. Otherwise, or when no
		/// such device exists, the list is unlocked, the previous unit is flagged for purge and
		/// scanning restarts.
		/// </summary>
		void HandleDeviceRemoved( bool connecting)
		{
			if (!InBackground && ConnectionType == ConnectionType.Bluetooth)
			{
				EightSeriesMidiDeviceInfo next = null;
				if (connecting)
				{
					foreach (var unit in MidiDevices)
					{
						if (unit.AttemptingConnection)
						{
							next = unit;
							break;
						}
					}
				}
				if (next != null)
				{
					// try again...
					CloseMidiPorts(true, false);

					ConnectedBLESerial = next.UnitSerial;
					ReconnectToLastDevice = true;

					StartBLEScan();

				}
				else
				{
					EnableBleDeviceList();
					RemoveConnectedDeviceFromList();
					RestartScan();
				}
			}
		}



		/// <summary>
		/// Handler order matters: realtime messages first, then SysEx, system common and finally
		/// channel messages. SysEx sinks call back into this controller through the factory, and
		/// channel events reach the OnDevice... methods, which move them to the main thread.
		/// </summary>
		void SetupMidiInputHandlers()
		{
			// Create a chain of message handlers
			// Each one returns the message if not handled by it
			var inputMsgHandler = new SystemRealtimeHandler();             // MIDI clock message

			// Wrap in another pair of handlers to frame the BLE message
			var systemExclusiveHandler = new SystemExclusiveHandler(new SystemExclusiveSinkFactory(this));
			inputMsgHandler.Next = systemExclusiveHandler;

			var systemCommonHandler = new SystemCommonHandler();           // song position ptr
            systemExclusiveHandler.Next = systemCommonHandler;

            _channelMessageHandler = new ChannelMessageHandler();           // note on/off, aftertouch, param change, prog change, chan pressure, pitch
            _channelMessageHandler.SwitchEventRecieved += OnDeviceButtonEvent;
            _channelMessageHandler.FaderEventRecieved += OnDeviceFaderEvent;
            _channelMessageHandler.TrimEventRecieved += OnDeviceTrimEvent;
            _channelMessageHandler.PanEventRecieved += OnDevicePanEvent;

            systemCommonHandler.Next = _channelMessageHandler;

            msgHandler = new MidiFramer(inputMsgHandler);

		}

        /// <summary>
        /// Opens one input and one output of the given transport, matched by deviceId when one is
        /// given and otherwise the first of that type. Closing first means a failed open leaves no
        /// old ports behind, and on any failure the ports are closed again and false is returned.
        /// The closing also sets the status to NotConnected through Disconnect.
        /// </summary>
        bool OpenMidiPorts( MidiInterfaceType interfaceType, bool notify = false, int? deviceId = null )
        {
            CloseMidiPorts(false,false);
            bool midiopen = false;
			lock (portLock)
			{
				// When there are no outputs at all, the user is told why only in USB mode with
				// notify set, based on the cached USB state.
				if (access.Outputs.Any() == false)
				{
					if (notify && _connectionType == ConnectionType.USB)
                    {
                        switch (_CurrentUSBState)
                        {
                            case USBState.NoConnection:                              
                                this.ShowAlert(this, new AlertArgs("No USB Connection", "No USB Connection Detected.\nPlease verify that the tablet is connected to the device's USB A port and the device is turned on.", "OK"));
                                break;
                            default:
                                this.ShowAlert(this, new AlertArgs("USB needs to be set to MIDI", "Please verify that Android's USB type is set to MIDI.\nSwipe down from top of screen and select the USB box and Touch for more options. Select MIDI.", "OK"));
                                break;
                        }
                    }
					
				}
				else if (access.Inputs.Any())
				{

					foreach (var dev in access.Outputs)
					{
						System.Diagnostics.Debug.WriteLine("MIDI Out: " + dev.Name + " ");
					}
					foreach (var i in access.Inputs)
					{
						System.Diagnostics.Debug.WriteLine("MIDI Input: " + i.Name + " ");
					}

					// The output and the input are looked up separately, so both must exist for
					// the same type and id.
					var midiOutputPortDetails = (deviceId == null
												? access.Outputs.FirstOrDefault(x => x.MidiInterfaceType == interfaceType)
												: access.Outputs.FirstOrDefault(x => x.MidiInterfaceType == interfaceType && x.DeviceId == deviceId));

					if (midiOutputPortDetails != null)
					{
						var midiInputPortDetails = (deviceId == null
													? access.Inputs.FirstOrDefault(x => x.MidiInterfaceType == interfaceType)
													: access.Inputs.FirstOrDefault(x => x.MidiInterfaceType == interfaceType && x.DeviceId == deviceId));

						if (midiInputPortDetails != null)
						{
                            try
                            {
                                // Blocks on the async opens, and any exception leaves midiopen
                                // false so the cleanup below runs. The receive handler is attached
                                // only after both opens succeed.
                                midiInput = access.OpenInputAsync(midiInputPortDetails.Id).Result;
                                midiOut = access.OpenOutputAsync(midiOutputPortDetails.Id).Result;

                                midiInput.MessageReceived += MidiRxEvent;

                                midiopen = true;
                            }
                            catch (Exception)
                            {
                            }
						}
					}
				}
        
			}
            if (!midiopen)
            {
                CloseMidiPorts(false, false); 
            }

            return midiopen;
        }

        /// <summary>
        /// Forgets the reconnect target, so neither advertisements nor scans try to reopen the last
        /// unit.
        /// </summary>
        public void DisableAutoReconnect()
        {
            this.ConnectedBLESerial = string.Empty;
            this.ReconnectToLastDevice = false;
        }

        /// <summary>
        /// Tears the link down in a fixed order: stop keep-alives so the timer thread stops
        /// sending, drop the status, unsubscribe and close the ports, then dispose and clear them
        /// under portLock. reinit fetches MIDI access and its StateChanged subscription again;
        /// reenableList unlocks the device list and raises EnableList. Close errors are caught, so
        /// disposal always happens.
        /// </summary>
        public void CloseMidiPorts(bool reinit=true, bool reenableList = true)
		{
            // Stop the Keep Alive
            // This is a hack for iOS.  Manager.Inputs test 
            // was failing and leaving the connection open, then
            // subsequent connections would fall over.
            BLEKeepAliveTimer.Change(-1, KeepAlivePeriodMS);
            LogToConsole($"-->CloseMidiPorts {reinit}");
            // Also clears the throttle's pending trim flags, so a queued trim is not sent to the
            // next device.
            Disconnect();
            try
            {
                LogToConsole("Closing midi ports ");

                if (midiInput != null)
                {
                    midiInput.MessageReceived -= MidiRxEvent;
                    // Waits for the asynchronous close, so the port is closed before it is
                    // disposed below.
                    midiInput.CloseAsync().Wait();
                }
                midiOut?.CloseAsync().Wait();

            }
            catch (Exception ex) { LogToConsole("Closing MIDI Out, caught: " + ex); }
			finally {
				lock (portLock)
				{
					midiInput?.Dispose();
					midiOut?.Dispose();
					midiOut = null;
					midiInput = null;
				}
			}
            // Reinitialising replaces access with a new subscription, which is how later Add
            // notifications keep arriving after a close.
            if (reinit) { InitMidiAccess(); }
            if (reenableList) { EnableBleDeviceList(); }

            LogToConsole("CloseMidiPorts-->");

        }

        public void CloseMidiDevices()
        {
            access.CloseDevices();
        }

        /// <summary>
        /// Clearing first detaches the old handler, so StateChanged is subscribed exactly once per
        /// call even when Default returns the same object.
        /// </summary>
        void InitMidiAccess()
        {
            // In case we already created one, clear it out (eg
            // when called from ConnectionAttempt Timeout)
            CloseMidiAccess();

            access = MidiAccessManager.Default;
            access.StateChanged += OnMidiAccess_StateChanged;
        }

        void CloseMidiAccess()
        {
            if (access != null)
            {
                access.CloseDevices();

                // For whatever reason, this pointer is shared, so don't
                // call the destructor
                access.StateChanged -= OnMidiAccess_StateChanged;
                access = null;   // just nullify the pointer
            }
        }

		void MidiRxEvent(object sender, MidiReceivedEventArgs args)
		{
			// This handles the heavy lifting of framing Sysex, etc. messages
			msgHandler.ReceiveData(args.Data, args.Start, args.Length, args.Timestamp);
		}

		/// <summary>
		/// Explicit IMidiOutputPort implementation, so handler code sends through the same locked
		/// path as the controller.
		/// </summary>
		void IMidiOutputPort.Send(byte[] data)
		{
			SendPacket(data);
		}

		/// <summary>
		/// Every outgoing message passes through here. Nothing is sent without an open output, and
		/// before Connected only packets that TelneMex.IsConnectionMessage accepts go out.
		/// Handshake traffic therefore flows while everything else is dropped until the link is
		/// confirmed.
		/// </summary>
		void SendPacket(byte[] pack)
		{
			lock (portLock)
			{
				if (midiOut != null)
				{
					if (IsConnected || TelneMex.IsConnectionMessage(pack))
					{
						midiOut.Send(pack, 0, pack.Length, ts++);
					}
				}
			}
		}


        #endregion
        #region CONNECTION


		/// <summary>
		/// Protocol levels compared with ProtocolVersion. Checksums on take and report messages,
		/// and the two-byte trailer on received SysEx, need at least BASIC_CHECK_SUM_SUPPORTED.
		/// </summary>
		public const uint BASIC_CHECK_SUM_SUPPORTED = 3;
		public const uint SOUND_REPORT_SUPPORTED = 2;
		public const uint TAKELIST_SUPPORTED_PROTOCOL_VERSION = 1;
		public const uint DESIRED_PROTOCOL_VERSION = 2;


        /// <summary>
        /// Interval between device info retries in SendDeviceInfoRequest.
        /// </summary>
        private static readonly TimeSpan CONNECTION_TIMEOUT = TimeSpan.FromSeconds(5.0);

        public ConnectionStatus AppConnectionStatus { get; private set; }
        public bool IsConnected
        {
            get
            {
                return AppConnectionStatus == ConnectionStatus.Connected;
            }
        }

        /// <summary>
        /// The change event is posted to the main thread and raised only when the value actually
        /// changes.
        /// </summary>
        public bool Version7FeaturesSupported
		{
			get {
                return _v7FeaturesSupported;
			}
			private set
			{
				if (value != _v7FeaturesSupported)
				{
					_v7FeaturesSupported = value;

					Device.BeginInvokeOnMainThread(() =>
					{
						Version7FeaturesSupportedChanged(this, new EventArgs());
					});
				}
			}
		}

		/// <summary>
		/// Unlike Version7FeaturesSupported, every assignment raises FalseTakeSupportedChanged,
		/// even when the value is unchanged.
		/// </summary>
		public bool FalseTakeSupported
		{
			get
			{
				return _falseTakeSupported;
			}
			private set
			{
				_falseTakeSupported = value;
				Device.BeginInvokeOnMainThread(() =>
				{
					FalseTakeSupportedChanged(this, _falseTakeSupported);
				});
			}
		}

		private bool _v7FeaturesSupported;
        private ConnectionFailureReason? _lastConnectionFailure;
        /// <summary>
        /// Set by the first device info reply and cleared whenever the status moves to anything
        /// other than Connected. Each attempt therefore accepts one reply, and the retry loop stops
        /// once that reply arrives.
        /// </summary>
        bool _gotDeviceInfo = false;
		public ConnectionFailureReason? GetConnectionFailureReason()
        {
            return _lastConnectionFailure;
        }
        /// <summary>
        /// In Bluetooth mode a live link is broken only after the user confirms, while an idle one
        /// goes straight back to the device list. In USB mode the user is told to switch to
        /// Bluetooth.
        /// </summary>
        public void OnConnectionButtonPressed(object sender, EventArgs args)
        {
            if (ConnectionType == ConnectionType.Bluetooth)
            {
                if (IsConnected)
                {
                    _alertService.ShowConfirmationDlg("Break Connection",
                        "Do you want to connect another device?", BreakBleConnection, null);
                }
                else
                {
                    BreakBleConnection();
                }
            }
            else
            {
                ShowAlert(this, new AlertArgs("SD-Remote is set to connect via USB",
                    "To connect via Bluetooth, select Bluetooth in the Settings tab.", "OK"));
            }
        }

        /// <summary>
        /// SendBleDisconnectRequest already closes the ports and fetches access again; the devices
        /// are then closed on that new access before the list is shown and scanning restarts.
        /// </summary>
        void BreakBleConnection()
        {
            if (ConnectionType == ConnectionType.Bluetooth)
            {
                SendBleDisconnectRequest();
                CloseMidiDevices();
                ShowDeviceList(this, new EventArgs());
                RestartScan();
            }
        }

        public void ClearConnectionFailureReason()
        {
            _lastConnectionFailure = null;
        }

        void SetConnectionFailureReason(ConnectionFailureReason r)
        {
            _lastConnectionFailure = r;
        }

		/// <summary>
		/// Counts device info requests for the current USB attempt. It is reset when the status
		/// becomes Connected, NotConnected or NoMidiConnections.
		/// </summary>
		int _usbConnectionAttempt = 0;
		const int MAX_USB_CONNECTION_ATTEMPTS = 3;

		/// <summary>
		/// Starts a USB connection, replacing a BLE link if one is up. Nothing happens when already
		/// connected over USB or while connecting. On success the status moves to Connecting and
		/// the device info handshake starts; notify controls whether a missing port is explained to
		/// the user.
		/// </summary>
		public void ConnectToUSB(bool notify = false)
		{

			if(ConnectionType != ConnectionType.USB) { return; }

			// Reset reconnect info...
			ReconnectToLastDevice = false;
			ConnectedBLESerial = string.Empty;


            
            if ((AppConnectionStatus == ConnectionStatus.Connected) && (midiInput.Details.MidiInterfaceType == MidiInterfaceType.BluetoothLE))
            {
                SendBleDisconnectRequest();
                access.CloseDevices();

                if (!OpenMidiPorts( MidiInterfaceType.USB, notify))
                {
                    SetConnectionStatus(ConnectionStatus.NotConnected);
                }
                else
                {
                    // SendDeviceInfoRequest also sets Connecting synchronously. When this queued
                    // call runs and the status is still Connecting, SetConnectionStatus only
                    // updates MidiBankHelper and returns.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SetConnectionStatus(ConnectionStatus.Connecting);
                    });
                    SendDeviceInfoRequest();
                }
            }
            else if ((AppConnectionStatus != ConnectionStatus.Connected) &&(AppConnectionStatus != ConnectionStatus.Connecting))
            {
                SendBleDisconnectRequest();
                access.CloseDevices();

                if (!OpenMidiPorts( MidiInterfaceType.USB, notify))
                {
                    SetConnectionStatus(ConnectionStatus.NotConnected);
                }
                else
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => 
                    {
                        SetConnectionStatus(ConnectionStatus.Connecting);
                    });
                    SendDeviceInfoRequest();
                }
            }


        }

        /// <summary>
        /// Reached from the BLE Open notification. It is skipped while already Connecting, so a
        /// second Open does not start a parallel retry loop.
        /// </summary>
        public void DoConnectMidi()
        {
            if (AppConnectionStatus != ConnectionStatus.Connecting)
            {
                SendDeviceInfoRequest();
            }
        }

        /// <summary>
        /// The device's answer to SendConnectionRequest. Success stops scanning, hides the password
        /// screen and marks the link Connected, then decides whether the stored meter group can be
        /// sent again. Failure is recorded as ConnectionRefused and the ports are closed on the
        /// main thread.
        /// </summary>
        public void OnConnectionConfirmation(bool success)
        {
            if (success)
            {
                StopBLEScan();
				Device.BeginInvokeOnMainThread(() => { HidePasswordScreen(this, new EventArgs()); });
				SetConnectionStatus(ConnectionStatus.Connected);

                // Trace: on the first connection the Model setter left _prevModel at Unknown, so
                // it is set to the new model here and the meter group is validated rather than
                // discarded.
                if (_prevModel == ModelID.Unknown) //fresh start, ignore previous model (could be unknown if never connected)
				{
                    _prevModel = _model; 
				}
                if (_model != _prevModel) // changing units, ignore channel lists
                {
                    MidiBankHelper.MeterGroupValid = false;
                } 
                else //validate meter settings
                {
                    MidiBankHelper.MeterGroupValid = true; // start as valid
                    if (!Version7FeaturesSupported)// Below V7.x firmware only support meter groups 1-8, 9-16.
                    {
                        MidiBankHelper.MeterGroupValid = true;
    
						if ((MeterGroup == TelneMex.MeterGroup.Chan1_16) || (MeterGroup == TelneMex.MeterGroup.Chan17_32))
						{
                            MidiBankHelper.MeterGroupValid = false;  // any other setting changed meterGroup
                        }
					}
                    else
                    {
                        MidiBankHelper.MeterGroupValid = true;
                        // With v7 features the allowed groups depend on the model. The enum's
                        // default model rejects only BusesOutputs833; _888 rejects the channel
                        // 17–32 groups and BusesOutputs833; _833 also rejects 1–16, 9–16, Buses
                        // and Outputs.
                        if (_model == default(ModelID))
                        {
						    MidiBankHelper.MeterGroupValid = !(MeterGroup == TelneMex.MeterGroup.BusesOutputs833);
						}
                        else if (_model == ModelID._888)
                        {
                            MidiBankHelper.MeterGroupValid = !((MeterGroup == TelneMex.MeterGroup.Chan17_32) || (MeterGroup == TelneMex.MeterGroup.Chan17_24)
                            || (MeterGroup == TelneMex.MeterGroup.Chan25_32) || (MeterGroup == TelneMex.MeterGroup.BusesOutputs833));

                        }
						else if (_model == ModelID._833)
						{
							MidiBankHelper.MeterGroupValid = !((MeterGroup == TelneMex.MeterGroup.Chan17_32) || (MeterGroup == TelneMex.MeterGroup.Chan17_24)
								                                     || (MeterGroup == TelneMex.MeterGroup.Chan25_32) || (MeterGroup == TelneMex.MeterGroup.Chan1_16)
								                                     || (MeterGroup == TelneMex.MeterGroup.Chan9_16) || (MeterGroup == TelneMex.MeterGroup.Buses)
								                                     || (MeterGroup == TelneMex.MeterGroup.Outputs));

						}

					}
                }
                // A valid group is sent to the device again. Otherwise the helper state is cleared
                // and Chan1_8 is assigned, which the MeterGroup setter sends while an output is
                // open.
                if (MidiBankHelper.MeterGroupValid)
                {
                    SendMeterGroup();
                }
                else
                {
                    MidiBankHelper.ClearState();
                    // setting to default to sync w/new default
                    MeterGroup = TelneMex.MeterGroup.Chan1_8;
                }
            }
            else
            {
				Device.BeginInvokeOnMainThread(() =>
				{
					SetConnectionFailureReason(ConnectionFailureReason.ConnectionRefused);
					ConnectionFailed(this, new ConnectionFailedEventArgs(ConnectionFailureReason.ConnectionRefused));
					CloseMidiPorts();
					
				});
            }
        }

        /// <summary>
        /// Starts or retries the handshake. Over Bluetooth it gives up once _connectionTimeout is
        /// gone, which happens after a timeout or once device info has arrived. Over USB it counts
        /// attempts: calls 1 to 3 send, and the 4th closes the ports, logs "Failed after 3
        /// attempts" and reports NoResponse.
        /// </summary>
        private void SendDeviceInfoRequest()
        {
            try
            {
                if(ConnectionType.Bluetooth == this.ConnectionType)
                {
                    if (_connectionTimeout == null)
                    {
                        LogToConsole("SendDeviceInfoRequest - connection timed out. Giving up...");
                        return;
                    }
                }
                else
                {
                    // Don't use the timeout for USB because we can get here asynchronously,
                    // and we don't want to be 'minding the store' while it happens...
                    _usbConnectionAttempt++;
                    if (_usbConnectionAttempt > MAX_USB_CONNECTION_ATTEMPTS)
                    {
                        LogToConsole($"Failed after {_usbConnectionAttempt - 1} attempts...");
                        CloseMidiPorts();
                        SetConnectionStatus(ConnectionStatus.NotConnected);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SetConnectionFailureReason(ConnectionFailureReason.NoResponse);
                            ConnectionFailed(this, new ConnectionFailedEventArgs(ConnectionFailureReason.NoResponse));
                        });
                        return;
                    }
                }

                LogToConsole("***Sending Device Info***");
                // Moving to Connecting from another status clears _gotDeviceInfo in
                // SetConnectionStatus, so the coming reply is accepted.
                SetConnectionStatus(ConnectionStatus.Connecting);

                LogToConsole("SendDeviceInfoRequest... " + DateTime.Now.ToString());


                var pack = new byte[]
                {
                0xF0,
                0x00,
                SysExId.RenveVex[0],
                SysExId.RenveVex[1],
                0x00,
                0x03,
                0x00,
                0xF7        // End of packet
                };

                SendPacket(pack);

                // One-shot retry: the callback returns false, so the timer never repeats by
                // itself. It resends only while still Connecting without a reply, and each resend
                // schedules the next one.
                Device.StartTimer(CONNECTION_TIMEOUT, () =>
                {
                    // No Status update ?  Try again...
                    if (AppConnectionStatus == ConnectionStatus.Connecting && !_gotDeviceInfo)
                    {
                        LogToConsole("Connection Attempt Timed Out " + DateTime.Now.ToString());
                        SendDeviceInfoRequest();
                    }
                    return false;
                });
            }
            catch(Exception)
            {

            }
        }



		/// <summary>
		/// Raises ProtocolVersionChanged synchronously on the calling thread, and only when the
		/// value changes.
		/// </summary>
		public uint ProtocolVersion
		{
			get { return _ProtocolVersion; }
			private set
			{
				if (_ProtocolVersion != value)
				{
					_ProtocolVersion = value;
					ProtocolVersionChanged(this, new EventArgs());
				}
			}
		}

        public event EventHandler ProtocolVersionChanged;
		public event EventHandler DeviceModelUpdated;
		/// <summary>
		/// Every assignment moves the old model into _prevModel, even when the value is the same,
		/// and updates MidiBankHelper before the main-thread notification.
		/// </summary>
		public ModelID Model
		{
			get { return _model; }
			private set
			{
				_prevModel = _model;
                MidiBankHelper.Model = value;
                _model = value;
                MainThread.BeginInvokeOnMainThread(()
					=> { DeviceModelUpdated(this, new EventArgs()); });
			}
		}

		private PluginIDs _plugins = PluginIDs.None;
		public PluginIDs PluginIDs
		{
			get
			{
				return _plugins;
			}
			set { _plugins = value; }
		}
		public event EventHandler<OnChannelSourceRestricted> ChannelSourceRestricted = delegate { };
		/// <summary>
		/// Deserialises the restriction notice; a null result or any parse error is ignored.
		/// </summary>
		public void OnChannelSourceRestrictedReceived(string json)
		{
			try
			{
				var restricted = JsonConvert.DeserializeObject<OnChannelSourceRestricted>(json);
				if (restricted != null)
				{
                    ChannelSourceRestricted?.Invoke(this, restricted);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// These routing callbacks come from the incoming message handlers. Each one only moves the
		/// change to the main thread as event arguments.
		/// </summary>
		public void OnUpdateChannelToBusRoute(TelneMex.Bus destinationBus, EightSeriesSignals sourceChannel, TelneMex.ChannelToBusRoute routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateChannelToBusRouteChange?.Invoke(this, new BusRoutingEventArgs<EightSeriesSignals, TelneMex.ChannelToBusRoute>(destinationBus, sourceChannel, routed)));
		}

		public void OnUpdateBusToBusRoute(TelneMex.Bus destinationBus, TelneMex.Bus sourceBus, bool routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateBusToBusRouteChange(this, new BusRoutingEventArgs<TelneMex.Bus, bool>(destinationBus, sourceBus, routed)));
		}

		public void OnUpdateComReturnToBusRoute(TelneMex.Bus destinationBus, TelneMex.ComReturn sourceComReturn, bool routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateComReturnToBusRouteChange(this, new BusRoutingEventArgs<TelneMex.ComReturn, bool>(destinationBus, sourceComReturn, routed)));
		}

		internal void OnUpdateAnalogOutputChannelRoute(TelneMex.AnalogOutput outputDestination, TelneMex.AnalogOutputSource outputSource, EightSeriesSignals sourceChannel, TelneMex.ChannelToBusRoute channelToBusRoute)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateAnalogOutputToChannelRoute(this, new AnalogOutputRoutingEventArgs<EightSeriesSignals, TelneMex.ChannelToBusRoute>(outputDestination, outputSource, sourceChannel, channelToBusRoute)));
		}

		internal void OnUpdateAnalogOutputBusRoute(TelneMex.AnalogOutput outputDestination, TelneMex.AnalogOutputSource outputSource, TelneMex.Bus sourceBus, bool routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateAnalogOutputToBusRoute(this, new AnalogOutputRoutingEventArgs<TelneMex.Bus, bool>(outputDestination, outputSource, sourceBus, routed)));
		}

		internal void OnUpdateAnalogOutputComReturnRoute(TelneMex.AnalogOutput outputDestination, TelneMex.AnalogOutputSource outputSource, TelneMex.ComReturn sourceComReturn, bool routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateAnalogOutputToComReturnRoute(this, new AnalogOutputRoutingEventArgs<TelneMex.ComReturn, bool>(outputDestination, outputSource, sourceComReturn, routed)));
		}

		/// <summary>
		/// Silence routes carry EightSeriesSignals._1 and a fixed flag, which is false here and
		/// true in the digital version.
		/// </summary>
		internal void OnUpdateAnalogOutpuSilenceRoute(TelneMex.AnalogOutput outputDestination, TelneMex.AnalogOutputSource outputSource)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateAnalogOutputSilenceRoute(this, new AnalogOutputRoutingEventArgs<EightSeriesSignals, bool>(outputDestination, outputSource, EightSeriesSignals._1, false)));
		}

		internal void OnUpdateDigitalOutputChannelRoute(DigitalOutputType type, uint outputDestination, EightSeriesSignals sourceChannel, TelneMex.ChannelToBusRoute channelToBusRoute)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateDigitalOutputToChannelRoute(this, new DigitalOutputRoutingEventArgs<EightSeriesSignals, TelneMex.ChannelToBusRoute>(type, outputDestination, sourceChannel, channelToBusRoute)));
		}

		internal void OnUpdateDigitalOutputBusRoute(DigitalOutputType type, uint outputDestination, TelneMex.Bus sourceBus, bool routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateDigitalOutputToBusRoute(this, new DigitalOutputRoutingEventArgs<TelneMex.Bus, bool>(type, outputDestination, sourceBus, routed)));
		}

		internal void OnUpdateDigitalOutputComReturnRoute(DigitalOutputType type, uint outputDestination, TelneMex.ComReturn sourceComReturn, bool routed)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateDigitalOutputToComReturnRoute(this, new DigitalOutputRoutingEventArgs<TelneMex.ComReturn, bool>(type, outputDestination, sourceComReturn, routed)));
		}

		internal void OnUpdateDigitalOutpuSilenceRoute(DigitalOutputType type, uint outputDestination)
		{
			MainThread.BeginInvokeOnMainThread(() => UpdateDigitalOutputSilenceRoute(this, new DigitalOutputRoutingEventArgs<EightSeriesSignals, bool>(type, outputDestination, EightSeriesSignals._1, true)));
		}

		public event EventHandler<JObject> DeviceInfoReceived = delegate { };
		/// <summary>
		/// Handles the device info reply and accepts only the first one per attempt. It stops both
		/// timeouts, passes the raw JSON on, then validates step by step. A unit is valid only if
		/// product_family is 0, model_id names a supported model, the firmware and protocol
		/// versions are integers and serial_num is a string. A valid unit gets a connection
		/// request; anything else fails as UnsupportedDevice, or as UnsupportedFirmware when the
		/// iOS firmware check failed.
		/// </summary>
		public void OnDeviceInfoReceived(JObject json)
		{
            if (_gotDeviceInfo)
            {
                return;
            }
            _gotDeviceInfo = true;
			try
			{
				_reconnectDialogShown = false;
				if (_connectionTimeout != null) { _connectionTimeout.Dispose(); }
				if (_reconnectionTimeout != null) { _reconnectionTimeout.Dispose(); }

			}
			catch (Exception)
			{
			}
			finally
			{
				_connectionTimeout = null;
				_reconnectionTimeout = null;
			}

			bool validDeviceFound = false;
            bool firmwareSupported = true;

			if (json != null)
			{
				// Subscribers get the JSON before any validation, so they also see replies that
				// are later rejected.
				DeviceInfoReceived(this, json);

				if (json.ContainsKey("product_family"))
				{
					var tmp = json["product_family"];
					if (tmp != null && tmp.Type == JTokenType.Integer)
					{
						if ((int)tmp == 0)
						{
							// PluginIDs is rebuilt from scratch for each reply. License values
							// other than 2, 4 or 8, and extra_channels of 0 or less, add no flag.
							PluginIDs = PluginIDs.None;

							if (json.ContainsKey("licenses"))
							{
								var licenses = json["licenses"] as JObject;
								if (licenses != null)
								{
									if (licenses.ContainsKey("cedar"))
									{
										var cedar = licenses["cedar"];
										if (cedar.Type == JTokenType.Integer)
										{
											switch((int) cedar)
											{
												case 2:
													PluginIDs |= PluginIDs.Cedar_2;
													break;
												case 4:
													PluginIDs |= PluginIDs.Cedar_4;
													break;
												case 8:
													PluginIDs |= PluginIDs.Cedar_8;
													break;
											}
										}
									}
									if (licenses.ContainsKey("extra_channels"))
									{
										var extra = licenses["extra_channels"];
										if (extra.Type == JTokenType.Integer && (int)extra > 0)
										{
											PluginIDs |= PluginIDs.ExtendedChannelPlugin;
										}
									}
									if (licenses.ContainsKey("noise_assist"))
									{
										var noiseAssist = licenses["noise_assist"];
										if (noiseAssist.Type == JTokenType.Integer)
										{
											switch ((int) noiseAssist)
											{
												case 2:
													PluginIDs |= PluginIDs.NoiseAssist_2;
													break;
												case 4:
													PluginIDs |= PluginIDs.NoiseAssist_4;
													break;
												case 8:
													PluginIDs |= PluginIDs.NoiseAssist_8;
													break;
											}
										}
									}
								}
							}
							// Device Type... look for a value that we understand
							if (json.ContainsKey("model_id"))
							{
								var tmpDeviceType = json["model_id"];
								if (tmpDeviceType != null && tmpDeviceType.Type == JTokenType.Integer)
								{
									// The integer is cut to a byte before the cast, so 260 becomes
									// model 4.
									this.Model = (ModelID)(byte)(int)tmpDeviceType;

									if(Model.IsSupported())
									{
										if (json.ContainsKey("fw_ver_maj"))
										{
											var fvm = json["fw_ver_maj"];
											if (fvm != null && fvm.Type == JTokenType.Integer)
											{
												var fwVersionMajor = (int)fvm;

												if (json.ContainsKey("fw_ver_min"))
												{
													var fwv = json["fw_ver_min"];
													if(fwv != null && fwv.Type == JTokenType.Integer)
													{
														var fwVersionMinor = (int)fwv;

                                                        // iOS requires firmware 3.21 or later: 2.x and 3.20
                                                        // fail, while 3.21 and 4.0 pass. Other platforms
                                                        // skip this check.
                                                        if (Device.RuntimePlatform == Device.iOS)
                                                        {
                                                            firmwareSupported = false;
                                                            if (fwVersionMajor < 3)
                                                            {
                                                                //break out!
                                                            }
                                                            else if (fwVersionMajor == 3)
                                                            {
                                                                if (fwVersionMinor < 21)
                                                                {
                                                                    //break out!
                                                                }
                                                                else
                                                                {
                                                                    firmwareSupported = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                firmwareSupported = true;
                                                            }
                                                        }

                                                        if (firmwareSupported)
                                                        {
                                                            // Firmware 7.x and later turns on v7 features. False
                                                            // take needs 7.20 or any major version above 7, so
                                                            // 7.19 gives false and 8.0 gives true. Below 7
                                                            // neither flag is changed here.
                                                            if (fwVersionMajor >= 7)
                                                            {
                                                                Version7FeaturesSupported = true;

                                                                if (fwVersionMajor > 7 || fwVersionMinor >= 20)
                                                                {
                                                                    FalseTakeSupported = true;
                                                                }
                                                                else
                                                                {
                                                                    // See Rw #321
                                                                    FalseTakeSupported = false;
                                                                }
                                                            }

                                                            var verMaj = json["protocol_ver_maj"];
                                                            var verMin = json["protocol_ver_min"];
                                                            if (verMaj != null && verMin != null && verMaj.Type == JTokenType.Integer && verMin.Type == JTokenType.Integer)
                                                            {
                                                                // The reported protocol is capped at
                                                                // DESIRED_PROTOCOL_VERSION: a reported 1 is kept,
                                                                // while a reported 5 becomes 2.
                                                                uint protocolVer = MidiDataConverter.To14BitValue((byte)verMaj, (byte)verMin);
                                                                if(protocolVer  < DESIRED_PROTOCOL_VERSION)
                                                                {
                                                                    this.ProtocolVersion = protocolVer;
                                                                }
                                                                else
                                                                {
                                                                    this.ProtocolVersion = DESIRED_PROTOCOL_VERSION;
                                                                }
                                                                var serNum = json["serial_num"];
                                                                if (serNum != null && serNum.Type == JTokenType.String)
                                                                {
                                                                    if (ConnectionType == ConnectionType.Bluetooth)
                                                                    {
                                                                        this.ConnectedBLESerial = serNum + "";

                                                                        this.ReconnectToLastDevice = true;     // Essential to do this *after* we get the Serial # above...
                                                                    }
                                                                    // A USB unit with a serial is valid too, but only
                                                                    // Bluetooth keeps the serial for reconnects.
                                                                    validDeviceFound = true;
                                                                }
                                                            }

														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
            // A firmware rejection overrides everything else found in the reply.
            if(!firmwareSupported)
            {
                validDeviceFound = false;  // Forces disconnect and shows FW error
            }

            if(validDeviceFound)
			{
				SendConnectionRequest();
			}
			else
			{
                // The flag is copied so the queued lambda reports the outcome of this reply.
                var fw = firmwareSupported;
				Device.BeginInvokeOnMainThread(() =>
				{
                    ConnectionFailureReason f = fw ? ConnectionFailureReason.UnsupportedDevice : ConnectionFailureReason.UnsupportedFirmware;
					SetConnectionFailureReason(f);
					ConnectionFailed(this, new ConnectionFailedEventArgs(f));
					CloseMidiPorts();
				});
			}
		}

        /// <summary>
        /// Builds the identify message from the six header bytes, the tablet's name as ASCII and
        /// 0xF7. Example: a name of "Tab" gives a 10-byte message. Encoding.ASCII turns non-ASCII
        /// characters into '?'.
        /// </summary>
        private void SendIndentifyRequest()
        {
            byte[] nameBuf = Encoding.ASCII.GetBytes(DeviceInfo.Name);
            byte[] pack = {
                    0xF0,
                    0x00,
                    SysExId.RenveVex[0],
                    SysExId.RenveVex[1],
                    0x00,
                    0x08
                };

            byte[] newBuf = new byte[pack.Length + nameBuf.Length + 1];
            Buffer.BlockCopy(pack, 0, newBuf, 0, pack.Length);
            Buffer.BlockCopy(nameBuf, 0, newBuf, pack.Length, nameBuf.Length);

            newBuf[newBuf.Length-1] = 0xF7;

            SendPacket(newBuf);
        }

		/// <summary>
		/// Asks the device to connect at the negotiated ProtocolVersion, split into two 7-bit
		/// bytes.
		/// </summary>
		private void SendConnectionRequest()
		{
			MidiDataConverter.DataBytesFrom14Bits(ProtocolVersion, out byte yy, out byte xx);
			var pack = new byte[]
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0],
				SysExId.RenveVex[1],
				0x00,
				0x00,
				0x01,
				yy,
				xx,
				0xF7

			};

			SendPacket(pack);
		}

        /// <summary>
        /// Wraps the authentication answer in the 0x06 SysEx frame. A null response sends nothing.
        /// The bytes are sent unchanged, so they must already be 7-bit data.
        /// </summary>
        public void SendAuthenticationResponse(IList<byte> response)
		{
			if(response == null){ return; }
			var buf = new List<byte>
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0],
				SysExId.RenveVex[1],
				0x00,
				0x06
			};

			buf.AddRange(response);
			buf.Add(0xF7);

			SendPacket(buf.ToArray());
		}

		/// <summary>
		/// Drops pending trim updates before the status change, so nothing queued goes out after
		/// the link counts as down.
		/// </summary>
		internal void Disconnect()
		{
			_updateThread.Reset();
			SetConnectionStatus(ConnectionStatus.NotConnected);
		}

		/// <summary>
		/// Single point for status changes. MidiBankHelper always hears the status, but the rest
		/// runs only on an actual change. Leaving Connected schedules a reset of channel state;
		/// reaching Connected clears both timeouts and the USB attempt count; disconnected states
		/// zero the meters. The view is then updated on the main thread.
		/// </summary>
		private void SetConnectionStatus(ConnectionStatus newStatus)
		{
            MidiBankHelper.UpdateConnectionStatus(newStatus);

			if (AppConnectionStatus == newStatus) { return; }
            // Reset the Defaults on disconnect?  Only if we were connected
            bool resetDefaults = (AppConnectionStatus == ConnectionStatus.Connected);
			
            TokenSource.Cancel();
            TokenSource = new CancellationTokenSource();
			LogToConsole($"{newStatus}");
			AppConnectionStatus = newStatus;
			if (AppConnectionStatus == ConnectionStatus.Connected)
			{
				_usbConnectionAttempt = 0;
                this.HideAlert(this, new EventArgs());
                try
                {
                    if (_connectionTimeout != null)
                    {
                        _reconnectDialogShown = false;
                        _connectionTimeout.Dispose();
                        _connectionTimeout = null;
                    }
                    if (_reconnectionTimeout != null)
                    {
                        _reconnectionTimeout.Dispose();
                        _reconnectionTimeout = null;
                    }
                }
                catch(Exception)
                {
                    // If disposing the timers throws, the method returns here and skips the
                    // firmware alert and the view update.
                    return;
                }
			}

			if (AppConnectionStatus == ConnectionStatus.NoMidiConnections 
			    || ConnectionStatus.NotConnected == AppConnectionStatus)
			{
                _usbConnectionAttempt = 0;
                ClearMeters();
			}

			switch (AppConnectionStatus)
			{
			case ConnectionStatus.Connected:
				{
					// A value below 2 means the device reported an older protocol in
					// OnDeviceInfoReceived.
					if (ProtocolVersion < DESIRED_PROTOCOL_VERSION)
					{
						this.ShowAlert(this, new AlertArgs("Firmware Out-Of-Date",
							"The device's firmware is out-of-date. Some features and functionality may not be available.", "OK"));
					}
                }
					break;
			default:
					// Any status other than Connected, including Connecting, allows the next
					// device info reply to be accepted.
					_gotDeviceInfo = false;
					break;
			}

			Device.BeginInvokeOnMainThread(() => {  
				PerformInitialConnectionLogic(newStatus);
                if (resetDefaults)
                {
                    ResetDefaultsOnDiscconnect();
                }
			});

		}
        /// <summary>
        /// Pushes off values for the 32 channels (arm, mute, power off and source 0), arm and mute
        /// for BusL to Bus10, and mute for OutL to X10. Each call queues its event on the main
        /// thread, so listeners see the events after this method returns.
        /// </summary>
        private void ResetDefaultsOnDiscconnect()
        {
            // Arm State and Mute
            for (var i = (byte)EightSeriesSignals._1; i <= (byte)EightSeriesSignals._32; ++i)
            {
                OnArmChange((EightSeriesSignals)i, SignalType.Channel_asActual, false);
                OnMuteChange((EightSeriesSignals)i, SignalType.Channel_asActual, false);
                OnChannelPowerChange((EightSeriesSignals)i, SignalType.Channel_asActual, false);
                OnSourceChange((EightSeriesSignals)i, SignalType.Channel_asActual, 0);
            }

            for (var i = (byte)EightSeriesSignals.BusL; i <= (byte)EightSeriesSignals.Bus10; ++i)
            {
                OnArmChange((EightSeriesSignals)i, SignalType.BusOrOutput_asActual, false);
                OnMuteChange((EightSeriesSignals)i, SignalType.BusOrOutput_asActual, false);

            }
            for (var i = (byte)EightSeriesSignals.OutL; i <= (byte)EightSeriesSignals.X10; ++i)
            {
                OnMuteChange((EightSeriesSignals)i, SignalType.BusOrOutput_asActual, false);
            }
        }
        /// <summary>
        /// On disconnect the v7 change event fires once either way: through the setter when the
        /// flag was true, or directly when it was already false. FalseTakeSupported goes back to
        /// true, so that default holds until the next device reports.
        /// </summary>
        private void PerformInitialConnectionLogic(ConnectionStatus newStatus)
        {
            if (newStatus != ConnectionStatus.Connected)
			{
				_transportState = TransportState.Stopped;
			}
			ConnectionStatusUpdated(this, new ConnectStatusArgs(newStatus));

			switch (newStatus)
			{
				case ConnectionStatus.NotConnected:
					if (Version7FeaturesSupported)
					{
						Version7FeaturesSupported = false;
					}
					else
					{
						// Tell app we *didnt* support these features...
						Version7FeaturesSupportedChanged(this, new EventArgs());
					}
					FalseTakeSupported = true;
					break;
				case ConnectionStatus.Connected:
					// Tell app we do support these features...
					Version7FeaturesSupportedChanged(this, new EventArgs());

					break;

			}
        }

		/// <summary>
		/// Forwards the device's file-transfer state to the main thread.
		/// </summary>
		public void HandleFileTransferModeChange(byte Enabled)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				HandleFileTransferModeChangeEvent(this, Enabled);
			});
		}

		/// <summary>
		/// The enable byte must stay below 0x80 to remain a valid SysEx data byte.
		/// </summary>
		public void RequestFileTransferMode(byte enable)
		{
			var pack = new byte[]
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0],
				SysExId.RenveVex[1],
				0x00,
				0x0D,
				enable,
				0xF7
			};

			SendPacket(pack);

		}

        /// <summary>
        /// Sends no message. It ends the link by closing the ports with both flags true.
        /// </summary>
        internal void SendBleDisconnectRequest()
        {
            CloseMidiPorts();
        }

        public event EventHandler ShowPasswordScreen;
        public event EventHandler PasswordFailed;
        public event EventHandler HidePasswordScreen;

        /// <summary>
        /// PasswordFailed is raised with the boxed SendingStoredPassword as its sender, so
        /// listeners can tell a rejected stored password from a typed one.
        /// </summary>
        public void HandlePasswordFailure()
        {
            Device.BeginInvokeOnMainThread(() => { ShowPasswordScreen(this, new EventArgs()); });
            Device.BeginInvokeOnMainThread(() => { PasswordFailed(SendingStoredPassword, new EventArgs()); });
        }

        /// <summary>
        /// Looks up a password stored under ConnectedBLESerial, blocking on SecureStorage. A
        /// missing or unreadable entry shows the password screen; a stored one is decoded from
        /// Base64 and sent marked as stored.
        /// </summary>
        public void HandlePasswordRequest()
        {
            string base64Password = null;

            try
            {
               base64Password = SecureStorage.GetAsync(ConnectedBLESerial).Result;
            }
            catch (Exception)
            {
                base64Password = null;
            }

            if (base64Password == null)
            {
                Device.BeginInvokeOnMainThread(() => { ShowPasswordScreen(this, new EventArgs()); });
                return;
            }
            else
            {

                SendPassword(Convert.FromBase64String(base64Password), true);
            }
        }

        bool SendingStoredPassword;

        /// <summary>
        /// The password is spread into 7-bit bytes by SwizzleTo7Bits before framing, and the stored
        /// flag is kept for HandlePasswordFailure.
        /// </summary>
        public void SendPassword(byte[] password, bool wasStored = false)
        {
            var buffer = new List<byte>
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0],
				SysExId.RenveVex[1],
				0x00,
				0x0A
			};

            buffer.AddRange(MidiDataConverter.SwizzleTo7Bits(password.ToList()));

            buffer.Add(0xF7);

            SendingStoredPassword = wasStored;
            SendPacket(buffer.ToArray());
        }

        /// <summary>
        /// Backs out of the password prompt. Auto-reconnect is disabled first, so
        /// ReconnectToLastDevice is already false when the port removal is handled. The ports are
        /// then closed, the thread waits one second and the ports are closed again before scanning
        /// restarts.
        /// </summary>
        public void CancelPassword()
        {
			HidePasswordScreen(this, new EventArgs());
			DisableAutoReconnect();
			SendBleDisconnectRequest();
			// Blocks the calling thread for BLEDeviceListPeriodMS.
			Task.Delay(BLEDeviceListPeriodMS).Wait();

			CloseMidiPorts();
            EnableBleDeviceList();
			RestartScan();

        }

        /// <summary>
        /// Clamps to the 14-bit range and truncates: 20000.7 becomes 16383, 12.9 becomes 12 and -3
        /// becomes 0. The value is queued on the throttle thread rather than sent, and a value
        /// equal to the last stored one is not sent again.
        /// </summary>
        public void SetTrimValue(byte chan, SignalType signalType, double value)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);

            value = Math.Max(value, 0);
            value = Math.Min(value, 16383);
            uint i = (uint)value;
            _updateThread.UpdateTrim(chan, i);
        }


        /// <summary>
        /// Queued like trim. The channel goes through the raw conversion, and the throttle later
        /// sends it as an already converted channel.
        /// </summary>
        public void SetDelayValue(byte chan, SignalType signalType, uint value)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank_raw(chan, signalType);

            _updateThread.UpdateDelay(chan, value);
        }

        /// <summary>
        /// Sends trim as two control changes on MIDI channel chan/8: the low 7 bits to controller
        /// 0x38 plus the index, then bits 7 to 13 to 0x18 plus the index. Example: chan 13 and val
        /// 1000 give status 0xB1, then 0x3D 104 and 0x1D 7.
        /// </summary>
        void SendTrimUpdate(int chan, SignalType signalType, uint val)
		{
            chan = MidiBankHelper.EnsureChannel_isMIDIBank((byte)chan, signalType);

			var bank = (byte)(chan / 8);
			chan %= 8;

			var status = (byte)(0xB0 | bank);
			var data1 = (byte)(0x38 + chan);
			var data2 = (byte)(val & 0x7F);
			var data = new byte[] { status, data1, data2 };
			SendPacket(data);

			data1 = (byte)(0x18 + chan);
			var data3 = (byte)((val & 0x3f80) >> 7);
			var data4 = new byte[] { status, data1, data3 };
			SendPacket(data4);
		}

		/// <summary>
		/// Pan is one control change, controller 0x10 plus the index on MIDI channel chan/8, with
		/// the value clamped to 0..127. Example: chan 10 and value 64 give 0xB1 0x12 64.
		/// </summary>
		public void SetPanValue(byte chan, SignalType signalType, double value)
		{
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);

            var bank = (byte)(chan / 8);
			chan %= 8;

			var status = (byte)(0xB0 | bank);
			var data1 = (byte)(0x10 + chan);
            value = Math.Max(0, value);
            value = Math.Min(127, value);
			var data2 = (byte)value;
			var data = new byte[] { status, data1, data2 };
			SendPacket(data);
		}

		/// <summary>
		/// Faders use pitch bend. The bank-converted channel is ORed into the status byte, and
		/// MidiDataConverter splits the 14-bit value into the two data bytes.
		/// </summary>
		public void SetFaderValue(byte chan, SignalType signalType, ushort value)
		{
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);

			var channel = (byte)((int)MidiConstants.STATUS_PITCH_BEND | chan);

			MidiDataConverter.DataBytesFrom14Bits(value, out byte data2, out byte data1);
			var data = new byte[] { channel, data1, data2 };
			SendPacket(data);
		}


        /// <summary>
        /// Ignores None, so the previous group always holds a real group.
        /// </summary>
        public TelneMex.MeterGroup PreviousMeterGroup
        {
            get{
                return _previousMeterGroup;
            }
            private set
            {
                if(value != TelneMex.MeterGroup.None)
                {
                    _previousMeterGroup = value;
                }
            }
        }

		/// <summary>
		/// A write takes effect only while an output port is open and no background load is
		/// running; otherwise the assignment is dropped. A change records the old group, updates
		/// MidiBankHelper and sends the new group at once.
		/// </summary>
		public TelneMex.MeterGroup MeterGroup
		{
			get
			{
				lock(_meterGroupLock)
				{
					return _meterGroup;
				}
			}
			set
			{
				lock(_meterGroupLock)
				{
					if(midiOut!=null)
					{
                        if (MidiBankHelper.IsLoadingInBackground == false) // don't over-write settings while loading on back-thread (otherwise will loose user settings!)
                        {
                            PreviousMeterGroup = _meterGroup;
                            MidiBankHelper.MeterGroup = value;
                            _meterGroup = value;
                            SendMeterGroup();
                        }
					}
				}
			}
		}

		/// <summary>
		/// Sends the current group as a single byte. The shared lock keeps that byte consistent
		/// with a concurrent MeterGroup write, and because C# locks are reentrant the setter can
		/// call this while holding the lock.
		/// </summary>
		private void SendMeterGroup()
		{
			lock(_meterGroupLock)
			{
				var pack = new byte[]
				{
					0xF0,
					0x00,
					SysExId.RenveVex[0],
					SysExId.RenveVex[1],
					0x02,
					0x01,
					(byte)_meterGroup,
					0xF7
				};

				SendPacket(pack);
			}
		}

		public void PassMeterEvent(object sender, MeterUpdateArgs args)
		{
			MetersUpdated?.Invoke( this, args );
		}

        /// <summary>
        /// Sends a zero meter update so views clear stale levels when the link drops.
        /// </summary>
        private void ClearMeters()
        {
            var args = new MeterUpdateArgs(0);
            PassMeterEvent(this, args);
		}

        #endregion
		/// <summary>
		/// Button notes are grouped by masking off the low three bits, which hold the position
		/// within a bank of eight: 0x13 &amp; 0xF8 gives 0x10. Events arriving while not Connected
		/// are dropped on the main thread. The left and right arm group is split again by the full
		/// command into solo and arm events.
		/// </summary>
		public void OnDeviceButtonEvent(object sender, MidiNoteOnArgs args)
		{
            Device.BeginInvokeOnMainThread(() => {
                if (!IsConnected) { return; }

                // The mask must match the MCUCommands base values, or buttons fall through without
                // raising any event.
                switch ((MCUCommands)(byte)((byte)args.Command & 0xF8))
                {
                    case MCUCommands.ArmBase:
                    case MCUCommands.SoloBase:
                    case MCUCommands.MuteBase:
                    case MCUCommands.OnOffBase:
                        ChannelSettingStatusEvent?.Invoke(this, args);
                        break;
                    case MCUCommands.TransportButtonBase:
                        TransportStatusEvent?.Invoke(this, args);
                        break;
                    case MCUCommands.LeftArm:
                    case MCUCommands.RightArm:
                        if ((args.Command == MCUCommands.BusLSolo) || (args.Command == MCUCommands.BusRSolo))
                        {
                            LeftRightSoloStatusEvent?.Invoke(this, args);
                        }
                        else
                        {
                            LeftRightArmStatusEvent?.Invoke(this, args);
                        }
                        break;
                }
            });
		}

		public void OnDeviceFaderEvent(object sender, ChannelEventArg args)
		{
            Device.BeginInvokeOnMainThread(() => {
                if (!IsConnected) { return; }

                FaderChangeEvent?.Invoke(this, args);
            });
		}

        public void OnDeviceTrimEvent(object sender, ChannelEventArg args)
        {
            Device.BeginInvokeOnMainThread(() => {
                if (!IsConnected) { return; }

                TrimChangeEvent?.Invoke(this, args);
            });
        }

        public void OnDevicePanEvent(object sender, ChannelEventArg args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!IsConnected) { return; }

                PanChangeEvent?.Invoke(this, args);
            });
        }

        /// <summary>
        /// Transport buttons are note-on messages on MIDI channel 0. SwitchAction sends velocity
        /// 127 for a press and 0 for a release.
        /// </summary>
        public void OnRecordButtonAction(bool pressed)
        {
            SwitchAction(0x5f, pressed);
        }

        public void OnPlayButtonAction(bool pressed)
        {
            SwitchAction(0x5e, pressed);
        }

        public void OnStopButtonAction(bool pressed)
        {
            SwitchAction(0x5d, pressed);
        }

        public void OnFFButtonAction(bool pressed)
        {
            SwitchAction(0x5c, pressed);
        }

        public void OnRewindButtonAction(bool pressed)
        {
            SwitchAction(0x5B, pressed);
        }

        /// <summary>
        /// Arm is note chan%8 on MIDI channel chan/8 with velocity 127 or 0. Example: chan 11 sends
        /// the note-on status ORed with 1, note 3, velocity 127 when pressed.
        /// </summary>
        public void OnArmUpdate(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);

            midiChannel = (byte)(chan / 8);
            byte chan2 = (byte)(chan % 8);
            byte[] data = {
                        (byte)((byte)MidiConstants.STATUS_NOTE_ON | midiChannel),
                        chan2,
                        (pressed == true) ? (byte)127 : (byte)0
                        };

            SendPacket(data);
        }
        /// <summary>
        /// Bus indices are rotated before encoding: 14 and above move down by 14, lower ones move
        /// up by 2. The note is 0x78 plus the low three bits. Example: chan 15 becomes 1, giving
        /// note 0x79 on MIDI channel 0; chan 10 becomes 12, giving note 0x7C on MIDI channel 1.
        /// </summary>
        public void OnBusArmUpdate(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);

            if (chan >= 14)
            {
                chan -= 14;
            }
            else
            {
                chan += 2;
            }

            midiChannel = (byte)(chan / 8);
            byte chan2 = (byte)(chan % 8);
            chan2 += 0x78;
            byte[] data = {
                (byte)((byte)MidiConstants.STATUS_NOTE_ON | midiChannel),
                chan2,
                (pressed == true) ? (byte)127 : (byte)0
            };

            SendPacket(data);
        }
        /// <summary>
        /// Mute uses the same layout as arm with notes offset by 0x10: chan 9 gives note 0x11 on
        /// MIDI channel 1.
        /// </summary>
        public void OnMuteUpdate(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);

            midiChannel = (byte)(chan / 8);
            byte chan2 = (byte)(chan % 8);
            chan2 += 0x10;
            byte[] data = {
                        (byte)((byte)MidiConstants.STATUS_NOTE_ON | midiChannel),
                        chan2,
                        (pressed == true) ? (byte)127 : (byte)0
                        };

            SendPacket(data);
        }

        /// <summary>
        /// Boolean settings go out as a 13-byte SysEx: header, subcommand 0x20 0x04, channel, a
        /// three-byte parameter tag and the value in two 7-bit bytes. For a boolean the first value
        /// byte is 0 or 1 and the second is always 0.
        /// </summary>
        public void OnLinkUpdate_ch(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);


            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                chan,
                0x41, 0x4F, 0x4C,
                value1,
                value2,
                0xF7

            };

            SendPacket(data);

        }

        /// <summary>
        /// Same frame as the channel link, with its own tag.
        /// </summary>
        public void OnLinkUpdate_bus(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);



            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                chan,
                0x42, 0x4D, 0x4C,
                value1,
                value2,
                0xF7

            };

            SendPacket(data);

        }

        public void OnLinkUpdate_output(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);



            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                chan,
                0x41, 0x4F, 0x4C,
                value1,
                value2,
                0xF7

            };

            SendPacket(data);

        }

        /// <summary>
        /// Solo uses the arm layout with notes offset by 0x08: chan 2 gives note 0x0A on MIDI
        /// channel 0.
        /// </summary>
        public void OnSoloUpdate(byte chan, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank(chan, signalType);
            midiChannel = (byte)(chan / 8);
            byte chan2 = (byte)(chan % 8);
            chan2 += 0x08;
            byte[] data = {
                        (byte)((byte)MidiConstants.STATUS_NOTE_ON | midiChannel),
                        chan2,
                        (pressed == true) ? (byte)127 : (byte)0
                        };

            SendPacket(data);
        }

        /// <summary>
        /// Always sends velocity 127 on MIDI channel 0, with note 125 for the right bus and 124 for
        /// the left. No release is sent.
        /// </summary>
        public void ToggleBusLRSolo(bool busR)
        {
            byte[] data = {
                        (byte)((byte)MidiConstants.STATUS_NOTE_ON),
                        (busR == true) ? (byte)125 : (byte)124,
                        (byte)127
                        };

            SendPacket(data);
        }

        /// <summary>
        /// The channel limiter uses the raw channel conversion, while OnBusLimiterUpdate uses the
        /// bank conversion.
        /// </summary>
        public void OnLimiterUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4C, 0x49, 0x4D,
                value1,
                value2,
                0xF7
            };
            SendPacket(data);
        }
        public void OnBusLimiterUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x42, 0x4C, 0x4D,
                value1,
                value2,
                0xF7
            };
            SendPacket(data);
        }

        /// <summary>
        /// The three output mute flags share one frame and differ only in their tag.
        /// </summary>
        public void OnRecordMuteUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4F, 0x52, 0x4D,
                value1,
                value2,
                0xF7
            };
            SendPacket(data);
        }
        public void OnStopMuteUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4F, 0x53, 0x4D,
                value1,
                value2,
                0xF7
            };
            SendPacket(data);
        }
        public void OnPlayMuteUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4F, 0x50, 0x4D,
                value1,
                value2,
                0xF7
            };
            SendPacket(data);
        }


        public void OnPhaseUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
			channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signalType);
            byte value1 = (byte)(((pressed ? 1 : 0)) & 127);
            byte value2 = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x50, 0x48, 0x49,
                value1,
                value2,
                0xF7
            };
            SendPacket(data);
        }


        /// <summary>
        /// Delay values travel as two 7-bit bytes, so only the low 14 bits arrive: 300 gives 44 and
        /// 2, and 16384 gives 0 and 0.
        /// </summary>
        public void SendDelayUpdate(byte channel, SignalType signalType, uint value)
		{
            channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signalType);
            byte lsb = (byte)(value & 127);
			byte msb = (byte)((value >> 7) & 127);
			byte[] data =
			{
				0xF0, 0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x20,
				0x04,
				channel,
				0x44, 0x4C, 0x59,
				lsb,
				msb,
				0xF7
			};
			SendPacket(data);
		}

        public void SendOutputDelayUpdate(byte channel, SignalType signalType, uint value)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            byte lsb = (byte)(value & 127);
            byte msb = (byte)((value >> 7) & 127);
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4F, 0x44, 0x4C,
                lsb,
                msb,
                0xF7
            };
            SendPacket(data);
        }

        internal void OnLowcutEnableUpdate(byte channel, SignalType signalType, bool pressed, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signalType);
            byte lsb = (byte)((pressed ? 1 : 0) & 127);
            byte msb = (byte)(((pressed ? 1 : 0) >> 7) & 127);
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4C, 0x43, 0x45,
                lsb,
                msb,
                0xF7
            };
            SendPacket(data);
        }

        /// <summary>
        /// The frequency uses the same encoding as delay: 1000 gives 104 and 7.
        /// </summary>
        internal void OnLowcutFrequencyUpdate(byte channel, SignalType signalType, uint value, byte midiChannel = 0x00)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signalType);
            byte lsb = (byte)(value & 127);
            byte msb = (byte)((value >> 7) & 127);
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x20,
                0x04,
                channel,
                0x4C, 0x43, 0x46,
                lsb,
                msb,
                0xF7
            };
            SendPacket(data);
        }

        /// <summary>
        /// Phantom power uses a shorter frame: the channel made one-based, then 1 or 0. Example:
        /// raw channel 0 goes out as 1.
        /// </summary>
        internal void OnPhantomUpdate(byte chan, SignalType signalType, bool value, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank_raw(chan, signalType);

	        chan++; // MIDI started at 1.  So, we will too, even in zero-based array...
            byte[] data =
            {
                0xF0, 0x00,
                0x00, 0x00,
                0x07,
                0x01,
                0x00,
                0x00,
                0xf7
            };
            data[2] = SysExId.RenveVex[0];
            data[3] = SysExId.RenveVex[1];
            data[6] = chan;
            data[7] = (value == true) ? (byte)1 : (byte)0;
            SendPacket(data);
        }

        /// <summary>
        /// The source travels as two 7-bit bytes after the one-based channel, followed by the force
        /// flag.
        /// </summary>
        internal void OnSourceUpdate(byte chan, SignalType signalType, InputSource value, bool force, byte midiChannel = 0x00)
        {
            chan = MidiBankHelper.EnsureChannel_isMIDIBank_raw(chan, signalType);

            chan++; // MIDI started at 1.  So, we will too, even in zero-based array...
	
            byte lsb = (byte)(((int)value) & 127);
            byte msb = (byte)((((int)value) >> 7) & 127);
            byte Force = (byte)(force == true ? 1 : 0);
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x07, 0x00,
                chan,
                lsb, msb, Force,
                0xF7
            };
            SendPacket(data);
        }

        /// <summary>
        /// Only the source is made one-based here; the destination is sent as given.
        /// </summary>
        internal void OnChannelToBusRouteUpdate(byte destination, byte source)
        {
            source += 1;
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x07, 0x06,
                destination, source,
                0xF7
            };
            SendPacket(data);
        }

        internal void OnBusToBusRouteUpdated(byte destination, byte source)
		{
			byte[] data =
				{
				0xF0, 0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x07, 0x07,
				destination, source,
				0xF7
				};
			SendPacket(data);
		}

		internal void OnComReturnToBusRouteUpdated(byte destination, byte source)
		{
			byte[] data =
				{
				0xF0, 0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x07, 0x08,
				destination, source,
				0xF7
				};
			SendPacket(data);
		}

        /// <summary>
        /// Each byte must stay below 0x80 to remain valid SysEx data, and nothing here checks that.
        /// </summary>
        internal void OnCycleAnalogOutputRoute(byte destination, byte type, byte source)
        {
            byte[] data =
                {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x07, 0x0A,
                destination, 
                type,
                source,
                0xF7
                };
        
            SendPacket(data);
        }

        /// <summary>
        /// Picks the routing command by output type. Any other type returns before anything is
        /// sent.
        /// </summary>
        internal void OnCycleDigitalOutputRoute(DigitalOutputType type, byte destination, byte srcType, byte source)
        {
            var out_cmd = TelneMex.RoutingMessage.CycleAesOutputRoute;
            switch (type)
            {
                case DigitalOutputType.AES:
                    out_cmd = TelneMex.RoutingMessage.CycleAesOutputRoute;
                    break;
                case DigitalOutputType.Dante:
                    out_cmd = TelneMex.RoutingMessage.CycleDanteOutputRoute;
                    break;
                case DigitalOutputType.USB:
                    out_cmd = TelneMex.RoutingMessage.CycleUsbOutputRoute;
                    break;

                default:
                    return;
            }
            
            
            byte[] data =
            {
                0xF0, 0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x07, (byte)out_cmd,
                destination,
                srcType,
                source,
                0xF7
            };
            SendPacket(data);

        }

		internal void OnISOUpdate(byte channel, SignalType signalType, bool value)
		{
			channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signalType);
			byte value1 = (byte)(((value ? 1 : 0)) & 127);
			byte value2 = (byte)(((value ? 1 : 0) >> 7) & 127);



			byte[] data =
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x20,
				0x04,
				channel,
				0x49, 0x53, 0x4F,
				value1,
				value2,
				0xF7

			};

			SendPacket(data);

		}

        /// <summary>
        /// The name is appended as ASCII with no length limit, so an empty name gives an 11-byte
        /// message. Characters outside ASCII become '?'.
        /// </summary>
        internal void OnBusNameUpdate(byte channel, SignalType signalType, string newChannelName)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            var buffer = new List<byte>
                {
                    0xF0, 0x00,
                    SysExId.RenveVex[0], SysExId.RenveVex[1],
                    0x20,
                    0x04,
                    channel,
                    0x42, 0x4E, 0x4D                // "BNM" = 'Bn'ame 'm'ain
                };
            buffer.AddRange(Encoding.ASCII.GetBytes(newChannelName));
            buffer.Add(0xF7);
            SendPacket(buffer.ToArray());
        }
        internal void OnOutputNameUpdate(byte channel, SignalType signalType, string newChannelName)
        {
            channel = MidiBankHelper.EnsureChannel_isMIDIBank(channel, signalType);
            var buffer = new List<byte>
                {
                    0xF0, 0x00,
                    SysExId.RenveVex[0], SysExId.RenveVex[1],
                    0x20,
                    0x04,
                    channel,
                    0x4F, 0x4E, 0x4D
                };
            buffer.AddRange(Encoding.ASCII.GetBytes(newChannelName));
            buffer.Add(0xF7);
            SendPacket(buffer.ToArray());
        }
		/// <summary>
		/// Updates the cached state that DoFalseTake checks and notifies listeners, both on the
		/// main thread.
		/// </summary>
		public void OnRecievedTransportState(TransportState state)
		{
            Device.BeginInvokeOnMainThread(() =>
            {
                _transportState = state;
                TransportStateChanged?.Invoke(this, new TransportStateChangedEventArgs(state));
            });
		}

        public void SwitchAction(byte which, bool pressed)
		{
			byte[] data =
			{
				(byte)MidiConstants.STATUS_NOTE_ON, 
				which, 
				pressed ? (byte)127 : (byte)0
			};

			SendPacket(data);
		}

		/// <summary>
		/// The channel is cut to a byte before the enum cast, so 0x105 becomes 0x05.
		/// </summary>
		public void OnTrimRangeChange(uint channel, SignalType signal, int min, int max)
		{
			MainThread.BeginInvokeOnMainThread(() => TrimRangeChange(this, new TrimRangeEventArgs((EightSeriesSignals)(byte)channel, signal, min, max)));
		}

		/// <summary>
		/// Uses the raw channel conversion, and linkType is sent as its byte value.
		/// </summary>
		internal void SendLinkTypeChange(byte channel, SignalType signal, LinkType linkType)
		{
            channel = MidiBankHelper.EnsureChannel_isMIDIBank_raw(channel, signal);
			var data = new byte[]
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x01, // Channel Settings
				0x04, // Log Scaling
				channel,
				(byte)linkType,
				0xF7,
			};

			SendPacket(data);
		}

		public void OnLinkTypeChange(EightSeriesSignals channel, SignalType signal, LinkType linkType)
		{
			MainThread.BeginInvokeOnMainThread(() => LinkTypeChange?.Invoke(this, new LinkTypeEventArgs(channel, signal, linkType)));
		}

		public void OnLinkChange_ch(EightSeriesSignals channel, SignalType signal, bool enabled)
        {
		}

        /// <summary>
        /// Bus and output link changes differ only in one flag of the event arguments.
        /// </summary>
        public void OnLinkChange_bus(EightSeriesSignals channel, SignalType signal, bool enabled)
        {
            MainThread.BeginInvokeOnMainThread(() => LinkChange?.Invoke(this, new ChannelEventArg(channel, signal, enabled, 0, 0, false, false)));
        }

        public void OnLinkChange_output(EightSeriesSignals channel, SignalType signal, bool enabled)
        {
            MainThread.BeginInvokeOnMainThread(() => LinkChange?.Invoke(this, new ChannelEventArg(channel, signal, enabled, 0, 0, true, false)));
        }

        public void OnLimiterChange(EightSeriesSignals channel, SignalType signal, bool enabled)
        {
            MainThread.BeginInvokeOnMainThread(() => LimiterChange?.Invoke(this, new ChannelEventArg(channel, signal, enabled, 0, 0, false, false)));
        }
        public void OnPhaseChange(EightSeriesSignals channel, SignalType signal, bool enabled)
        {
            MainThread.BeginInvokeOnMainThread(() => PhaseChange?.Invoke(this, new ChannelEventArg(channel, signal, enabled, 0, 0, false, false)));
        }

        public void OnDelayChange(EightSeriesSignals channel, SignalType signal, uint value)
        {
            MainThread.BeginInvokeOnMainThread(() => DelayChange?.Invoke(this, new ChannelEventArg(channel, signal, value)));
        }

		public void OnISOChange(EightSeriesSignals channel, SignalType signal, bool enabled)
		{
			MainThread.BeginInvokeOnMainThread(() => ISOChange?.Invoke(this, new ChannelEventArg(channel, signal, enabled, 0, 0, false, false)));
		}

		public void OnLowcutEnableChange(EightSeriesSignals channel, SignalType signal, bool enabled)
        {
            MainThread.BeginInvokeOnMainThread(() => LowcutEnableChange?.Invoke(this, new ChannelEventArg(channel, signal, enabled, 0, 0, false, false)));
        }

        public void OnLowcutFrequencyChange(EightSeriesSignals channel, SignalType signal, uint value)
        {
            MainThread.BeginInvokeOnMainThread(() => LowcutFrequencyChange?.Invoke(this, new ChannelEventArg(channel, signal, value)));
        }

        public void OnSourceChange(EightSeriesSignals channel, SignalType signal, uint value)
        {
            MainThread.BeginInvokeOnMainThread(() => SourceChange?.Invoke(this, new ChannelEventArg(channel, signal, value)));
        }

        public void OnPhantomChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => PhantomChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }

        public void OnBusNameChange(EightSeriesSignals channel, SignalType signal, string value)
        {
            MainThread.BeginInvokeOnMainThread(() => BusNameChange?.Invoke(this, new NameChangeEventArgs(channel, signal, value)));
        }
        public void OnOutputNameChange(EightSeriesSignals channel, SignalType signal, string value)
        {
            MainThread.BeginInvokeOnMainThread(() => OutputNameChange?.Invoke(this, new NameChangeEventArgs(channel, signal, value)));
        }
        public void OnOutputDelayChange(EightSeriesSignals channel, SignalType signal, uint value)
        {
            MainThread.BeginInvokeOnMainThread(() => OutputDelayChange?.Invoke(this, new ChannelEventArg(channel, signal, (uint)value)));
        }

        public void OnBusLimiterEnableChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => BusLimiterChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }

        public void OnOutputStopMuteChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => OutputStopMuteChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }
        public void OnOutputPlayMuteChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => OutputPlayMuteChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }
        public void OnOutputRecordMuteChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => OutputRecordMuteChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }

        public void OnMuteChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => MuteChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }

        public void OnArmChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => ArmChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }

        public void OnChannelPowerChange(EightSeriesSignals channel, SignalType signal, bool value)
        {
            MainThread.BeginInvokeOnMainThread(() => ChannelPowerChange?.Invoke(this, new ChannelEventArg(channel, signal, value, 0, 0, false, false)));
        }

        /// <summary>
        /// Take handles are 14-bit values that MidiDataConverter splits into two data bytes.
        /// </summary>
        internal void SendPlayTake(uint newHandle)
		{
			MidiDataConverter.DataBytesFrom14Bits(newHandle, out byte xx, out byte yy);
			var buf = new List<byte>
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x03,       // Takelist Commands
				0x0B,       // Play takelist
				xx,         // take list index
				yy,
				0xF7        // End of packet
			};
			SendPacket(buf.ToArray());
		}

		internal void RequestFullTakeList()
		{
			var buf = new byte[]
			{
				0xF0,
				0x00,
				SysExId.RenveVex[0], SysExId.RenveVex[1],
				0x03,       // Takelist Commands
				0x01,       // Request TAKELIST_Info
				0xF7        // End of packet
			};
			SendPacket(buf);
		}

        /// <summary>
        /// Requests count handles starting at start; count must stay below 0x80.
        /// </summary>
        internal void RequestTakeHandles(uint start, byte count)
        {
            MidiDataConverter.DataBytesFrom14Bits(start, out byte x, out byte y);
            var buf = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x03,       // Takelist Commands
                0x03,       // Request TAKELIST_Handles
				x,          // Start values 14-bit min to max
				y,
                count,      // Count to Retrieve values: 1.. max

                0xF7        // End of packet
            };
            SendPacket(buf);
        }

        internal void RequestTake(uint handle)
        {
            MidiDataConverter.DataBytesFrom14Bits(handle, out byte x, out byte y);
            var buf = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x03,       // Takelist Commands
                0x05,       // Request TAKELIST_GET
                x,
                y,
                0xF7        // End of packet
            };
            SendPacket(buf);
        }

        /// <summary>
        /// Appends the parameters as compact ASCII JSON after the handle, using the same subcommand
        /// byte as RequestTake.
        /// </summary>
        internal void RequestTakeParameters(uint handle, JObject parameters)
        {
            // Serialize the initial parameters...

            MidiDataConverter.DataBytesFrom14Bits(handle, out byte x, out byte y);
            string jsonString = parameters.ToString(Newtonsoft.Json.Formatting.None);

            var data_remaining = Encoding.ASCII.GetBytes(jsonString).ToList();

            var payload = new List<byte>
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x03,       // Takelist Commands
                0x05,       // Request Take Params
                x, // #  LSB Start
                y, // #  MSB Start
            }.Concat(data_remaining).ToList();

            payload.Add(0xF7);

            SendPacket(payload.ToArray());
        }

        /// <summary>
        /// Track numbers above 0x7F are ignored, since they do not fit in a SysEx data byte.
        /// </summary>
        internal void RequestTakeTrackName(uint handle, byte track)
        {
            if(track > 0x7f)
            {
                //please be in range.
                return;
            }

            MidiDataConverter.DataBytesFrom14Bits(handle, out byte x, out byte y);
            var payload = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x03,       // Takelist Commands
                0x07,    // Request Track name Params                
                x, // #  LSB Start
                y, // #  MSB Start
                track,
                0xF7
            };

            SendPacket(payload.ToArray());
        }

        public void OnTakeListInfoReceived(uint numTakes)
        {
            MainThread.BeginInvokeOnMainThread(() => TakeListInfoUpdated(this, new TakeListInfoArgs(numTakes)));
        }

        public void OnTakeListHandlesReceived(uint start, uint count, List<uint> handles)
        {
            MainThread.BeginInvokeOnMainThread(() => TakeListHandlesReceived(this, new TakeListHandlesRecievedArgs(start, count, handles)));
        }

        public void OnTakeUpdateReceived(uint handle, JObject update)
        {
            MainThread.BeginInvokeOnMainThread(() => TakeUpdated?.Invoke(this, new TakeUpdateArgs(handle, update)));
        }

        public void OnRecordTakeUpdateReceived(uint which)
        {
            MainThread.BeginInvokeOnMainThread(() => RecordTakeUpdated?.Invoke(this, new NewTakeSelectedArgs(which, false)));
        }

        public void OnTakeDeleted(uint which, bool gone)
        {
            MainThread.BeginInvokeOnMainThread(() => TakeDeleted?.Invoke(this, new TakeDeletedArgs(which, gone)));
        }

        public void OnTakeTrackNameReceived(uint handle, byte track, string name)
        {
            MainThread.BeginInvokeOnMainThread(() => TakeTrackNameUpdated(this, new TakeTrackNameUpdateArgs(handle, track, name)));
        }

        /// <summary>
        /// An empty name sends no name bytes. From BASIC_CHECK_SUM_SUPPORTED on, a checksum over
        /// every earlier byte, starting from 0xF0, is added before 0xF7.
        /// </summary>
        public void SendTakeTrackNameUpdate(uint handle, byte track, string name)
        {
            MidiDataConverter.DataBytesFrom14Bits(handle, out byte x, out byte y);
            var data_remaining = name == String.Empty ? new List<byte>() : Encoding.ASCII.GetBytes(name).ToList();
            var payload = new List<byte>
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x03,       // Request Takelist Commands
                0x09,       // Update Take Track Name
                x,          // LSB Start
                y,          // MSB Start
                track,      // track number
            }.Concat(data_remaining).ToList();

            if (ProtocolVersion >= BASIC_CHECK_SUM_SUPPORTED)
            {
                payload.Add(CalculateChecksumForPacket(payload));
            }

            payload.Add(0xF7);

            SendPacket(payload.ToArray());
        }

        

        /// <summary>
        /// Same framing as the track name update, with compact JSON as the body.
        /// </summary>
        public void SendTakeUpdate(uint handle, JObject udpate)
        {
            // Serialize the initial parameters...
            MidiDataConverter.DataBytesFrom14Bits(handle, out byte x, out byte y);
            string jsonString = udpate.ToString(Newtonsoft.Json.Formatting.None);

            var data_remaining = Encoding.ASCII.GetBytes(jsonString).ToList();


            var payload = new List<byte>
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x03,       // Takelist Commands
                0x06,       // Request Update Take 
                x,          // #  LSB Start
                y,          // #  MSB Start
            }.Concat(data_remaining).ToList();

            if (ProtocolVersion >= BASIC_CHECK_SUM_SUPPORTED)
            {
                payload.Add(CalculateChecksumForPacket(payload));
            }

            payload.Add(0xF7);

            SendPacket(payload.ToArray());


        }





        /// <summary>
        /// A null update is ignored; each call posts one UnitSettingChanged on the main thread.
        /// </summary>
        public void OnStatusUpdateReceived(JObject json)
        {
            if (json == null) return;

            // This might fire mulpitle times on a single status update eg. channels pass and buses pass.
            // Violating MVC slightly and the connection matters to a lot of channenes therefore I'm passing it into the ViewModels
            MainThread.BeginInvokeOnMainThread(() =>{ UnitSettingChanged?.Invoke(this, new JSONEventArgs(json)); });         
        }
        public void OnRecievedTimecodeUpdate(TimecodeUpdateArgs args)
        {
            MainThread.BeginInvokeOnMainThread(() => 
            {
                TimecodeUpdated?.Invoke(this, args); 
            });
        }

        //Sound Reports Funcions
        internal void RequestCreateReport(byte drives, byte flags)
        {
            // Both bitmasks must stay below 0x80.
            var payload = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x04,       //Sound Report Command
                0x02,       //Create SoundReport         
                drives, //# DRIVES BITMASK
                flags, //# BITMASK

                0xF7
            };
            SendPacket(payload);
        }
        /// <summary>
        /// Sends the JSON as ASCII after the header, followed by the checksum when the protocol
        /// supports it.
        /// </summary>
        public void SendSoundReportFieldUpdate(SoundReportFields field, Newtonsoft.Json.Linq.JObject data)
        {
            string jsonString = data.ToString(Newtonsoft.Json.Formatting.None);
            var data_remaining = Encoding.ASCII.GetBytes(jsonString).ToList();

            var payload = new List<byte>
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x04,       // Sound Report Commands
                0x00,       // Update Sound Report Header 
            }.Concat(data_remaining).ToList();

            if (ProtocolVersion >= BASIC_CHECK_SUM_SUPPORTED)
            {
                byte checksum = CalculateChecksumForPacket(payload);
                payload.Add(checksum);
            }

            payload.Add(0xF7);

            SendPacket(payload.ToArray());

        }
        internal void SoundReportFieldUpdateReceived(Newtonsoft.Json.Linq.JObject jobj)
        {
            MainThread.BeginInvokeOnMainThread(() => { ReportFieldUpdated?.Invoke(this, new JSONEventArgs(jobj)); });
        }
        internal void OnSoundReportStatusUpdated(byte drive, byte status)
        {
            MainThread.BeginInvokeOnMainThread(() => { SoundReportStatusUpdated?.Invoke(this, new SoundReportStatusArgs(drive, status)); });
        }

        internal void RequestSoundReportStatus()
        {
            var payload = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x04,       //Sound Report Command
                0x04,       //Sound Report Status
                0xF7
            };
            SendPacket(payload);
        }
        internal event EventHandler<SoundReportHeaderArgs> SoundReportHeaderRecieved;
        /// <summary>
        /// After the six header bytes come five 7-bit bytes, which SwizzleTo8Bits turns into the
        /// 32-bit session ID, then ASCII JSON up to the trailer. Example: 40 bytes with a checksum
        /// trailer leave 40-6-5-2 = 27 JSON bytes.
        /// </summary>
        internal void OnSoundReportHeaderRecieved(IReadOnlyList<byte> data)
        {
            uint sessionID = BitConverter.ToUInt32(MidiDataConverter.SwizzleTo8Bits(data.Skip(6).Take(5).ToList()).ToArray(), 0);
            string jsonString = Encoding.ASCII.GetString(data.Skip(6 + 5).ToArray(), 0, data.Count-6 -5 - GetMidiSysExDataEndPoint());
            SoundReportHeaderRecieved(this, new SoundReportHeaderArgs(sessionID, jsonString));
        } 
        
        internal event EventHandler SoundReportDataRecieved;
        /// <summary>
        /// The JSON starts right after the six header bytes: 30 bytes with a one-byte trailer give
        /// 30-1-6 = 23 JSON bytes. The JSON string is passed as the event sender.
        /// </summary>
        internal void OnSoundReportDataRecieved(IReadOnlyList<byte> data)
        {
            int length = data.Count - GetMidiSysExDataEndPoint() - 6 ;
            string jsonString = Encoding.ASCII.GetString(data.Skip(6).Take(length).ToArray());
            SoundReportDataRecieved(jsonString, new EventArgs());
        }

        /// <summary>
        /// 0x05 acknowledges the last report data and 0x06 rejects it.
        /// </summary>
        internal void SendSoundReportStatus(bool ackNAK)
        {
            var pack = new byte[]
            {
                0xF0,
                0x00,
                SysExId.RenveVex[0], SysExId.RenveVex[1],
                0x04,                   //Sound Report Command
                (byte)(ackNAK ? 0x05 : 0x06),           // Let Device know we got 
                0xF7        // End of packet
            };
            SendPacket(pack);
        } 


        /// <summary>
        /// Number of bytes after the payload: 0xF7 alone, or a checksum byte followed by 0xF7.
        /// </summary>
        public int GetMidiSysExDataEndPoint()
        {
            if (ProtocolVersion >= BASIC_CHECK_SUM_SUPPORTED)
            {
                return 2;
            }
            return 1;
        }
        /// <summary>
        /// Below BASIC_CHECK_SUM_SUPPORTED every message passes. Otherwise the byte before 0xF7
        /// must equal the XOR of all earlier bytes.
        /// </summary>
        public bool VerifyMidiMessage(IReadOnlyList<byte> data)
        {
            if (ProtocolVersion < BASIC_CHECK_SUM_SUPPORTED)
            {
                return true;
            }
            else
            {
                byte checkSum = data[data.Count - 2];
                return (CalculateChecksumFromFullPacket(data) == checkSum);
            }
        }
        /// <summary>
        /// XOR of every byte except the checksum and 0xF7, masked to 7 bits. Example: for F0 03 73
        /// F7, F0 XOR 03 is F3, which masks to 73 and matches the checksum byte.
        /// </summary>
        public byte CalculateChecksumFromFullPacket(IReadOnlyList<byte> data)
        {
            byte checkSum = 0;
            for (int i = 0; i < data.Count - 2; i++)
            {
                checkSum ^= data[i];
            }
            return (byte)(checkSum & 0x7f);
        }
        /// <summary>
        /// Used when building a message. The payload does not yet hold the checksum or 0xF7, so
        /// every byte is included, which gives the same value VerifyMidiMessage expects.
        /// </summary>
        private byte CalculateChecksumForPacket(IReadOnlyList<byte> data)
        {
            byte checkSum = 0;
            for (int i = 0; i < data.Count; i++)
            {
                checkSum ^= data[i];
            }
            return (byte)(checkSum & 0x7f);
        }

        /// <summary>
        /// Send throttled updates with a frequency that the 'chatty' BLE can handle
        /// without losing packets or building up a huge backlog...
        /// </summary>
        class ThrottledUpdateThread
        {
            /// <summary>
            /// Covers channels 0 to 31 only; updates for higher channels are dropped.
            /// </summary>
            private const Int32 MAX_CHANNELS = 32;
            /// <summary>
            /// Minimum pause between sweeps, so each channel sends at most one trim pair and one
            /// delay message per 30 ms plus send time.
            /// </summary>
            private const Int32 MIN_UPDATE_TIME_MS = 30;

            private readonly MidiController _controller;
            private Thread _thread;
            private readonly object _lock = new object();

            private uint[] _trim = new uint[MAX_CHANNELS];
            private bool[] _trimChanged = new bool[MAX_CHANNELS];

            private uint[] _delay = new uint[MAX_CHANNELS];
            private bool[] _delayChanged = new bool[MAX_CHANNELS];

            /// <summary>
            /// The thread starts as soon as the controller builds this object and then loops
            /// forever; nothing here stops or joins it.
            /// </summary>
            public ThrottledUpdateThread(MidiController mc)
            {
                _controller = mc;
                _thread = new Thread(ThreadProc);
                _thread.Name = "ThrottledUpdateThread";
                _thread.Start(this);
            }

            /// <summary>
            /// The latest value wins: two updates to channel 3 within one sweep, 100 then 120, send
            /// only 120. A value equal to the stored one, including the initial 0, sets no flag.
            /// </summary>
            public void UpdateTrim(uint chan, uint value)
            {
                if (chan < MAX_CHANNELS)
                {
                    lock(_lock)
                    {
                        if(value != _trim[chan])
                        {
                            _trim[chan] = value;
                            _trimChanged[chan] = true;
                        }
                    }
                }
            }
            public void UpdateDelay(uint chan, uint value)
            {
                if (chan < MAX_CHANNELS)
                {
                    lock (_lock)
                    {
                        if (value != _delay[chan])
                        {
                            _delay[chan] = value;
                            _delayChanged[chan] = true;
                        }
                    }
                }
            }
            /// <summary>
            /// Only pending trims are cleared; pending delays still go out on the next sweep.
            /// </summary>
            public void Reset()
            {
                lock(_lock)
                {
                    for (int c = 0; c < MAX_CHANNELS; ++c)
                    {
                        _trimChanged[c] = false;
                    }
                }
            }

            static void ThreadProc(Object o)
            {
                (o as ThrottledUpdateThread).DoUpdates();
            }

            /// <summary>
            /// Sends while holding _lock, and SendPacket then takes portLock, so the lock order is
            /// _lock before portLock and code holding portLock must not call into this object. Each
            /// flag is cleared only after its send.
            /// </summary>
            private void DoUpdates()
            {
                while(true)
                {
                    lock(_lock)
                    {
                        for (int c = 0; c < MAX_CHANNELS; ++c)
                        {
                            if (_trimChanged[c])
                            {
                                _controller.SendTrimUpdate(c, SignalType.Channel_asMIDIBank, _trim[c]);
                                _trimChanged[c] = false;
                            }
                            if (_delayChanged[c])
                            {
                                _controller.SendDelayUpdate((byte)(c), SignalType.Channel_asMIDIBank, _delay[c]);
                                _delayChanged[c] = false;
                            }
                        }
                    }
                    Thread.Sleep(MIN_UPDATE_TIME_MS);
                }
            }
        }

        /// <summary>
        /// OnMidiAccess_StateChanged acts only on Identify and Connect; with any other value, BLE
        /// port notifications do nothing.
        /// </summary>
        private enum HandleConnectionState
        {
            Ignore = 0,
            Identify = 1,
            Connect = 2,
        }
    }



}
