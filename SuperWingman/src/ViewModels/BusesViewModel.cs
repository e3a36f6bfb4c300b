/*
 * Keeps the app's copy of bus and output state for the connected mixer. That copy is a set of
 * per-signal arrays (fader, arm, mute, solo, delay, limiter, stop/play/record mutes) and jagged
 * routing tables from channels, buses and com returns to buses, analog outputs and digital
 * outputs. The constructor subscribes to events from the MIDI controller and the channel, unit and
 * connection models. Each handler stores the incoming value and re-raises a view-facing event.
 * User actions go the other way: request and Toggle methods only send commands through the MIDI
 * controller, and local state changes when the device reports back. LinkedStateManager must be set
 * before SetToDefaults runs, because SetToDefaults writes into it.
 */
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;

using SuperWingman.MidiCommunication;
using SuperWingman.Models.Connection;
using SuperWingman.Models;
using SuperWingman.Meters;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Views.MetaDataBar;
using SuperWingman.Models.Buses;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.DigitalOutputs;
using SuperWingman.Utilities;
using SuperWingman.Models.UnitSettingsModel;
using static SuperWingman.MidiCommunication.TelneMex;
using TelneMex = SuperWingman.MidiCommunication.TelneMex;

namespace SuperWingman.ViewModels
{
    public class BusesViewModel 
    {
        private MidiController _midiController;
        private Models.Connection.IConnectionModel _connectionModel;
        private Models.UnitSettingsModel.IUnitSettingsModel _unitSettingsModel;

        /// <summary>
        /// Length of each per-signal state array and of each channel column in the routing tables.
        /// All of them are indexed by casting an EightSeriesSignals value to int, so a signal value
        /// of 66 or more is outside them.
        /// </summary>
        private const int TotalChannels = 66;
        /// <summary>
        /// Row count of the bus routing tables and column count for bus sources. SetBusToBusRoute
        /// and SetChannelToBusRoute drop any bus value of 14 or more instead of throwing.
        /// </summary>
        private const int TotalBuses = 14;
        private const int TotalComReturns = 8;
        /// <summary>
        /// FillAnalogOutputWithData's default branch fills rows 0 through 11 inclusive, which is
        /// exactly these 12 rows.
        /// </summary>
        private const int TotalAnalogOutputs = 12;

        /// <summary>
        /// These maxima size the outer arrays of the digital routing tables. An output number
        /// passed to the digital getters must be below the maximum for its type, because the arrays
        /// are indexed without a bounds check.
        /// </summary>
        public static readonly uint MaxAESOutputs = 8;
        public static readonly uint MaxDanteOutputs = 32;
        public static readonly uint MaxUSBOutputs = 2;

        /// <summary>
        /// SetToDefaults replaces these arrays with fresh zeroed ones; the event handlers below
        /// write them and the Get methods read them.
        /// </summary>
        private ushort[] _fader;
        private bool[] _armed;
        private uint[] _outputDelay;
        private bool[] _busLimiterEnable;
        private bool[] _busMute;
        private bool[] _soloing;
        private bool[] _outputStopMute;
        private bool[] _outputPlayMute;
        private bool[] _outputRecMute;

        /// <summary>
        /// Outer index is the destination bus and inner index is the source. A row stays null until
        /// its first write, and the Get...Routing methods return a fresh zeroed array for a null
        /// row.
        /// </summary>
        private ChannelToBusRoute[][] _channelToBusRouting;
        private bool[][] _busToBusRouting;
        private bool[][] _comReturnToBusRouting;

        /// <summary>
        /// Same layout as the bus tables, with one row per analog output. FillAnalogOutputWithData
        /// clears these rows and rebuilds them when the device model changes.
        /// </summary>
        private ChannelToBusRoute[][] _channelToAnalogRouting;
        private bool[][] _busToAnalogRouting;
        private bool[][] _comReturnToAnalogRouting;

        /// <summary>
        /// Holds the link flags shared with other views. SetToDefaults replaces its
        /// LinkedBusesAndOutputs array, and SetLinkedDict writes both members of a pair.
        /// </summary>
        public LinkedStateManager LinkedStateManager { get; private set; }

        /// <summary>
        /// Fallback name used when BusAndOutputNames has no entry. Any signal not listed here,
        /// channel signals included, gives an empty string.
        /// </summary>
        public string GetDefaultName(Models.EightSeriesSignals ch)
        {
            switch (ch)
            {
                case EightSeriesSignals.OutL: return "L Out";
                case EightSeriesSignals.OutR: return "R Out";

                case EightSeriesSignals.X1: return "X1";
                case EightSeriesSignals.X2: return "X2";
                case EightSeriesSignals.X3: return "X3";
                case EightSeriesSignals.X4: return "X4";
                case EightSeriesSignals.X5: return "X5";
                case EightSeriesSignals.X6: return "X6";
                case EightSeriesSignals.X7: return "X7";
                case EightSeriesSignals.X8: return "X8";
                case EightSeriesSignals.X9: return "X9";
                case EightSeriesSignals.X10: return "X10";

                case EightSeriesSignals.BusL: return "Bus L";
                case EightSeriesSignals.BusR: return "Bus R";

                case EightSeriesSignals.Bus1: return "Bus 1";
                case EightSeriesSignals.Bus2: return "Bus 2";
                case EightSeriesSignals.Bus3: return "Bus 3";
                case EightSeriesSignals.Bus4: return "Bus 4";
                case EightSeriesSignals.Bus5: return "Bus 5";
                case EightSeriesSignals.Bus6: return "Bus 6";
                case EightSeriesSignals.Bus7: return "Bus 7";
                case EightSeriesSignals.Bus8: return "Bus 8";
                case EightSeriesSignals.Bus9: return "Bus 9";
                case EightSeriesSignals.Bus10: return "Bus 10";

                case EightSeriesSignals.HpL: return "HP-L";
                case EightSeriesSignals.HpR: return "HP-R";
                default: return "";
            }
        }

        /// <summary>
        /// Compact labels: the L/R outputs and L/R buses both shorten to a single letter, and buses
        /// shorten to B plus their number.
        /// </summary>
        public string GetDefaultShortName(Models.EightSeriesSignals ch)
        {
            switch (ch)
            {
             // no other short names for these
                case EightSeriesSignals.OutL: return "L";
                case EightSeriesSignals.OutR: return "R";

                case EightSeriesSignals.BusL: return "L";
                case EightSeriesSignals.BusR: return "R";

                case EightSeriesSignals.X1:
                case EightSeriesSignals.X2:
                case EightSeriesSignals.X3:
                case EightSeriesSignals.X4:
                case EightSeriesSignals.X5:
                case EightSeriesSignals.X6:
                case EightSeriesSignals.X7:
                case EightSeriesSignals.X8:
                case EightSeriesSignals.X9:
                case EightSeriesSignals.X10:
                case EightSeriesSignals.HpL:
                case EightSeriesSignals.HpR:
                    // X outputs and headphone sends have no shorter form, so they reuse the full
                    // default name.
                    return GetDefaultName(ch);

                case EightSeriesSignals.Bus1: return "B1";
                case EightSeriesSignals.Bus2: return "B2";
                case EightSeriesSignals.Bus3: return "B3";
                case EightSeriesSignals.Bus4: return "B4";
                case EightSeriesSignals.Bus5: return "B5";
                case EightSeriesSignals.Bus6: return "B6";
                case EightSeriesSignals.Bus7: return "B7";
                case EightSeriesSignals.Bus8: return "B8";
                case EightSeriesSignals.Bus9: return "B9";
                case EightSeriesSignals.Bus10: return "B10";
                default: return "";
            }
        }

