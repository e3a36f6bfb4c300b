/*
 * Panel for the settings of one bus or analog output. The constructor subscribes a handler to each
 * change event of the BusesViewModel, so later device or model changes reach the controls.
 * SetCurrentChannel switches the panel to a channel in a fixed order: it points the view model at
 * the channel's bus or output, shows the rows of that kind and highlights the navigation button.
 * It then rebuilds the routing matrix and calls those same handlers with the model's current
 * values. The fields below hold the state kept between these calls.
 */
using System;
using System.Collections.Generic;
using SuperWingman.Meters;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.Connection;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Buses
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusSettings : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Source of every value the panel shows, and of the change events subscribed in the
        /// constructor.
        /// </summary>
        private readonly BusesViewModel _viewModel;

        /// <summary>
        /// Routing elements on screen, indexed by source signal, bus and com/return.
        /// </summary>
        private BusRoutingElement[] _isoElements = new BusRoutingElement[(int)EightSeriesSignals.NumChannels];
        /// <summary>
        /// Each array is sized by the count member of its enum, so the element for a given bus or
        /// com/return sits at that enum value cast to int; ReInitRoutingElements swaps all three
        /// for empty arrays of the same sizes.
        /// </summary>
        private BusRoutingElement[] _busElements = new BusRoutingElement[(int)TelneMex.Bus.NumBuses];
        private BusRoutingElement[] _comReturnElements = new BusRoutingElement[(int)TelneMex.ComReturn.NumComReturns];

        /// <summary>
        /// Routing layouts already built, by the key made in CreateOrRetrieveMatrix.
        /// </summary>
        private readonly Dictionary<string, (FlexLayout, FlexLayout, FlexLayout, FlexLayout)> CachedMatrixLayouts =
            new Dictionary<string, (FlexLayout, FlexLayout, FlexLayout, FlexLayout)>();

        /// <summary>
        /// IsOutput is read from this, so it is Bus, and IsOutput false, until SetCurrentChannel
        /// first runs.
        /// </summary>
        private BusesViewType _currentViewType = BusesViewType.Bus;
        /// <summary>
        /// Navigation index of the highlighted button (see UpdateNavCurrent); 0 is none.
        /// </summary>
        private int _currentIndex = 0;

        /// <summary>
        /// Set by SetCurrentChannel with the same test as IsOutput.
        /// </summary>
        private bool _isOutputFader = false;
        private bool _draggingFader = false;
        private bool _draggingDelay = false;
        private bool _faderOriginIsCode = false;
        private bool _muteToggledFromApp = false;
        private DateTime _lastFaderDrag = DateTime.MinValue;
        private DateTime _lastDelayDrag = DateTime.MinValue;

        private MeterUpdateArgs _meterData = new MeterUpdateArgs(8);

        /// <summary>
        /// dB spans of the fader: buses run from -40.5 to +16 dB, outputs from -51 to 0 dB.
        /// FaderRange is the bus bottom.
        /// </summary>
        private const float FaderRange = 40.5f;
        /// <summary>
        /// Full span of the bus fader: 40.5 dB below zero plus 16 above gives 56.5;
        /// FaderRangeOutput is the 51 dB from -51 to 0.
        /// </summary>
        private const float FaderRangeChannelBus = 56.5f;
        private const float FaderRangeOutput = 51f;

        /// <summary>
        /// Each read goes through LinkedStateManager.Instance rather than _viewModel and caches
        /// nothing, so every access gives the shared state at that moment for BusL, BusR, Bus1 or
        /// Bus2.
        /// </summary>
        private bool _isLeftArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusL);
        private bool _isLeftRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusL);
        private bool _isRightArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusR);
        private bool _isRightRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusR);
        private bool _isOneArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.Bus1);
        private bool _isOneRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.Bus1);
        private bool _isTwoArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.Bus2);
        private bool _isTwoRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.Bus2);

        public event EventHandler<ChannelNameArgs> ShowBusSettings;
        public event EventHandler HideSettings;
        public event EventHandler<ChannelEventArg> ChannelFaderUpdated;
        public event EventHandler<ChannelEventArg> ChannelDelayUpdated;
        public event EventHandler ShowCantArmAlert;

        /// <summary>
        /// True only while an analog output, not a bus, is the current channel.
        /// </summary>
        public bool IsOutput => _currentViewType == BusesViewType.Output;

        public BusSettings(BusesViewModel viewModel, ConnectionStatus status)
        {
            InitializeComponent();
            // Runs before _viewModel is assigned; it only hands the status to the static
            // MidiBankHelper.
            OnConnectionStatusChanged(status);

            // From here on, every change the view model raises reaches these handlers.
            // SetCurrentChannel also calls several of them directly to seed the controls.
            _viewModel = viewModel;
            _viewModel.BusLimiterEnableChange += BusLimiterEnableChanged;
            _viewModel.MuteChanged += MuteChanged;
            _viewModel.LinkChanged += LinkChanged;
            _viewModel.SoloChanged += SoloChanged;
            _viewModel.OutputPlayMuteChange += OutputPlayMuteChanged;
            _viewModel.OutputStopMuteChange += OutputStopMuteChanged;
            _viewModel.OutputRecMuteChange += OutputRecMuteChanged;
            _viewModel.OutputNameChanged += OutputNameChanged;
            _viewModel.BusNameChanged += BusNameChanged;
            _viewModel.FaderChanged += OnUpdateFader;
            _viewModel.OutputDelayChange += UpdateDelayReading;
            _viewModel.IsoToBusRoutingChange += IsoRoutingChanged;
            _viewModel.BusToBusRoutingChange += BusRoutingChanged;
            _viewModel.ComReturnToBusRoutingChange += ComReturnRoutingChanged;
            _viewModel.IsoToAnalogOutputRoutingChange += IsoToAnalogOutputRoutingChange;
            _viewModel.BusToAnalogOutputRoutingChange += BusToAnalogOutputRoutingChange;
            _viewModel.ComReturnToAnalogOutputRoutingChange += ComReturnToAnalogOutputRoutingChange;
            _viewModel.ArmChanged += OnArmChange;
            _viewModel.RecordableChanged += OnRecordableChanged;
        }

        /// <summary>
        /// MidiBankHelper is static, so the status set here is seen by every user of that class,
        /// not just this panel.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status) => MidiBankHelper.UpdateConnectionStatus(status);

        private void ReInitRoutingElements()
        {
            // Drops every element reference; the new arrays keep the sizes of the field
            // initialisers.
            _isoElements = new BusRoutingElement[(int)EightSeriesSignals.NumChannels];
            _busElements = new BusRoutingElement[(int)TelneMex.Bus.NumBuses];
            _comReturnElements = new BusRoutingElement[(int)TelneMex.ComReturn.NumComReturns];
        }

        /// <summary>
        /// As BusSettingsMobile.SetCurrentChannel: points the view model at the bus or output,
        /// shows the rows of that kind, highlights its navigation button and seeds every control
        /// from the model. ConfigureView, called next, labels the navigation buttons.
        /// </summary>
        public void SetCurrentChannel(string channelName, EightSeriesSignals chan, BusesViewType busViewType)
        {
            // These static settings are set before the view model is touched and stay in effect
            // after this panel changes channel.
            MidiBankHelper.BusesOrOuts = busViewType;
            MidiBankHelper.SingleViewMode = true;

            // CurrentChannel is set before CurrentBus or CurrentAnalogOutput below, so both views
            // of the selection refer to the same chan.
            _viewModel.CurrentChannel = chan;
            _currentViewType = busViewType;
            _isOutputFader = busViewType == BusesViewType.Output;

            if (busViewType == BusesViewType.Bus)
            {
                // A bus maps through BusNameHelper; an output instead goes through its MIDI bank
                // channel and the device model, and the two name strings that call gives back are
                // discarded.
                _viewModel.CurrentBus = BusNameHelper.GetBusMappingForChannel(chan);
                _viewModel.CurrentChannel_isOutput = false;
            }
            else
            {
                _viewModel.CurrentAnalogOutput = AnalogOutputNameHelper.GetOutputMappingForMidiBankChannel(MidiBankHelper.ToMidiBankChannel_busesAndOutputs(chan), _viewModel.DeviceModel, out string _, out string _);
                _viewModel.CurrentChannel_isOutput = true;
            }

            // Exactly one of the two row groups is visible, chosen by the _currentViewType set
            // above.
            BusOnlyRows.IsVisible = !IsOutput;
            OutputOnlyRows.IsVisible = IsOutput;

            // Navigation index as ConfigureView labels the buttons: BusL 15, BusR 16, Bus1.. from 1;
            // outputs from L Out at 1, or at 5 on the 833, which shows Bus 1-4 first.
            int index = 0;
            // Example: Bus3 gives 3 - 1 + 1 = 3. OutL gives 1, or 5 on the 833, and the output two
            // after OutL gives 7 on the 833. BusL and BusR are tested first and fixed at 15 and
            // 16. A channel in none of the ranges leaves 0, the no-highlight value.
            if (chan == EightSeriesSignals.BusL) index = 15;
            else if (chan == EightSeriesSignals.BusR) index = 16;
            else if (chan >= EightSeriesSignals.Bus1 && chan <= EightSeriesSignals.Bus10) index = chan - EightSeriesSignals.Bus1 + 1;
            else if (chan >= EightSeriesSignals.OutL && chan <= EightSeriesSignals.X10) index = chan - EightSeriesSignals.OutL + (_viewModel.DeviceModel == ModelID._833 ? 5 : 1);
            // _currentIndex is only updated after this returns, so while UpdateNavCurrent runs the
            // field still holds the previous index.
            UpdateNavCurrent(index);
            _currentIndex = index;

            // Runs after CurrentBus or CurrentAnalogOutput has been set for the new channel.
            RenderRoutingMatrix();

            ArmToggle.Text = channelName;
            // The name comes from the bus or output table to match busViewType; the arm button
            // text is the caller's channelName instead.
            TrackNameEntry.Text = busViewType == BusesViewType.Bus ? _viewModel.GetBusName(chan) : _viewModel.GetOutputName(chan);

            // All seven handlers run for either kind of channel: a bus also gets the output mutes,
            // and an output gets the limiter. The controls of the other kind are in the rows
            // hidden above.
            BusLimiterEnableChanged(this, new ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetBusLimiterEnabled(chan)));
            MuteChanged(this, new ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetBusMute(chan)));
            LinkChanged(this, new ChannelEventArg(chan, SignalType.BusOrOutput_asActual, _viewModel.GetLinked(chan), 0, 0, false, false));
            SoloChanged(this, new ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetSolo(chan)));
            OutputRecMuteChanged(this, new ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputRecordMute(chan)));
            OutputStopMuteChanged(this, new ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputStopMute(chan)));
            OutputPlayMuteChanged(this, new ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputPlayMute(chan)));
            // The fader is seeded through UpdateFaderReading with the raw model value, not through
            // the OnUpdateFader event handler.
            UpdateFaderReading(_viewModel.GetFader(chan));
            UpdateDelayReading(this, new ChannelSettingsUpdateArg<uint>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputDelay(chan)));

            // Runs last, after the channel and every control value are in place.
            UpdateBusArms();
        }
    }
}
