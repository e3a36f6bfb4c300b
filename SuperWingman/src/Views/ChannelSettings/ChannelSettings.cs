/*
 * Panel for the settings of one input channel. The constructor binds it to a ChannelsViewModel and
 * subscribes a handler to each of that model's change events. It also builds two row layouts for
 * ControlsRightSideGrid, a full one and a short one, and starts with the full one.
 * RefreshListeners adds UpdateButtons to the LinkedStateManager's callbacks. UpdateButtons
 * restyles the controls for the channel's linked and recordable state and colours the arm toggle
 * from the on, armed and recordable flags.
 */
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Meters;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using System;
using Xamarin.Forms;
using System.Windows.Input;
using SuperWingman.MidiCommunication;
using TakeListModel = SuperWingman.Models.TakeListModel;

namespace SuperWingman.Views.ChannelSettings
{
    public partial class ChannelSettings : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// When each drag last ended; device echoes within 100 ms of it are ignored.
        /// </summary>
        private DateTime _lastFaderDrag = DateTime.MinValue;
        private DateTime _lastPanDrag = DateTime.MinValue;
        private DateTime _lastTrimDrag = DateTime.MinValue;

        /// <summary>
        /// Bound as the BindingContext and the source of every change event handled here.
        /// </summary>
        private readonly ChannelsViewModel _viewModel;

        private bool MuteToggledFromApp = false;

        /// <summary>
        /// Public delegate fields rather than events, so any holder can invoke them or replace
        /// every subscriber with a plain assignment.
        /// </summary>
        public EventHandler<ChannelEventArg> ChannelFaderUpdated;
        public EventHandler<ChannelEventArg> ChannelTrimUpdated;
        public EventHandler<ChannelEventArg> ChannelPanUpdated;
        public EventHandler<TakeListModel.ChannelNameArgs> ChannelNameChanged;
        public EventHandler<TakeListModel.ChannelNameArgs> SwitchChannelShowing;
        public EventHandler<ChannelEventArg> HideSettings;