        /// <summary>
        /// One dictionary keyed by signal serves both buses and outputs. SetToDefaults swaps in a
        /// new instance, so code holding the old reference stops seeing updates.
        /// </summary>
        public Dictionary<Models.EightSeriesSignals, string> BusAndOutputNames { get; set; }

        /// <summary>
        /// Stays null until the unit settings model first raises RecordableTracksUpdated. The two
        /// GetRecordable variants choose different answers for that case.
        /// </summary>
        public Models.UnitSettingsModel.EightSeriesRecordableTracks _lastRecordableState { get; private set; } = null;

        /// <summary>
        /// Filled on the main thread by MetersUpdated. A slot stays null until a meter for that
        /// channel arrives.
        /// </summary>
        public MeterUpdateInfo[] ChannelMeters { get; set; } = new MeterUpdateInfo[TotalChannels];

        /// <summary>
        /// Digital rows are allocated lazily by GetChannelsToDigitalOutRoute and
        /// GetBusesToDigitalOutRoute. There is no channel table for AES, so AES outputs can only
        /// take bus routes.
        /// </summary>
        private ChannelToBusRoute[][] _channelToDanteOutRouting = new ChannelToBusRoute[MaxDanteOutputs][];
        private ChannelToBusRoute[][] _channelToUsbOutRouting = new ChannelToBusRoute[MaxUSBOutputs][];
        private bool[][] _busToAesOutRouting = new bool[MaxAESOutputs][];
        private bool[][] _busToDanteOutRouting = new bool[MaxDanteOutputs][];
        private bool[][] _busToUsbOutRouting = new bool[MaxUSBOutputs][];

        /// <summary>
        /// Taken only by the two UnrouteExistingRouted overloads; the Set and Update methods write
        /// the tables without it.
        /// </summary>
        private object _lockObject = new object();

        public BusesViewModel(MidiController midiController, IConnectionModel conModel, IChannelSettingsModel channelSettings, Models.UnitSettingsModel.IUnitSettingsModel unitSettingsModel, Utilities.LinkedStateManager linkedStateManager)
        {
            // Must be assigned first: SetToDefaults dereferences it, and a null manager throws
            // there.
            LinkedStateManager = linkedStateManager;

            int numBuses = TotalBuses;
            int numAnalogOutputs = TotalAnalogOutputs;

            // Only the outer arrays are created here; rows are allocated on first write or by
            // FillAnalogOutputWithData.
            _channelToBusRouting = new ChannelToBusRoute[numBuses][];
            _busToBusRouting = new bool[numBuses][];
            _comReturnToBusRouting = new bool[numBuses][];


            _channelToAnalogRouting = new ChannelToBusRoute[numAnalogOutputs][];
            _busToAnalogRouting = new bool[numAnalogOutputs][];
            _comReturnToAnalogRouting = new bool[numAnalogOutputs][];

            // Runs before any subscription, so the name and route events it raises during
            // construction reach no outside listener.
            SetToDefaults();


            // Only the controller is checked explicitly. A null for any other dependency fails
            // with NullReferenceException at its first subscription below.
            _midiController = midiController ?? throw new ArgumentNullException(nameof(midiController));
            _midiController.MetersUpdated += MetersUpdated;
            _midiController.BusNameChange += BusNameUpdated;
            _midiController.OutputNameChange += OutputNameUpdated;

            _channelSettingsModel = channelSettings;
            // The channel settings model feeds the arm, mute, fader, delay, solo and link arrays
            // through the private handlers in the event region.
            _channelSettingsModel.ArmStatusChange += OnArmChange;
            _channelSettingsModel.MuteStatusChange += OnMuteChange;
            _channelSettingsModel.FaderLevelChange += FaderChange;

            _channelSettingsModel.DelayChange += DelayChange;

            _channelSettingsModel.SoloStatusChange += SoloChange;
            _channelSettingsModel.LinkChange += LinkChange;

            // Link changes can also arrive from the controller; both sources go through
            // SetLinkedDict the same way.
            _midiController.LinkChange += OnLinkChange;

            _midiController.OutputDelayChange += OnOutputDelayChange;

            _midiController.BusLimiterChange += OnBusLimiterChange;

            _midiController.OutputStopMuteChange += OnOutputStopMuteChange;
            _midiController.OutputPlayMuteChange += OnOutputPlayMuteChange;
            _midiController.OutputRecordMuteChange += OnOutputRecordMuteChange;

            _midiController.LeftRightSoloStatusEvent += OnBusLRSoloChange;

            _midiController.UpdateChannelToBusRouteChange += OnUpdateChannelToBusRouteChange;
            _midiController.UpdateBusToBusRouteChange += OnUpdateBusToBusRouteChange;
            _midiController.UpdateComReturnToBusRouteChange += OnUpdateComReturnToBusRouteChange;

            _midiController.UpdateAnalogOutputToChannelRoute += UpdateAnalogOutputFromChannelRoute;
            _midiController.UpdateAnalogOutputToBusRoute += UpdateAnalogOutputFromBusRoute;
            _midiController.UpdateAnalogOutputToComReturnRoute += UpdateAnalogOutputFromComReturnRoute;
            _midiController.UpdateAnalogOutputSilenceRoute += UpdateAnalogOutputFromSilenceRoute;

            _midiController.UpdateDigitalOutputToChannelRoute += UpdateDigitalOutputFromChannelRoute;
            _midiController.UpdateDigitalOutputToBusRoute += UpdateDigitalOutputFromBusRoute;
            _midiController.UpdateDigitalOutputToComReturnRoute += UpdateDigitalOutputFromComReturnRoute;
            _midiController.UpdateDigitalOutputSilenceRoute += UpdateDigitalOutputFromSilenceRoute;

            _unitSettingsModel = unitSettingsModel;
            _unitSettingsModel.RecordableTracksUpdated += OnRecordableChanged;


            this._connectionModel = conModel;
            // Wires the private ConnectionButtonPressed event to the connection model.
            // OnConnectionButton invokes that event without a null check and relies on this
            // subscription.
            this.ConnectionButtonPressed += _connectionModel.OnConnectionButtonPressed;
            _connectionModel.DeviceModelUpdated += ConnectionDeviceModelUpdated;

            // Forwards the connection model's sender unchanged rather than substituting this
            // instance.
            _connectionModel.ConnectionStatusChanged += (e, args) =>
            {
                OnConnected?.Invoke(e, args);
            };

        }

