/*
 * Builds the mobile settings panel for one mixer channel. The constructor wires drag handlers on
 * the trim, fader and pan sliders, subscribes to the channel view model's change events, and
 * registers UpdateButtons with the shared linked-state manager. That manager then drives the
 * colours and enabled state of the panel's controls. Two grid row layouts are built in code, and
 * the first is applied to ParentGrid. UpdateLinkTypeState relabels the link button and asks the
 * manager to notify its listeners again.
 */
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Meters;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using SuperWingman.MidiCommunication;
using TakeListModel = SuperWingman.Models.TakeListModel;

namespace SuperWingman.Views.ChannelSettings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelSettingsMobile : ContentView, IMeterUpdateSink
    {
        public bool ArmEnabled { get; set; } = true;
        public bool MuteEnabled { get; set; } = true;


        MidiController _mc;
        /// <summary>
        /// Hold-off window of 100 ms for slider drags, kept next to the per-slider timestamps
        /// below.
        /// </summary>
        const int _msSliderDragHoldOff = (100);
        /// <summary>
        /// The drag timestamps start at DateTime.MinValue, which is earlier than any real time.
        /// </summary>
        private DateTime _lastFaderDrag = DateTime.MinValue;
        private DateTime _lastPanDrag = DateTime.MinValue;
        private DateTime _lastTrimDrag = DateTime.MinValue;

        private IChannelSettingsModel _model;
        private readonly ChannelsViewModel _viewModel;

        private bool MuteToggledFromApp = false;

        /// <summary>
        /// Default text is "Track Name" with one-way binding. The constructor points
        /// TrackNameEntry's binding context at this view, so the entry binds here while the rest of
        /// the panel binds to the view model.
        /// </summary>
        public static readonly BindableProperty TrackNameProperty =
            BindableProperty.Create(
                "TrackName",
                typeof(string),
                typeof(ChannelSettingsMobile),
                "Track Name",
                BindingMode.OneWay,
                null);

        /// <summary>
        /// These are plain public delegate fields, not events, so outside code can invoke them or
        /// overwrite them with = as well as add handlers.
        /// </summary>
        public EventHandler<ChannelEventArg> SoloStatusChangedFromApp;
        public EventHandler<ChannelEventArg> MuteStatusChangedFromApp;
        public EventHandler<ChannelEventArg> ArmStatusChangedFromApp;
        public EventHandler<ChannelEventArg> ChannelFaderUpdated;
        public EventHandler<ChannelEventArg> ChannelTrimUpdated;
        public EventHandler<ChannelEventArg> ChannelPanUpdated;
        public EventHandler<TakeListModel.ChannelNameArgs> ChannelNameChanged;
        public EventHandler<TakeListModel.ChannelNameArgs> SwitchChannelShowing;
        public EventHandler<EventArgs> ShowBusView;
        public EventHandler HideSettings;
        public EventHandler<ChannelEventArg> SoloChangedFromApp;

        /// <summary>
        /// Each of these four reads the left or right bus state from the LinkedStateManager
        /// singleton on every access, so nothing is cached in this view.
        /// </summary>
        private bool _isLeftArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusL);
        private bool _isLeftRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusL);
        private bool _isRightArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusR);
        private bool _isRightRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusR);

        RowDefinitionCollection rows_1 = new RowDefinitionCollection();
        RowDefinitionCollection rows_2 = new RowDefinitionCollection();

        private MeterUpdateArgs MeterData = new MeterUpdateArgs(8);
        private bool FaderOriginIsCode = false;
        private bool TrimOriginIsCode = false;
        private bool PanOriginIsCode = false;
        /// <summary>
        /// 16383 is 2^14 − 1, the largest 14-bit value.
        /// </summary>
        private const int maxGain = 16383;
        /// <summary>
        /// The dB span is -40.5 to +16, so it covers 56.5 dB.
        /// </summary>
        private const float dbMinValue = -40.5f;
        private const float dbMaxValue = +16f;

        bool _draggingPan = false;
        bool _draggingTrim = false;
        bool _draggingFader = false;

        public ChannelSettingsMobile(
            ChannelsViewModel vm,
            ICommand connectionBtnCommand,
            ConnectionStatus status,
            IChannelSettingsModel model,
            MidiController controller)
        {
            // Must run first, because the named controls used below (sliders, labels, _meter,
            // ParentGrid) are created here.
            InitializeComponent();

            _viewModel = vm;
            BindingContext = _viewModel;
            TrackNameEntry.BindingContext = this;
            _mc = controller;
            _meter.NeedsStackedLimiterIndicators = true;

            _model = model;

            TrimSlider.DragStarted += TrimDragStarted;
            TrimSlider.DragCompleted += TrimDragCompleted;

            FaderSlider.DragStarted += FaderDragStarted;
            FaderSlider.DragCompleted += FaderDragCompleted;

            PanSlider.DragStarted += PanDragStarted;
            PanSlider.DragCompleted += PanDragCompleted;

            TrimLabel.MaxLines = 1;
            FaderLabel.MaxLines = 1;
            PanLabel.MaxLines = 1;

            // Each change reported by the view model is routed to its own Update handler on this
            // view.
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

            // Runs after all view-model subscriptions are in place, so the first notification
            // reaches a fully wired view.
            RefreshListeners();

            // Now change the row definitions since the Forms Generated code won't generate the Auto rows correctly.
            var percentage50Row = new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) };
            // The heights are absolute: 50 units for each content row and 1 unit for each spacer
            // row after it.
            var extraRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) };
            var noHeightRow = new RowDefinition { Height = new GridLength(0, GridUnitType.Absolute) };
            // rows_1 ends up with 29 rows: one zero-height row followed by 14 pairs of a 50-unit
            // row and a 1-unit row.
            rows_1.Add(noHeightRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            rows_1.Add(percentage50Row);
            rows_1.Add(extraRow);
            // rows_2 ends up with 25 rows: one zero-height row followed by 12 pairs. It is built
            // here but not assigned in this constructor.
            rows_2.Add(noHeightRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            rows_2.Add(percentage50Row);
            rows_2.Add(extraRow);
            ParentGrid.RowDefinitions = rows_1;
        }

        public void RefreshListeners()
        {
            // The manager's own refresh runs before UpdateButtons is added to UpdateCallbacks.
            // NotifyListeners is called last, once UpdateButtons is in the list.
            _viewModel.LinkedStateManager.RefreshListeners();
            _viewModel.LinkedStateManager.UpdateCallbacks.Add(UpdateButtons);
            _viewModel.LinkedStateManager.NotifyListeners();
        }

        public void UpdateButtons()
        {
            // Reads the link and recordable state from the manager, and on/off from the model,
            // each time it runs.
            var isLinked = this._viewModel.LinkedStateManager.IsLinkedAndEven_ch(Channel);
            var isRecordable = this._viewModel.LinkedStateManager.IsTechnicallyRecordable(Channel);
            // A channel counts as muted when it is off. For example, GetOnOff returning false
            // gives _isChannelMuted = true.
            bool _isChannelMuted = !_model.GetOnOff(Channel);

            // The arm toggle is passed only while the channel is muted, otherwise null. Likewise
            // HPFTapped is passed only while the low cut is enabled.
            var toggle = _isChannelMuted ? this.ArmToggle : null;
            LinkedStateManager.UpdateLinkedVisualState(isLinked, isRecordable, toggle, this.TrimSlider, this.FaderSlider, this.PanSlider, this.MuteToggle, 
                this.SourceSelectionButton, 
                _model.GetLowcutEnable(Channel) ? this.HPFTapped : null, 
                this.HPFToggle, this.IsoToggle, this.DelaySlider, this.LimiterToggle);
            if (ChannelOn)
            {
                // The text colour is only changed for channel indices below 32, and only when the
                // manager singleton exists.
                if ((int)Channel < 32 && LinkedStateManager.Instance != null) // arm button visuals
                    ArmToggle.TextColor = LinkedStateManager.Instance.IsLinkedAndEven_unknown(Channel) ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
                // Only when both Recordable and Armed are true does the button get the track-arm
                // colour. Any other combination uses the general button background.
                ArmToggle.BackgroundColor  = Recordable && Armed ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
            }
            else
            {
                // When the channel is off, the arm button always shows white text on the
                // channel-off background, whatever its arm state.
                ArmToggle.TextColor = Art.WhiteText;
                ArmToggle.BackgroundColor = Art.ChannelOffBackgroundColor;
            }
        }

        public SuperWingman.CustomControls.MeterMobile Meter => _meter;

        public EightSeriesChannelBanks Bank { get; set; }
        public bool Showing16Channels { get; set; }
        /// <summary>
        /// Always reads the channel from the view model, so this view has no channel of its own to
        /// keep in sync.
        /// </summary>
        public EightSeriesSignals Channel => _viewModel.Channel;

        private void UpdateLinkTypeState(EightSeriesSignals chan)
        {
            // LinkType values other than None, Stereo and MidSide match no case, so the button
            // keeps its previous text and colour.
            switch (_viewModel.LinkType)
            {
                case LinkType.None:
                    {
                        LinkToggle.Text = "Unlinked";
                        LinkToggle.BackgroundColor = Art.MediumGray;

                        break;
                    }
                case LinkType.Stereo:
                    {
                        LinkToggle.Text = "Stereo";
                        LinkToggle.BackgroundColor = Art.RoutedColor;
                        break;
                    }
                case LinkType.MidSide:
                    {
                        LinkToggle.Text = "MS";
                        LinkToggle.BackgroundColor = Art.PreFadeColor;
                        break;
                    }
            }

            // Runs after the button is relabelled, so the registered callbacks see the new link
            // type.
            _viewModel.LinkedStateManager.NotifyListeners();
        }
    }
}
