/*
 * Compact panel for the settings of one bus or analog output. Its constructor subscribes to the
 * same BusesViewModel change events and keeps two row layouts for ParentGrid. The first is the
 * collection the XAML defines, used for outputs. The second is a shorter set built in code for
 * buses. OpenRoutingMatrix and HideRoutingMatrix swap between the settings frame and the routing
 * frame. RefreshListeners registers UpdateBusArms with the LinkedStateManager so the arm button
 * follows link changes.
 */
using System;
using SuperWingman.Meters;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Buses
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusSettingsMobile : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Source of the values shown and of every change event handled here.
        /// </summary>
        private readonly BusesViewModel _viewModel;

        /// <summary>
        /// Routing elements on screen, indexed by source signal, bus and com/return.
        /// </summary>
        private BusRoutingElement[] _isoElements = new BusRoutingElement[(int)EightSeriesSignals.NumChannels];
        /// <summary>
        /// Indexed by each enum value cast to int; ReInitRoutingElements replaces all three with
        /// empty arrays of these sizes.
        /// </summary>
        private BusRoutingElement[] _busElements = new BusRoutingElement[(int)TelneMex.Bus.NumBuses];
        private BusRoutingElement[] _comReturnElements = new BusRoutingElement[(int)TelneMex.ComReturn.NumComReturns];

        /// <summary>
        /// IsOutput is derived from this, so the panel counts as a bus until its type is changed.
        /// </summary>
        private BusesViewType _currentViewType = BusesViewType.Bus;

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
        /// 56.5 is the whole bus span, 40.5 dB below zero plus 16 above; 51 is the output span from
        /// -51 to 0.
        /// </summary>
        private const float FaderRangeChannelBus = 56.5f;
        private const float FaderRangeOutput = 51f;

        /// <summary>
        /// ParentGrid rows for a bus (16: limiter, solo and link, routing button at 15) and for an
        /// output (the 20 rows of the XAML: delay, link and the three mutes, routing button at 19).
        /// </summary>
        RowDefinitionCollection rows_buses = new RowDefinitionCollection();
        /// <summary>
        /// Holds the XAML's own collection, taken in the constructor before any swap, so assigning
        /// it back restores the output layout.
        /// </summary>
        RowDefinitionCollection rows_outputs;

        /// <summary>
        /// Each read goes to LinkedStateManager.Instance, not _viewModel, and nothing is cached
        /// between reads.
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
        public event EventHandler<ChannelEventArg> ChannelFaderUpdated;
        public event EventHandler ShowCantArmAlert;

        public bool IsOutput => _currentViewType == BusesViewType.Output;

        public BusSettingsMobile(BusesViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            _viewModel.BusLimiterEnableChange += BusLimiterEnableChanged;
            _viewModel.MuteChanged += MuteChanged;
            _viewModel.LinkChanged += LinkChanged;
            _viewModel.SoloChanged += SoloChanged;
            _viewModel.OutputPlayMuteChange += OutputPlayMuteChanged;
            _viewModel.OutputStopMuteChange += OutputStopMuteChanged;
            _viewModel.OutputRecMuteChange += OutputRecordMuteChanged;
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

            // Must run after InitializeComponent, which creates ParentGrid and its rows.
            rows_outputs = ParentGrid.RowDefinitions;
            // Row 0 has zero height, so the first setting sits in row 1.
            rows_buses.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) });
            // Each pass adds a 50-unit setting row and a 1-unit border row. Seven passes give rows
            // 1 to 14: settings at odd indices, borders at even ones.
            for (int i = 0; i < 7; i++)
            {
                rows_buses.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
                rows_buses.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
            }
            // The last setting row, index 15, has no border after it, for 16 rows in all.
            rows_buses.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
        }

        /// <summary>
        /// The arm button's text shows the linked state, so UpdateBusArms listens for link changes.
        /// </summary>
        public void RefreshListeners()
        {
            // The steps run in this order: the refresh, then the Add, then NotifyListeners. So
            // UpdateBusArms is already in the callback list when listeners are notified.
            _viewModel.LinkedStateManager.RefreshListeners();
            _viewModel.LinkedStateManager.UpdateCallbacks.Add(UpdateBusArms);
            _viewModel.LinkedStateManager.NotifyListeners();
        }

        private void ReInitRoutingElements()
        {
            _isoElements = new BusRoutingElement[(int)EightSeriesSignals.NumChannels];
            _busElements = new BusRoutingElement[(int)TelneMex.Bus.NumBuses];
            _comReturnElements = new BusRoutingElement[(int)TelneMex.ComReturn.NumComReturns];
        }

        /// <summary>
        /// The two frames swap so exactly one is visible; HideRoutingMatrix undoes this.
        /// </summary>
        private void OpenRoutingMatrix(object sender, EventArgs e)
        {
            SettingsFrame.IsVisible = false;
            RoutingFrame.IsVisible = true;
        }

        private void HideRoutingMatrix(object sender, EventArgs e)
        {
            RoutingFrame.IsVisible = false;
            SettingsFrame.IsVisible = true;
        }
    }
}