        /// <summary>
        /// Replaces the per-signal arrays, reloads default names, then clears routing entries one
        /// by one through the Set and Unroute methods, so a reset raises name and route-change
        /// events for each entry. The link array is replaced without calling NotifyListeners.
        /// </summary>
        public void SetToDefaults()
        {
            int numChannels = TotalChannels;
            _fader = new ushort[numChannels];
            BusAndOutputNames = new Dictionary<EightSeriesSignals, string>();
            _armed = new bool[numChannels];
            _outputDelay = new uint[numChannels];
            _busLimiterEnable = new bool[numChannels];
            _busMute = new bool[numChannels];
            _soloing = new bool[numChannels];
            LinkedStateManager.LinkedBusesAndOutputs = new bool[numChannels];
            _outputStopMute = new bool[numChannels];
            _outputPlayMute = new bool[numChannels];
            _outputRecMute = new bool[numChannels];

            // Default Bus and Output Names
            for (var b= Models.EightSeriesSignals.BusL; b<= Models.EightSeriesSignals.Bus10;++b)
            {
                // Relies on BusL through Bus10 being contiguous in the enum. Each call stores the
                // name and raises BusNameChanged.
                SetBusName(b, GetDefaultName(b));
            }
            // The headphone signals lie outside the BusL..Bus10 range, so they are named
            // separately.
            SetBusName(Models.EightSeriesSignals.HpL, GetDefaultName(Models.EightSeriesSignals.HpL));
            SetBusName(Models.EightSeriesSignals.HpR, GetDefaultName(Models.EightSeriesSignals.HpR));
            for (var b = Models.EightSeriesSignals.OutL; b <= Models.EightSeriesSignals.X10; ++b)
            {
                // Output names for OutL through X10 go through the same dictionary but raise
                // OutputNameChanged instead.
                SetOutputName(b, GetDefaultName(b));
            }

            // Default bus / channel Routings
            for (var bus = TelneMex.Bus.L; bus <= TelneMex.Bus._10; ++bus)
            {
                // Signals from _1 up to, but not including, BusL count as channels. Any bus or
                // channel value past the table bounds is dropped by SetChannelToBusRoute.
                for (var sig= Models.EightSeriesSignals._1;sig< Models.EightSeriesSignals.BusL; ++sig)
                {
                    SetChannelToBusRoute(sig, bus, ChannelToBusRoute.Unrouted);
                }
            }
            // default bus and comreturn to bus routings
            for (var destinationBus = TelneMex.Bus.L; destinationBus <= TelneMex.Bus._10; ++destinationBus)
            {
                // Source buses run from L through HpR. SetBusToBusRoute skips any source or
                // destination value of 14 or more.
                for (var sourceBus = TelneMex.Bus.L; sourceBus <= TelneMex.Bus.HpR; ++sourceBus)
                {
                    SetBusToBusRoute(sourceBus, destinationBus, false);
                }
            }
            for (var destinationBus = TelneMex.Bus.L; destinationBus <= TelneMex.Bus._10; ++destinationBus)
            {
                for (var sourceCom = TelneMex.ComReturn.Com1; sourceCom <= TelneMex.ComReturn.Ret6; ++sourceCom)
                {
                    // Com returns Com1 through Ret6 are cleared for each destination; values of 8
                    // or more are ignored by the bounds check.
                    SetComReturnToBusRoute(sourceCom, destinationBus, false);
                }
            }


            // default analog output routings
            for (var output = TelneMex.AnalogOutput.L; (int)output < TotalAnalogOutputs; ++output)
            {
                for (var type = AnalogOutputSource.Channel; type <= AnalogOutputSource.ComReturn; ++type)
                {
                    // UnrouteExistingRouted clears channels, buses and com returns no matter which
                    // type is passed; the type only labels the raised events. After the first pass
                    // for an output, the later passes find nothing to clear.
                    UnrouteExistingRouted(output, type);
                }
            }

            // default digital out routings

            for (UInt32 i = 0; i < MaxAESOutputs; ++i)
                UnrouteExistingRouted(DigitalOutputType.AES, i);
            // Besides clearing routes, each call allocates the digital rows it touches. After a
            // reset, every bus row and each Dante and USB channel row exists.
            for (UInt32 i = 0; i < MaxDanteOutputs; ++i)
                UnrouteExistingRouted(DigitalOutputType.Dante, i);
            for (UInt32 i = 0; i < MaxUSBOutputs; ++i)
                UnrouteExistingRouted(DigitalOutputType.USB, i);

        }

        public event EventHandler<EventArgs> OnConnected;

        public event EventHandler<Models.UnitSettingsModel.EightSeriesRecordableTracks> RecordableChanged;

        public event EventHandler<ChannelEventArg> FaderChanged;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> ArmChanged;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> SoloChanged;
        public event EventHandler<ChannelEventArg> LinkChanged;
        /// <summary>
        /// Carries the same link change as LinkChanged, repackaged as a
        /// ChannelSettingsUpdateArg&lt;bool&gt; with the IsOutput flag.
        /// </summary>
        public event EventHandler<ChannelSettingsUpdateArg<bool>> LinkChanged2;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> MuteChanged;

        public event EventHandler<ChannelSettingsUpdateArg<string>> BusNameChanged;
        public event EventHandler<ChannelSettingsUpdateArg<string>> OutputNameChanged;

        public event EventHandler<ChannelSettingsUpdateArg<uint>> OutputDelayChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> BusLimiterEnableChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> OutputStopMuteChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> OutputPlayMuteChange;
        public event EventHandler<ChannelSettingsUpdateArg<bool>> OutputRecMuteChange;

        public event EventHandler<BusRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>> IsoToBusRoutingChange;
        public event EventHandler<BusRoutingEventArgs<TelneMex.Bus, bool>> BusToBusRoutingChange;
        public event EventHandler<BusRoutingEventArgs<TelneMex.ComReturn, bool>> ComReturnToBusRoutingChange;

        public event EventHandler<AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>> IsoToAnalogOutputRoutingChange;
        public event EventHandler<AnalogOutputRoutingEventArgs<TelneMex.Bus, bool>> BusToAnalogOutputRoutingChange;
        public event EventHandler<AnalogOutputRoutingEventArgs<TelneMex.ComReturn, bool>> ComReturnToAnalogOutputRoutingChange;

        public event EventHandler<DigitalOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>> IsoToDigitalOutputRoutingChange;
        public event EventHandler<DigitalOutputRoutingEventArgs<TelneMex.Bus, bool>> BusToDigitalOutputRoutingChange;

        public EightSeriesSignals CurrentChannel { get; set; }
        /// <summary>
        /// ToggleBusLinked reads this flag, not its channel argument, to choose between the output
        /// and bus link commands, so set it before calling.
        /// </summary>
        public bool CurrentChannel_isOutput { get; set; }
        public TelneMex.Bus CurrentBus { get; set; }
        public TelneMex.AnalogOutput CurrentAnalogOutput { get; set; }

        public IMeterUpdateSink MeterUpdateSink { get; set; }

        private IChannelSettingsModel _channelSettingsModel;

        public ModelID DeviceModel => _connectionModel.DeviceModel;
        public SuperWingman.MidiCommunication.ConnectionStatus ConnectionStatus => _connectionModel.ConnectionStatus;
        /// <summary>
        /// True only when the device reports the extended-channel plugin flag.
        /// </summary>
        public bool Has4ExtraChannels() => _connectionModel.DevicePlugins.HasFlag(PluginIDs.ExtendedChannelPlugin);

        /// <summary>
        /// Returns false until recordable state has arrived; the _defaultToTrue variant returns
        /// true in that case.
        /// </summary>
        public bool GetRecordable(EightSeriesSignals channel) => _lastRecordableState?.CanTrackRecord(channel) ?? false;
        public bool GetRecordable_defaultToTrue(EightSeriesSignals channel) => _lastRecordableState?.CanTrackRecord(channel) ?? true;

        /// <summary>
        /// Both name getters read the same dictionary. A missing key falls back to GetDefaultName
        /// rather than throwing.
        /// </summary>
        public string GetBusName(EightSeriesSignals channel) 
            => BusAndOutputNames.ContainsKey(channel) ? BusAndOutputNames[channel] : GetDefaultName(channel);

        public string GetOutputName(EightSeriesSignals channel) 
            => BusAndOutputNames.ContainsKey(channel) ? BusAndOutputNames[channel] : GetDefaultName(channel);

        /// <summary>
        /// These getters index without a bounds check, so a signal value of 66 or more throws
        /// IndexOutOfRangeException.
        /// </summary>
        public uint GetOutputDelay(EightSeriesSignals actualChannel)
        {
            return _outputDelay[(int)actualChannel];
        }