        /// <summary>
        /// Read through LinkedStateManager.Instance on each access, not through this panel's
        /// ChannelsViewModel.
        /// </summary>
        private bool _isLeftArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusL);
        private bool _isLeftRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusL);
        private bool _isRightArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusR);
        private bool _isRightRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusR);

        /// <summary>
        /// rows_1 is the full layout of ControlsRightSideGrid (limiter at rows 11/12), rows_2 the
        /// short one for channels above 16 (limiter at rows 7/8).
        /// </summary>
        RowDefinitionCollection rows_1 = new RowDefinitionCollection();
        RowDefinitionCollection rows_2 = new RowDefinitionCollection();

        /// <summary>
        /// Added to a channel's index to give its button slot in the navigation bar.
        /// </summary>
        private int channelIndexToGUIIndexModifier = 0;

        private MeterUpdateArgs MeterData = new MeterUpdateArgs(8);
        private bool FaderOriginIsCode = false;
        private bool TrimOriginIsCode = false;
        private bool PanOriginIsCode = false;
        /// <summary>
        /// 16383 is 2^14 - 1, the largest value that fits in 14 bits.
        /// </summary>
        private const int maxGain = 16383;
        /// <summary>
        /// The two limits span 56.5 dB, the same full range as FaderRangeChannelBus in the bus
        /// panels.
        /// </summary>
        private const float dbMinValue = -40.5f;
        private const float dbMaxValue = +16f;

        bool _draggingPan = false;
        bool _draggingTrim = false;
        bool _draggingFader = false;

        public ChannelSettings(ChannelsViewModel vm, ICommand connectionBtnCommand, ConnectionStatus status)
        {
            InitializeComponent();
            OnConnectionStatusChanged(status);

            _viewModel = vm;
            // XAML bindings in this view resolve against the view model from here on.
            BindingContext = _viewModel;

            _viewModel.SoloChanged += UpdateChannelSolo;
            _viewModel.ArmChanged += UpdateChannelArm;
            _viewModel.MuteChanged += UpdateChannelMute;
            _viewModel.LinkTypeChanged += UpdateLinkType;
            _viewModel.RecordableChanged += UpdateRecordableChanged;
            _viewModel.OnOffChanged += UpdateChannelOnOff;
            _viewModel.TrimChanged += UpdateTrim;
            _viewModel.PanChanged += UpdatePan;
            _viewModel.FaderChanged += UpdateFader;
            _viewModel.PhaseChanged += UpdatePhase;
            _viewModel.LimiterChanged += UpdateLimiter;

            _viewModel.DelayChanged += UpdateDelay;
            _viewModel.ISOPreChanged += UpdateISOPre;
            _viewModel.LowcutEnableChanged += UpdateLowcutEnable;
            _viewModel.LowcutFrequencyChanged += UpdateLowcutFrequency;
            _viewModel.SourceChanged += UpdateSource;
            _viewModel.PhantomChanged += UpdatePhantom;

            _viewModel.ChannelSourceRestricted += OnNotifyChannelSourceRestricted;

            // A zero-height row 0, then a 50-unit row and a 1-unit border row for each setting:
            // six settings in rows_1 (13 rows), four in rows_2 (9 rows).
            rows_1.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) });
            rows_2.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) });
            for (int i = 0; i < 6; i++)
            {
                rows_1.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
                rows_1.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
                // Row 0 plus pairs at 2i+1 and 2i+2: the last pass, i = 5, adds rows 11 and 12 to
                // rows_1. The last pass below four, i = 3, adds rows 7 and 8 to rows_2, which
                // matches the limiter rows named above.
                if (i < 4)
                {
                    rows_2.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
                    rows_2.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
                }
            }
            // Only the full layout is applied here; rows_2 is built now but not yet used.
            ControlsRightSideGrid.RowDefinitions = rows_1;
        }

        public void RefreshListeners()
        {
            _viewModel.LinkedStateManager.RefreshListeners();
            // Added after the refresh and before the notify, so UpdateButtons is in the list when
            // listeners are notified.
            _viewModel.LinkedStateManager.UpdateCallbacks.Add(UpdateButtons);
            _viewModel.LinkedStateManager.NotifyListeners();
        }

        public void UpdateButtons()
        {
            // This takes the state from _viewModel's LinkedStateManager, while the text colour
            // below asks LinkedStateManager.Instance.
            var isLinked = _viewModel.LinkedStateManager.IsLinkedAndEven_ch(Channel);
            var isRecordable = _viewModel.LinkedStateManager.IsTechnicallyRecordable(Channel);

            // As in ChannelSettingsMobile: the arm toggle takes the linked state only while the
            // channel is on, and the HPF tap target only while the low-cut is enabled.
            LinkedStateManager.UpdateLinkedVisualState(isLinked, isRecordable, _viewModel.ChannelOn ? ArmToggle : null,
                TrimSlider, FaderSlider, PanSlider, MuteToggle,
                _viewModel.LowcutEnabled ? HPFTapped : null,
                HPFToggle, IsoToggle, DelaySlider, LimiterToggle);
            if (_viewModel.ChannelOn)
            {
                // Only channels below 32, and only when an Instance exists, get a new text colour.
                // Any other channel keeps its last colour, for example the WhiteText set while it
                // was off.
                if ((int)Channel < 32 && LinkedStateManager.Instance != null)
                    ArmToggle.TextColor = LinkedStateManager.Instance.IsLinkedAndEven_unknown(Channel) ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
                // Both flags are needed: a channel that is armed but not recordable shows the
                // general button background.
                ArmToggle.BackgroundColor = _viewModel.Recordable && _viewModel.Armed ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
            }
            else
            {
                // An off channel looks the same whether or not it is armed or recordable.
                ArmToggle.TextColor = Art.WhiteText;
                ArmToggle.BackgroundColor = Art.ChannelOffBackgroundColor;
            }
        }
    }
}