        public bool GetBusLimiterEnabled(EightSeriesSignals actualChannel)
        {
            return _busLimiterEnable[(int)actualChannel];
        }

        public ushort GetFader(EightSeriesSignals actualChannel)
        {
            return _fader[(int)actualChannel];
        }

        // Arms
        public bool GetBusArmed(EightSeriesSignals actualChannel)
        {
            return _armed[(int)actualChannel];
        }
        /// <summary>
        /// Writes only the local copy and returns the assigned value; nothing is sent to the device
        /// and ArmChanged is not raised.
        /// </summary>
        public bool SetBusArmed(EightSeriesSignals actualChannel, bool val)
        {
            return _armed[(int)actualChannel]= val;
        }

        // Mutes 
        // these are the listed "mute" states, different from play and rec mute states below
        public bool GetBusMute(EightSeriesSignals actualChannel)
        {
            return _busMute[(int)actualChannel];
        }


        // Soloes
        public bool GetSolo(EightSeriesSignals actualChannel)
        {
            return _soloing[(int)actualChannel];
        }

        //Links
        public bool GetLinked(EightSeriesSignals actualChannel)
        {
            // Link state lives in LinkedStateManager rather than in an array of this class.
            return LinkedStateManager.GetBusOutLinked(actualChannel);
        }


        // Stop Mutes
        public bool GetOutputStopMute(EightSeriesSignals actualChannel)
        {
            return _outputStopMute[(int)actualChannel];
        }


        // Play Mutes
        public bool GetOutputPlayMute(EightSeriesSignals actualChannel)
        {
            return _outputPlayMute[(int)actualChannel];
        }

        // Record Mutes
        public bool GetOutputRecordMute(EightSeriesSignals actualChannel)
        {
            return _outputRecMute[(int)actualChannel];
        }

        /// <summary>
        /// Returns the stored row itself, so a caller that changes it alters the model without
        /// raising any event. For a null row it returns a new zeroed array that is not stored. An
        /// out-of-range bus throws.
        /// </summary>
        public ChannelToBusRoute[] GetBusChannelRouting(int bus)
        {
            if (_channelToBusRouting[bus]!=null)
            {
                return _channelToBusRouting[bus];
            }
            var defaultArray = new ChannelToBusRoute[TotalChannels];
            return defaultArray;
        }

        public bool[] GetBusToBusRouting(int bus)
        {
            if (_busToBusRouting[bus] != null)
            {
                return _busToBusRouting[bus];
            }
            var defaultArray = new bool[TotalBuses];
            return defaultArray;
        }

        public bool[] GetComReturnToBusRouting(int bus)
        {
            if (_comReturnToBusRouting[bus] != null)
            {
                return _comReturnToBusRouting[bus];
            }
            var defaultArray = new bool[TotalComReturns];
            return defaultArray;
        }


        /// <summary>
        /// Same contract as the bus getters, keyed by analog output index 0 to 11.
        /// </summary>
        public ChannelToBusRoute[] GetChannelAnalogOutputRouting(int output)
        {
            if (_channelToAnalogRouting[output] != null)
            {
                return _channelToAnalogRouting[output];
            }
            var defaultArray = new ChannelToBusRoute[TotalChannels];
            return defaultArray;
        }

        public bool[] GetBusToAnalogOutputRouting(int output)
        {
            if (_busToAnalogRouting[output] != null)
            {
                return _busToAnalogRouting[output];
            }
            var defaultArray = new bool[TotalBuses];
            return defaultArray;
        }

        public bool[] GetComReturnToAnalogOutputRouting(int output)
        {
            if (_comReturnToAnalogRouting[output] != null)
            {
                return _comReturnToAnalogRouting[output];
            }
            var defaultArray = new bool[TotalComReturns];
            return defaultArray;
           
        }


        #region Event Handlers

        public void OnConnectionButton(object sender, EventArgs args)
        {
            // Invokes without a null check; the constructor's subscription keeps the event
            // non-null.
            ConnectionButtonPressed(this, args);
        }

        /// <summary>
        /// Sends an arm toggle request and leaves the local state alone; _armed changes only when
        /// OnArmChange hears back.
        /// </summary>
        public void ArmStatusChangeRequest(object sender, ChannelEventArg chan)
        {

            // Only presses act. The request always carries true with MIDI channel 0, so the device
            // toggles rather than setting a value.
            if (!chan.Pressed) return;
            // dont arm output channels
            if (chan.Channel >= EightSeriesSignals.OutL && chan.Channel <= EightSeriesSignals.X10) return;

            // dont change status of even side when on odd side (unknown what behavior we actually want for that)
            if (LinkedStateManager.IsLinkedAndEven_unknown(chan.Channel)) return;

            // user touched the odd button on a pair, so we should change status for the even side too, which means we should send that even side's value along with this request
            if (LinkedStateManager.IsLinkedAndEven_busout(chan.Channel))
            {
                // For a linked pair the request goes to the partner one below. For example, a
                // linked channel 7 sends a request for channel 6.
                _midiController.OnBusArmUpdate((byte)((int)chan.Channel-1), chan.SignalType, true, 0);
                return;
            }
            // otherwise do normally
            _midiController.OnBusArmUpdate((byte)chan.Channel, chan.SignalType, true, 0);
        }

        public void MuteStatusChangeRequest(object sender, ChannelEventArg chan)
        {
            // dont change status of even side when on odd side (unknown what behavior we actually want for that)
            if (LinkedStateManager.IsLinkedAndEven_unknown(chan.Channel)) return;
            // Unlike the arm request, this forwards Pressed and MidiChannel as given, so releases
            // are sent too.
            _midiController.OnMuteUpdate((byte)chan.Channel, chan.SignalType, chan.Pressed, chan.MidiChannel);
        }

        internal void UpdateBusName(Models.EightSeriesSignals channel, string newChannelName)
        {
            // The stored name changes only when the controller raises BusNameChange; this call
            // just sends the new name.
            _midiController.OnBusNameUpdate((byte)channel, SignalType.BusOrOutput_asActual, newChannelName);
        }

        internal void UpdateOutputName(Models.EightSeriesSignals channel, string newChannelName)
        {
            _midiController.OnOutputNameUpdate((byte)channel, SignalType.BusOrOutput_asActual, newChannelName);
        }

        public void FaderLevelChangeRequest(object sender, ChannelEventArg chan)
        {

            // Only this one value is sent to the device. A linked partner is updated locally
            // through FaderChange below.
            _midiController.SetFaderValue((byte)chan.Channel, chan.SignalType, chan.FaderValue);
            // also send to other side of pair
            if (Utilities.LinkedStateManager.Instance.IsLinkedAndOdd_unknown(chan.Channel))
            {
                // The partner is the next signal up: channel 4 gives 5. The synthetic event also
                // raises FaderChanged for the partner.
                var chanToSend = (EightSeriesSignals)((byte)chan.Channel + 1);
                FaderChange(this, new ChannelEventArg(chanToSend, chan.SignalType, chan.Pressed, chan.MidiChannel, chan.FaderValue, chan.IsOutput, true));
            }
        }


        /// <summary>
        /// Shared by the channel settings model's event and the linked-pair path in
        /// FaderLevelChangeRequest.
        /// </summary>
        private void FaderChange(object sender, ChannelEventArg e)
        {
            _fader[(int)e.Channel] = e.FaderValue;
            FaderChanged?.Invoke(sender, e);
        }

        private void DelayChange(object sender, ChannelSettingsUpdateArg<uint> e)
        {
            _outputDelay[(int)e.Channel] = e.Value;
            // Re-raises a new argument built only from channel, signal type and value.
            OutputDelayChange?.Invoke(sender, new ChannelSettingsUpdateArg<uint>(e.Channel, e.SignalType, e.Value));
        }

        private void OnRecordableChanged(object sender, Models.UnitSettingsModel.EightSeriesRecordableTracks e)
        {
            // Cached so the GetRecordable methods can answer later.
            _lastRecordableState = e;
            RecordableChanged?.Invoke(this, e);
        }

        private void OnArmChange(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            _armed[(int)e.Channel] = e.Value;
            ArmChanged?.Invoke(this, e);
        }

        private void OnMuteChange(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            // Channel-type mutes are ignored so they cannot overwrite _busMute, whose slots share
            // the same numeric indices.
            if (e.SignalType == SignalType.Channel_asActual)
            {
                return;
            }
            _busMute[(int)e.Channel] = e.Value;
            MuteChanged?.Invoke(this, e);
        }

        private void SoloChange(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            _soloing[(int)e.Channel] = e.Value;
            SoloChanged?.Invoke(this, e);
        }

        private void LinkChange(object sender, ChannelEventArg e)
        {
            // Writes both members of the pair before raising both link events, so listeners see a
            // consistent pair.
            SetLinkedDict(e.Channel, e.Pressed);
            LinkChanged?.Invoke(this, e);
            LinkChanged2?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed, e.IsOutput));
        }

        /// <summary>
        /// Pairs even and odd indices: an odd index pairs with the one below and an even index with
        /// the one above. For example, 5 gives 4 and 4 gives 5, and both slots get the same value.
        /// </summary>
        void SetLinkedDict(EightSeriesSignals channel, bool val)
        {
            var index = (int)channel;
            var otherIndex = index;
            if (otherIndex % 2 == 1) otherIndex--;
            else otherIndex++;

            LinkedStateManager.LinkedBusesAndOutputs[index] = val;
            LinkedStateManager.LinkedBusesAndOutputs[otherIndex] = val;

            // Listeners are notified only after both slots are written.
            LinkedStateManager.NotifyListeners();
        }

        /// <summary>
        /// Left/right bus solo arrives as MCU note commands rather than channel settings; any other
        /// command is ignored.
        /// </summary>
        private void OnBusLRSoloChange(object sender, MidiNoteOnArgs e)
        {
            if (e.Command == MCUCommands.BusLSolo)
            {
                // Stored in fixed slot 32 for the left bus and 33 for the right bus, while the
                // event carries BusL or BusR.
                _soloing[32] = e.Pressed;
                SoloChanged?.Invoke(this, new ChannelSettingsUpdateArg<bool>(Models.EightSeriesSignals.BusL, SignalType.BusOrOutput_asActual, e.Pressed));
            }
            else if (e.Command == MCUCommands.BusRSolo)
            {
                _soloing[33] = e.Pressed;
                SoloChanged?.Invoke(this, new ChannelSettingsUpdateArg<bool>(Models.EightSeriesSignals.BusR, SignalType.BusOrOutput_asActual, e.Pressed));
            }
        }

        private void OutputNameUpdated(object sender, NameChangeEventArgs e)
        {
            SetOutputName(e.Channel, e.Name);
        }

        void SetOutputName(EightSeriesSignals output, string name)
        {
            // The indexer adds or overwrites, so a repeated name for the same output just replaces
            // the entry.
            BusAndOutputNames[output] = name;
            OutputNameChanged?.Invoke(this, new ChannelSettingsUpdateArg<string>(output, SignalType.BusOrOutput_asActual, name));
        }

        private void BusNameUpdated(object sender, NameChangeEventArgs e)
        {
            SetBusName(e.Channel, e.Name);
        }

        void SetBusName(EightSeriesSignals bus, string name)
        {
            BusAndOutputNames[bus] = name;
            BusNameChanged?.Invoke(this, new ChannelSettingsUpdateArg<string>(bus, SignalType.BusOrOutput_asActual, name));
        }

        private void OnOutputDelayChange(object sender, ChannelEventArg e)
        {
            // The controller's delay arrives in ChannelEventArg.Value and is rewrapped to match
            // DelayChange's event type.
            _outputDelay[(int)e.Channel] = e.Value;
            OutputDelayChange?.Invoke(this, new ChannelSettingsUpdateArg<uint>(e.Channel, e.SignalType, e.Value));
        }

        private void OnLinkChange(object sender, ChannelEventArg e)
        {
            SetLinkedDict(e.Channel, e.Pressed);
            LinkChanged?.Invoke(this, e);
            LinkChanged2?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed, e.IsOutput));
        }

        private void OnBusLimiterChange(object sender, ChannelEventArg e)
        {
            // For limiter and the three output-mute kinds, the new state travels in Pressed.
            _busLimiterEnable[(int)e.Channel] = e.Pressed;
            BusLimiterEnableChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnOutputStopMuteChange(object sender, ChannelEventArg e)
        {
            _outputStopMute[(int)e.Channel] = e.Pressed;
            OutputStopMuteChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnOutputPlayMuteChange(object sender, ChannelEventArg e)
        {
            _outputPlayMute[(int)e.Channel] = e.Pressed;
            OutputPlayMuteChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnOutputRecordMuteChange(object sender, ChannelEventArg e)
        {
            _outputRecMute[(int)e.Channel] = e.Pressed;
            OutputRecMuteChange?.Invoke(this, new ChannelSettingsUpdateArg<bool>(e.Channel, e.SignalType, e.Pressed));
        }

        private void OnUpdateChannelToBusRouteChange(object sender, BusRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            SetChannelToBusRoute(e.Source, e.Destination, e.RouteValue);
        }

        /// <summary>
        /// Stores one channel's route to a bus and reports it. Values past the table bounds are
        /// dropped without any event.
        /// </summary>
        void SetChannelToBusRoute(EightSeriesSignals channel, TelneMex.Bus bus, ChannelToBusRoute routeValue)
        {
            if ((int)bus >= TotalBuses) return;
            if ((int)channel >= TotalChannels) return;
            // The byte casts are in range, because both checks above keep indices below 66.
            if (_channelToBusRouting[(byte)bus] == null)
                _channelToBusRouting[(byte)bus]= new ChannelToBusRoute[TotalChannels];

            // The row is the bus and the column is the channel, matching GetBusChannelRouting.
            _channelToBusRouting[(byte)bus][(byte)channel] = routeValue;
            IsoToBusRoutingChange?.Invoke(this, new BusRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>(bus, channel, routeValue));
        }

        private void OnUpdateBusToBusRouteChange(object sender, BusRoutingEventArgs<TelneMex.Bus, bool> e)
        {
            SetBusToBusRoute(e.Source, e.Destination, e.RouteValue);
        }

        /// <summary>
        /// Rows are the destination bus and columns the source bus, so GetBusToBusRouting(d) lists
        /// what feeds bus d.
        /// </summary>
        void SetBusToBusRoute(TelneMex.Bus source, TelneMex.Bus dest, bool routeValue)
        {
            if ((int)source >= TotalBuses) return;
            if ((int)dest >= TotalBuses) return;
            if (_busToBusRouting[(int)dest] == null)
                _busToBusRouting[(int)dest] = new bool[TotalBuses];

            _busToBusRouting[(int)dest][(int)source] = routeValue;
            BusToBusRoutingChange?.Invoke(this, new BusRoutingEventArgs<TelneMex.Bus, bool>(dest, source, routeValue));
        }

        private void OnUpdateComReturnToBusRouteChange(object sender, BusRoutingEventArgs<TelneMex.ComReturn, bool> e)
        {
            SetComReturnToBusRoute(e.Source, e.Destination, e.RouteValue);
        }

        /// <summary>
        /// Same scheme for com returns: the row is the destination bus and the column is one of 8
        /// returns.
        /// </summary>
        void SetComReturnToBusRoute(TelneMex.ComReturn source, TelneMex.Bus dest, bool routeValue)
        {
            if ((int)source >= TotalComReturns) return;
            if ((int)dest >= TotalBuses) return;
            if (_comReturnToBusRouting[(int)dest] == null)
                _comReturnToBusRouting[(int)dest] = new bool[TotalComReturns];

            _comReturnToBusRouting[(int)dest][(int)source] = routeValue;
            ComReturnToBusRoutingChange?.Invoke(this, new BusRoutingEventArgs<TelneMex.ComReturn, bool>(dest, source, routeValue));
        }



        private void UpdateAnalogOutputFromChannelRoute(object sender, AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            SetAnalogOutputFromChannelRoute(e.Source, e.Output, e.RouteValue);
        }
        /// <summary>
        /// Gives an analog output a single channel source after it has been bounds-checked.
        /// </summary>
        void SetAnalogOutputFromChannelRoute(EightSeriesSignals chan, TelneMex.AnalogOutput output, ChannelToBusRoute routeValue)
        {
            if ((int)chan >= TotalChannels) return;
            if ((int)output >= TotalAnalogOutputs) return;
            if (_channelToAnalogRouting[(int)output] == null)
                _channelToAnalogRouting[(int)output] = new ChannelToBusRoute[TotalChannels];

            // Clears every existing channel, bus and com-return route on this output before
            // writing. For example, if bus 2 fed output 3, a channel route to output 3 first
            // raises bus 2 false and then sets the channel.
            UnrouteExistingRouted(output, AnalogOutputSource.Channel);
            _channelToAnalogRouting[(int)output][(int)chan] = routeValue;
            IsoToAnalogOutputRoutingChange?.Invoke(this, new AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>(output, TelneMex.AnalogOutputSource.Channel,
                chan, routeValue));
        }

        /// <summary>
        /// Indexes by e.Output and e.Source without checks, so they must fit the 12-row, 14-column
        /// table. The original event argument is re-raised.
        /// </summary>
        private void UpdateAnalogOutputFromBusRoute(object sender, AnalogOutputRoutingEventArgs<TelneMex.Bus, bool> e)
        {
            if (_busToAnalogRouting[(int)e.Output] == null)
                _busToAnalogRouting[(int)e.Output] = new bool[TotalBuses];

            // Cleared-entry events carry e.OutputSource, the kind of the incoming route, whatever
            // kind of entry is being cleared.
            UnrouteExistingRouted(e.Output, e.OutputSource);
            _busToAnalogRouting[(int)e.Output][(int)e.Source] = e.RouteValue;
            BusToAnalogOutputRoutingChange?.Invoke(this, e);
        }

        private void UpdateAnalogOutputFromComReturnRoute(object sender, AnalogOutputRoutingEventArgs<TelneMex.ComReturn, bool> e)
        {
            if (_comReturnToAnalogRouting[(int)e.Output] == null)
                _comReturnToAnalogRouting[(int)e.Output] = new bool[TotalComReturns];

            UnrouteExistingRouted(e.Output, e.OutputSource);
            _comReturnToAnalogRouting[(int)e.Output][(int)e.Source] = e.RouteValue;
            ComReturnToAnalogOutputRoutingChange?.Invoke(this, e);
        }

        private void UpdateAnalogOutputFromSilenceRoute(object sender, AnalogOutputRoutingEventArgs<Models.EightSeriesSignals, bool> e)
        {

            // A silence route only clears the output; nothing new is stored.
            UnrouteExistingRouted(e.Output, e.OutputSource);
        }




        /// <summary>
        /// Returns the live channel row for a Dante or USB output, creating it on first use.
        /// </summary>
        ChannelToBusRoute[] GetChannelsToDigitalOutRoute(DigitalOutputType type, uint output)
        {
            switch (type)
            {
                case DigitalOutputType.Dante:
                    if (_channelToDanteOutRouting[output] == null)
                        _channelToDanteOutRouting[output] = new ChannelToBusRoute[TotalChannels];
                    return _channelToDanteOutRouting[output];
                case DigitalOutputType.USB:
                    if (_channelToUsbOutRouting[output] == null)
                        _channelToUsbOutRouting[output] = new ChannelToBusRoute[TotalChannels];
                    return _channelToUsbOutRouting[output];
                // AES has no channel routing here, and a null result tells callers to skip channel
                // work.
                case DigitalOutputType.AES:
                default:
                    return null;
            }
        }
        /// <summary>
        /// Every digital type has a bus table; the row is created on first use.
        /// </summary>
        bool[] GetBusesToDigitalOutRoute(DigitalOutputType type, uint output)
        {
            switch (type)
            {
                case DigitalOutputType.AES:
                    if (_busToAesOutRouting[output] == null)
                        _busToAesOutRouting[output] = new bool[TotalBuses];
                    return _busToAesOutRouting[output];
                case DigitalOutputType.Dante:
                    if (_busToDanteOutRouting[output] == null)
                        _busToDanteOutRouting[output] = new bool[TotalBuses];
                    return _busToDanteOutRouting[output];
                case DigitalOutputType.USB:
                    if (_busToUsbOutRouting[output] == null)
                        _busToUsbOutRouting[output] = new bool[TotalBuses];
                    return _busToUsbOutRouting[output];
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns Unrouted for AES or a channel past the row length. Even a read allocates the
        /// row.
        /// </summary>
        public ChannelToBusRoute GetChannelToDigitalOutputRoute(Models.EightSeriesSignals channel, DigitalOutputType type, uint output)
        {
            ChannelToBusRoute retValue = ChannelToBusRoute.Unrouted;
            var channelAsInt = (int)channel;
            var outputsPerChannel = GetChannelsToDigitalOutRoute(type, output);
            if(outputsPerChannel!= null && outputsPerChannel.Length > channelAsInt)
            {
                retValue = outputsPerChannel[channelAsInt];
            }
            return retValue;
        }
        /// <summary>
        /// Returns false for a bus past the row length; like the channel getter, it allocates on
        /// read.
        /// </summary>
        public bool GetBusToDigitalOutputRoute(TelneMex.Bus bus, DigitalOutputType type, uint output)
        {

            var retValue = false;
            var busAsInt = (int)bus;
            var outputsPerChannel = GetBusesToDigitalOutRoute(type, output);
            if (outputsPerChannel != null && outputsPerChannel.Length > busAsInt)
            {
                retValue = outputsPerChannel[busAsInt];
            }
            return retValue;
        }

        /// <summary>
        /// AES channel routes stop at the null check. Otherwise the whole output is cleared before
        /// the new value is written.
        /// </summary>
        private void UpdateDigitalOutputFromChannelRoute(object sender, DigitalOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            var outputsPerChannel = GetChannelsToDigitalOutRoute(e.Type, e.Output);
            if (outputsPerChannel == null) return;
            // unroute
            UnrouteExistingRouted(e.Type, e.Output);
            var index = (int)e.Source;
            // After the clear, the entry holds Unrouted. An incoming Unrouted therefore matches
            // and raises no second event; the clearing already reported it.
            if(index < outputsPerChannel.Length && outputsPerChannel[index] != e.RouteValue)
            {
                outputsPerChannel[index] = e.RouteValue;
                IsoToDigitalOutputRoutingChange?.Invoke(this, e);
            }
        }

        /// <summary>
        /// AES is accepted here because it has a bus table.
        /// </summary>
        private void UpdateDigitalOutputFromBusRoute(object sender, DigitalOutputRoutingEventArgs<TelneMex.Bus, bool> e)
        {
            var outputsPerChannel = GetBusesToDigitalOutRoute(e.Type, e.Output);
            if (outputsPerChannel == null) return;
            // unroute
            UnrouteExistingRouted(e.Type, e.Output);
            var index = (int)e.Source;
            // After the clear, every bus is false, so an incoming true always raises the event and
            // an incoming false does not.
            if (index < outputsPerChannel.Length && outputsPerChannel[index] != e.RouteValue)
            {
                outputsPerChannel[index] = e.RouteValue;
                BusToDigitalOutputRoutingChange?.Invoke(this, e);
            }
        }

        private void UpdateDigitalOutputFromComReturnRoute(object sender, DigitalOutputRoutingEventArgs<TelneMex.ComReturn, bool> e)
        {
            //  nothing here    
        }

        private void UpdateDigitalOutputFromSilenceRoute(object sender, DigitalOutputRoutingEventArgs<Models.EightSeriesSignals, bool> e)
        {

            // Clears both channel and bus routes of the digital output.
            UnrouteExistingRouted(e.Type, e.Output);
        }


        /// <summary>
        /// Clears all three source tables for one analog output and raises a false/Unrouted event
        /// per cleared entry. Because C# locks are reentrant, handlers on the same thread may call
        /// back in; other threads wait until it finishes.
        /// </summary>
        void UnrouteExistingRouted(TelneMex.AnalogOutput output, AnalogOutputSource outputSource)
        {
            lock (_lockObject)
            {
                int outputIndex = (int)output;
                ChannelToBusRoute[] outputChannels = _channelToAnalogRouting[outputIndex];
                if (outputChannels!= null)
                {
                    // Routed entries are gathered first and cleared afterwards. Any entry whose
                    // underlying byte is nonzero counts as routed.
                    var nonzeroIndices = new List<(int, ChannelToBusRoute)>(outputChannels.Length);
                    for (int i = 0; i < outputChannels.Length; ++i)
                    {
                        if ((byte)outputChannels[i] != 0)
                            nonzeroIndices.Add((i, outputChannels[i]));
                    }
                    for (int j = 0; j < nonzeroIndices.Count; ++j)
                    {
                        var routedChannel = nonzeroIndices[j];
                        _channelToAnalogRouting[outputIndex][routedChannel.Item1] = ChannelToBusRoute.Unrouted;
                        // Each event is labelled with the caller's outputSource, not with the
                        // table being cleared.
                        IsoToAnalogOutputRoutingChange?.Invoke(this, new AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>(output, outputSource,
                            (EightSeriesSignals)routedChannel.Item1, ChannelToBusRoute.Unrouted));
                    }
                }

                bool[] outputBuses = _busToAnalogRouting[outputIndex];
                if (outputBuses!= null)
                {
                    var trueIndices = new List<(int, bool)>(outputBuses.Length);
                    for (int j = 0; j < outputBuses.Length; ++j)
                    {
                        if (outputBuses[j]) trueIndices.Add((j, outputBuses[j]));
                    }
                    for (int k= 0; k< trueIndices.Count; k++)
                    {
                        var routedBus = trueIndices[k];
                        _busToAnalogRouting[outputIndex][routedBus.Item1] = false;
                        BusToAnalogOutputRoutingChange?.Invoke(this, new AnalogOutputRoutingEventArgs<TelneMex.Bus, bool>(output, outputSource, (TelneMex.Bus)routedBus.Item1, false));
                    }

                }

                bool[] outputCom= _comReturnToAnalogRouting[outputIndex];
                if(outputCom != null)
                {
                    var comTrueIndices = new List<(int, bool)>(outputCom.Length);
                    for (int j = 0; j < outputCom.Length; ++j)
                    {
                        if (outputCom[j]) comTrueIndices.Add((j, outputCom[j]));
                    }
                    for (int m=0;m<comTrueIndices.Count;++m)
                    {
                        var routedCom = comTrueIndices[m];
                        _comReturnToAnalogRouting[outputIndex][routedCom.Item1] = false;
                        ComReturnToAnalogOutputRoutingChange?.Invoke(this, new AnalogOutputRoutingEventArgs<TelneMex.ComReturn, bool>(output, outputSource, (TelneMex.ComReturn)routedCom.Item1, false));
                    }
                }
            }
        }

        /// <summary>
        /// Clears in place while scanning, one event per cleared entry.
        /// </summary>
        void UnrouteExistingRouted(DigitalOutputType type, uint output)
        {
            lock (_lockObject)
            {
                // Calling the lazy getters here allocates rows for outputs that had none.
                var outputChannels = GetChannelsToDigitalOutRoute(type, output);
                if(outputChannels!= null)
                {
                    for (int j = 0; j < outputChannels.Length; ++j)
                    {
                        if ((byte)outputChannels[j] != 0)
                        {
                            outputChannels[j] = ChannelToBusRoute.Unrouted;
                            IsoToDigitalOutputRoutingChange?.Invoke(this, new DigitalOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute>(type, output,
                                (EightSeriesSignals)j, ChannelToBusRoute.Unrouted));
                        }
                    }
                }

                var outputBuses = GetBusesToDigitalOutRoute(type, output);
                if(outputBuses!=null)
                {
                    for (int j = 0; j < outputBuses.Length; ++j)
                    {
                        if (outputBuses[j])
                        {
                            outputBuses[j] = false;
                            BusToDigitalOutputRoutingChange?.Invoke(this, new DigitalOutputRoutingEventArgs<TelneMex.Bus, bool>(type, output, (TelneMex.Bus)j, false));
                        }
                    }
                }
            }
        }
        #endregion

        private void MetersUpdated(object sender, Meters.MeterUpdateArgs e)
        {
            // Meter updates are marshalled to the main thread before any state is touched.
            MainThread.BeginInvokeOnMainThread(() => {

                if (MeterUpdateSink != null)
                {
                    // If no sink is set, the update is dropped and ChannelMeters is not refreshed.
                    MeterUpdateSink.MeterUpdates = e;
                    for (var i = 0; i < e.ChannelMeters.Length; ++i)
                    {
                        // Each meter is stored at its channel's index, so a channel value of 66 or
                        // more would throw.
                        ChannelMeters[(int)e.ChannelMeters[i].Channel] = e.ChannelMeters[i];
                    }
                }
            });
        }

        /// <summary>
        /// Private, so outside code reaches it only through OnConnectionButton.
        /// </summary>
        event EventHandler ConnectionButtonPressed;
        #region Command Comm Outs

        // commands to send out to listeners
        public void SetBusDelay(Models.EightSeriesSignals currentChannel, uint delay)
        {
            // Convert.ToByte throws OverflowException for an enum value above 255.
            _midiController.SendOutputDelayUpdate(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, delay);
        }

        internal void ToggleBusMute(Models.EightSeriesSignals channel)
        {
            // Always sends true with MIDI channel 0, so the device toggles the mute rather than
            // setting a value.
            _midiController.OnMuteUpdate(Convert.ToByte((int)channel), SignalType.BusOrOutput_asActual, true, 0);
        }


        internal void ToggleBusLimiter(Models.EightSeriesSignals currentChannel, bool value)
        {
            _midiController.OnBusLimiterUpdate(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, value, 0);
        }
        internal void ToggleBusLinked(Models.EightSeriesSignals currentChannel, bool value)
        {
            // Uses CurrentChannel_isOutput, not the channel argument, to decide whether this is an
            // output or a bus link.
            if (this.CurrentChannel_isOutput)
            {
                _midiController.OnLinkUpdate_output(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, value, 0);
            }
            else
            {
                _midiController.OnLinkUpdate_bus(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, value, 0);
            }
        }

        internal void ToggleBusSolo(Models.EightSeriesSignals currentChannel, bool value)
        {
            // The left and right buses use a dedicated L/R solo command, whose argument is true
            // for the right bus. Other buses send a toggle through OnSoloUpdate.
            if (currentChannel == EightSeriesSignals.BusL || currentChannel == EightSeriesSignals.BusR)
            {
                _midiController.ToggleBusLRSolo(currentChannel == EightSeriesSignals.BusR);
            }
            else
            {
                _midiController.OnSoloUpdate(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, true, 0);
            }
        }

        internal void ToggleRecordMute(Models.EightSeriesSignals currentChannel, bool value)
        {
            _midiController.OnRecordMuteUpdate(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, value, 0);
        }

        internal void ToggleStopMute(Models.EightSeriesSignals currentChannel, bool value)
        {
            _midiController.OnStopMuteUpdate(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, value, 0);
        }

        internal void TogglePlayMute(Models.EightSeriesSignals currentChannel, bool value)
        {
            _midiController.OnPlayMuteUpdate(Convert.ToByte(currentChannel), SignalType.BusOrOutput_asActual, value, 0);
        }

        internal void ToggleIsoToBusRouting(TelneMex.Bus destination, EightSeriesSignals source)
        {
            // Sends destination then source; the local table changes only when the controller
            // reports the new route.
            _midiController.OnChannelToBusRouteUpdate(Convert.ToByte(destination), Convert.ToByte(source));
        }

        internal void ToggleBustoBusRouting(TelneMex.Bus destination, TelneMex.Bus source)
        {
            _midiController.OnBusToBusRouteUpdated(Convert.ToByte(destination), Convert.ToByte(source));
        }

        internal void ToggleComReturnToBusRouting(TelneMex.Bus destination, TelneMex.ComReturn source)
        {
            _midiController.OnComReturnToBusRouteUpdated(Convert.ToByte(destination), Convert.ToByte(source));
        }

        internal void ToggleIsoToAnalogOutputRouting(TelneMex.AnalogOutput destination, Models.EightSeriesSignals source)
        {
            // The channel index is shifted up by one for this command. For example, signal 0 is
            // sent as 1, while bus and com-return sources are sent unshifted.
            var sourceRoundIndex = (byte)source + 1;
            _midiController.OnCycleAnalogOutputRoute(Convert.ToByte(destination), (byte)TelneMex.AnalogOutputSource.Channel, Convert.ToByte(sourceRoundIndex));
        }

        internal void ToggleBusToAnalogOutputRouting(TelneMex.AnalogOutput destination, TelneMex.Bus source)
        {
            _midiController.OnCycleAnalogOutputRoute(Convert.ToByte(destination), (byte)TelneMex.AnalogOutputSource.Bus, Convert.ToByte(source));
        }

        internal void ToggleComReturnToAnalogOutputRouting(TelneMex.AnalogOutput destination, TelneMex.ComReturn source)
        {
            _midiController.OnCycleAnalogOutputRoute(Convert.ToByte(destination), (byte)TelneMex.AnalogOutputSource.ComReturn, Convert.ToByte(source));
        }

        internal void ToggleBusToDigitalOutRoute(TelneMex.Bus bus, DigitalOutputType type, uint output)
        {
            // The third argument is a literal source kind: 2 for a bus here and 1 for a channel
            // below.
            _midiController.OnCycleDigitalOutputRoute(type, (byte)output, 2, (byte)bus);
        }

        internal void ToggleIsoToDigitalOutRoute(Models.EightSeriesSignals iso, DigitalOutputType type, uint output)
        {
            _midiController.OnCycleDigitalOutputRoute(type, (byte)output, 1, (byte)iso);
        }
        #endregion




        private void ConnectionDeviceModelUpdated(object sender, EventArgs e)
        {
            // Rebuilds the analog routing tables whenever the connection model reports a new
            // device model.
            FillAnalogOutputWithData(_connectionModel.DeviceModel);
        }

        /// <summary>
        /// Resets the analog routing tables to a model-dependent size without raising any change
        /// events, so views must re-read them afterwards.
        /// </summary>
        private void FillAnalogOutputWithData(ModelID model)
        {
            // add new routing dictionary information
            // these are analog outs, not house speakers
            int numChannels = 31;
            int numBuses = 11;
            int numPadLights = 11;
            int numComReturns = 7;
            // Any model other than _888 and _833 keeps the defaults: 31 channels, 11 buses, 11 pad
            // lights and 7 com returns, all used as inclusive upper indices.
            if (model == ModelID._888)
            {
                numChannels = 15;
                numBuses = 9;
                numPadLights = 9;
                numComReturns = 5;
            }
            else if (model == ModelID._833)
            {
                numChannels = 7;
                numBuses = 5;
                numPadLights = 5;
                numComReturns = 3;
            }


            // Nulls every row first. Rows above numPadLights stay null; for _888, rows 10 and 11
            // fall back to fresh arrays in the getters.
            Array.Clear(_channelToAnalogRouting, 0, _channelToAnalogRouting.Length);
            Array.Clear(_busToAnalogRouting, 0, _busToAnalogRouting.Length);
            Array.Clear(_comReturnToAnalogRouting, 0, _comReturnToAnalogRouting.Length);


            // Inclusive bound: the default 11 fills rows 0 to 11, all 12 outputs, while _833's 5
            // fills rows 0 to 5.
            for (int i = 0; i <= numPadLights; i++)
            {
                _channelToAnalogRouting[i] = new ChannelToBusRoute[TotalChannels];
                _busToAnalogRouting[i] = new bool[TotalBuses];
                _comReturnToAnalogRouting[i] = new bool[TotalComReturns];

                // Inclusive again: the default writes channels 0 to 31. Later channels keep the
                // array's default value.
                for (int j = 0; j <= numChannels; j++)
                {
                    _channelToAnalogRouting[i][j] = ChannelToBusRoute.Unrouted;
                }

                for (int j = 0; j <= numBuses; j++)
                {
                    _busToAnalogRouting[i][j] = false;
                }

                if (CurrentChannel != EightSeriesSignals.BusL && CurrentChannel != EightSeriesSignals.BusR)
                {
                    _busToAnalogRouting[i][12] = false;
                    _busToAnalogRouting[i][13] = false;
                }

                if (CurrentChannel != EightSeriesSignals.BusL && CurrentChannel != EightSeriesSignals.BusR)
                {
                    _busToAnalogRouting[i][12] = false;
                    _busToAnalogRouting[i][13] = false;
                }


                _comReturnToAnalogRouting[i][0] = false;

                

                // Column 1 is written only for the Scorpio model; for other models it keeps the
                // fresh array's default.
                if ((int)model == (int)ModelID.Scorpio)
                {
                    _comReturnToAnalogRouting[i][1] = false;
                }


                // Starts at 2 and includes numComReturns. The default 7 reaches index 7, the last
                // of the 8 columns.
                for (int j = 2; j <= numComReturns; j++)
                {
                    _comReturnToAnalogRouting[i][j] = false;
                }
            }
        }

    }
}
