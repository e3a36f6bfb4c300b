/*
 * Drives a mobile mixer page with twelve bus strips (Bus1 to Bus12) and two left/right meters, all
 * laid out in BusGrid. The constructor subscribes to the view model's fader, arm, recordable,
 * mute, name and connect events. It also sends the strips' mute, fader, name-edit and settings
 * gestures back to the view model, or out through this view's own events. ConfigureBusOutputView
 * picks a row layout and a signal for each strip from the device model and the view type, then
 * calls UpdateStrips so button callbacks and arm state match the new assignment. Updates from the
 * device are moved to the main thread before they touch a strip; meter data is pushed in through
 * the MeterUpdates setter.
 */
using SuperWingman.Models;
using SuperWingman.Models.Buses;
using SuperWingman.Models.Connection;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using SuperWingman.MidiCommunication;
using SuperWingman.Views.Meters;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Meters;
using SuperWingman.Models.TakeListModel;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Buses
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusesViewMobile : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Raised whenever Bus1 or Bus2 reports that it can't be armed; this view re-raises it with
        /// itself as the sender.
        /// </summary>
        public event EventHandler ShowCantArmAlert;
        /// <summary>
        /// Raised from MainStackLayout_SwipedDown after any fader drag tracking has been stopped.
        /// </summary>
        public event EventHandler<SwipedEventArgs> ChannelSwipedDown;
        public event EventHandler<SwipedEventArgs> ChannelSwipedUp;
        public event EventHandler<EventArgs> HideSettings;
        /// <summary>
        /// Raised with a ChannelNameArgs when a left/right meter is tapped, or with the strip's own
        /// sender and args when a strip asks for settings.
        /// </summary>
        public event EventHandler<EventArgs> ShowBusSettings;

        /// <summary>
        /// Records the type passed to the last ConfigureBusOutputView call that got past its None
        /// check; it stays at its default until then.
        /// </summary>
        public BusesViewType ViewType { get; private set; }

        private readonly BusesViewModel _viewModel;

        private bool _allowTrackNameEdit = true;

        /// <summary>
        /// Each of these arm and recordable flags reads through the LinkedStateManager.Instance
        /// singleton on every access, not through _viewModel, so UpdateBusArms always sees current
        /// state without any caching here.
        /// </summary>
        private bool _isLeftArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusL);
        private bool _isLeftRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusL);

        private bool _isRightArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusR);
        private bool _isRightRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusR);

        private bool _isOneArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.Bus1);
        private bool _isOneRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.Bus1);

        private bool _isTwoArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.Bus2);
        private bool _isTwoRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.Bus2);

        /// <summary>
        /// Replaced wholesale by the MeterUpdates setter; UpdateMeters only reads its ChannelMeters
        /// array length to choose between clearing and updating.
        /// </summary>
        private MeterUpdateArgs _meterData = new MeterUpdateArgs(8);

        /// <summary>
        /// Three prebuilt row layouts with 12, 14 and 16 rows. Row 0 has zero height and is where
        /// hidden strips are parked, rows 1 and 2 hold the meters, row 3 is a 10-unit spacer, and
        /// the rest hold one strip each.
        /// </summary>
        private RowDefinitionCollection rows_8 = new RowDefinitionCollection();
        private RowDefinitionCollection rows_10 = new RowDefinitionCollection();
        private RowDefinitionCollection rows_12 = new RowDefinitionCollection();

        public BusesViewMobile(BusesViewModel viewmodel, ConnectionStatus status)
        {
            InitializeComponent();
            // Runs before _viewModel is assigned, which only works because
            // OnConnectionStatusChanged touches MidiBankHelper and _allowTrackNameEdit and never
            // the view model.
            OnConnectionStatusChanged(status);

            // Set config/viewmodel
            _viewModel = viewmodel;

            // Add event sources
            _viewModel.FaderChanged += UpdateFaderFromDevice;
            _viewModel.ArmChanged += OnArmChange;
            _viewModel.RecordableChanged += OnRecordableChange;
            _viewModel.MuteChanged += OnMuteChanged;
            // Bus and output renames share one handler, because a strip is matched by channel
            // alone and the same strip can carry either kind of signal.
            _viewModel.BusNameChanged += (e, args) => OnBusOutputNameChanged(args);
            _viewModel.OutputNameChanged += (e, args) => OnBusOutputNameChanged(args);
            // Each new connection rebuilds the layout with the current ViewType. While ViewType is
            // still None, ConfigureBusOutputView returns at once, so nothing happens until a type
            // has been applied.
            _viewModel.OnConnected += (e, args) => ConfigureBusOutputView(ViewType);

            // connect the Arm buttons in Bus 1 and Bus 2 to allow the
            // parent (us) to see and change their arm state
            Bus1.ArmStatusChangedFromApp += _viewModel.ArmStatusChangeRequest;
            // Only Bus1 and Bus2 are wired for arming, which matches UpdateBusArms refreshing arm
            // state on just those two strips.
            Bus2.ArmStatusChangedFromApp += _viewModel.ArmStatusChangeRequest;

            // connect the ShowCantArmAlert event in Bus 1 and Bus 2 to allow them to
            // trigger displaying the alert to the user when arming isn't possible
            Bus1.ShowCantArmAlert += this.OnShowCantArmAlert;
            Bus2.ShowCantArmAlert += this.OnShowCantArmAlert;

            // Setup event receivers

            foreach (View view in BusGrid.Children)
            {
                // Children that aren't BusStripViewMobile, such as other views placed in the grid,
                // get no strip wiring here.
                if (view is BusStripViewMobile strip)
                {
                    strip.MuteStatusChangedFromApp += this._viewModel.MuteStatusChangeRequest;
                    strip.FaderLevelChangedFromApp += this._viewModel.FaderLevelChangeRequest;
                    strip.ChannelEditRequested += BusOutputNameUpdatedFromChannelStrip;
                    strip.ShowSettings += OnSettingsShow;
                    // Hands every strip's meter the same view model instance passed to this
                    // constructor.
                    strip.Meter.busesViewModel = viewmodel;
                }
            }

            LeftMeter.ShowSettings += OnLeftArmTapped;
            RightMeter.ShowSettings += OnRightArmTapped;

            // Both fader groups start usable, so the first swipe handlers reapply true until
            // SetBusFadersUsable or SetOutputFadersUsable stores something else.
            BusFadersToggled = true;
            OutputFadersToggled = true;

            // this is safe to do only until we add/edit rows later
            RowDefinition rowall = new RowDefinition { Height = new GridLength(0) };
            // rowbusstrip is one RowDefinition object added many times to all three collections,
            // so a change to its Height would resize every strip row in every layout at once.
            RowDefinition rowbusstrip = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
            RowDefinition rowspacer = new RowDefinition { Height = new GridLength(10) };
            // rows_8 ends at index 11, enough for the meters in rows 1 and 2 and Bus1 to Bus8 in
            // rows 4 to 11.
            rows_8.Add(rowall);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowspacer);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);
            rows_8.Add(rowbusstrip);

            // rows_10 adds rows 12 and 13 for Bus9 and Bus10.
            rows_10.Add(rowall);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowspacer);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);
            rows_10.Add(rowbusstrip);

            // rows_12 adds rows 14 and 15 for Bus11 and Bus12.
            rows_12.Add(rowall);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowspacer);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);
            rows_12.Add(rowbusstrip);

            // Inverse DynFonts from iPad  :  we want for good 8-bus
            // mode, "bus 7" and the longest is "bus 10".
            LeftMeter.AllowDynamicFontSize = true;
            RightMeter.AllowDynamicFontSize = true;
        }

        /// <summary>
        /// Rebuilds the shared UpdateCallbacks list so that it holds exactly one UpdateButtons
        /// entry per strip in BusGrid. It then fires those callbacks once and posts an arm refresh
        /// to the main thread.
        /// </summary>
        public void UpdateStrips()
        {
            if (BusGrid == null)
                return;

            // Clearing first stops repeated calls from stacking duplicate callbacks for the same
            // strip. It also drops anything else that had been added to that shared list.
            _viewModel.LinkedStateManager.UpdateCallbacks.Clear();
            // Not currently used.
            // Regular busStrip refreshes are triggered via the BusesViewModel.
      
            foreach (View view in BusGrid.Children)
            {
                if (view is BusStripViewMobile strip)
                {
                    _viewModel.LinkedStateManager.UpdateCallbacks.Add(strip.UpdateButtons);
                }
            }
            // Fires the callbacks just registered, so every strip's buttons reflect its current
            // channel right after a reconfigure.
            _viewModel.LinkedStateManager.NotifyListeners();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateBusArms();
            });
        }

        /// <summary>
        /// Write-only. Setting it swaps the data and redraws at once on the caller's thread; unlike
        /// the fader and mute handlers, there is no main-thread dispatch here.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                _meterData = value;
                UpdateMeters();
            }
        }

        /// <summary>
        /// Sets ArmEnabled on every BusStripViewMobile child, output strips included; other
        /// children in the grid are left alone.
        /// </summary>
        public void UpdateArmEnables(bool enable)
        {
            int numViews = BusGrid.Children.Count;
            for(int i=0; i<numViews; i++)
            {
                if (BusGrid.Children[i] is BusStripViewMobile strip)
                    strip.ArmEnabled = enable;
            }
        }

        // Apple wants the Settings gesture moved over to the arm button, so we'll need to forward
        // the settings page events sent to the arm button back to be shown when the left/right
        // track arm buttons are pushed
        private void OnLeftArmTapped(object sender, EventArgs args)
        {
            // Always sends index 0 and the BusL signal, with the name taken from BusNameHelper for
            // bus L, and this view as the sender.
            ShowBusSettings?.Invoke(this, new ChannelNameArgs(0, EightSeriesSignals.BusL, SignalType.BusOrOutput_asActual, BusNameHelper.GetBusName(TelneMex.Bus.L)));
        }

        private void OnRightArmTapped(object sender, EventArgs args)
        {
            ShowBusSettings?.Invoke(this, new ChannelNameArgs(0, EightSeriesSignals.BusR, SignalType.BusOrOutput_asActual, BusNameHelper.GetBusName(TelneMex.Bus.R)));
        }

        // Apple wants the Settings gesture moved over to the arm button, so we'll need to forward
        // the settings page events sent to the arm button back to be shown when the track arm button
        // is pushed
        public void OnSettingsShow(object sender, EventArgs args)
        {
            // Passes the strip's own sender and args through unchanged, so a listener receives the
            // strip rather than this view as the sender.
            ShowBusSettings.Invoke(sender, args);
        }

        /// <summary>
        /// Acts only on a press, while renaming is allowed (that is, while connected) and when a
        /// bus strip sent it. It then hides both meters, and DismissEditor makes them visible
        /// again.
        /// </summary>
        public async void BusOutputNameUpdatedFromChannelStrip(object sender, ChannelEventArg args)
        {
            if (!args.Pressed || !_allowTrackNameEdit)
                return;
            if (!(sender is BusStripViewMobile))
                return;

            LeftMeter.IsVisible = false;
            RightMeter.IsVisible = false;

            await Task.Delay(TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// Makes both meters visible again whatever the outcome of the edit, before EditIsValid is
        /// checked.
        /// </summary>
        public void DismissEditor(object sender, EditValidArgs e)
        {
            LeftMeter.IsVisible = true;
            RightMeter.IsVisible = true;

            if (!e.EditIsValid)
                return;
        }

        /// <summary>
        /// Passes the status on to MidiBankHelper first, then allows track renaming only in the
        /// Connected state; every other status, including unknown values, turns it off.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            MidiBankHelper.UpdateConnectionStatus(status);
            switch (status)
            {
                case ConnectionStatus.Connected:
                    _allowTrackNameEdit = true;
                    break;
                case ConnectionStatus.Connecting:
                    _allowTrackNameEdit = false;
                    break;
                case ConnectionStatus.NotConnected:
                case ConnectionStatus.NoMidiConnections:
                default:
                    _allowTrackNameEdit = false;
                    break;
            }
        }

        /// <summary>
        /// Lays out and assigns the strips for the given view type and the connected model. The
        /// outcome by case: Scorpio shows 10 strips for buses or 12 for outputs, _888 shows 8 or
        /// 10, and _833 or an unknown model shows 10. A model with no case keeps the previous
        /// RowDefinitions and the previous rows for Bus9 to Bus12.
        /// </summary>
        internal void ConfigureBusOutputView(BusesViewType type)
        {
            if (type == BusesViewType.None)
                return;

            // Stored on MidiBankHelper before any layout work, along with clearing SingleViewMode.
            MidiBankHelper.BusesOrOuts = type;
            MidiBankHelper.SingleViewMode = false;  // e.g, sceneview toggled view

            switch (_viewModel.DeviceModel)
            {
                case ModelID.Scorpio:
                    if (type == BusesViewType.Bus)
                    {
                        BusGrid.RowDefinitions = rows_10;
                        Bus9.SetValue(Grid.RowProperty, 12);
                        Bus10.SetValue(Grid.RowProperty, 13);
                        // A hidden strip is both made invisible and moved to the zero-height row
                        // 0, so it takes no vertical space.
                        Bus11.SetValue(Grid.RowProperty, 0);
                        Bus12.SetValue(Grid.RowProperty, 0);
                        Bus9.IsVisible  = true;
                        Bus10.IsVisible = true;
                        Bus11.IsVisible = false;
                        Bus12.IsVisible = false;
                    }
                    else
                    {
                        BusGrid.RowDefinitions = rows_12;
                        Bus9.SetValue(Grid.RowProperty,  12);
                        Bus10.SetValue(Grid.RowProperty, 13);
                        Bus11.SetValue(Grid.RowProperty, 14);
                        Bus12.SetValue(Grid.RowProperty, 15);
                        Bus9.IsVisible  = true;
                        Bus10.IsVisible = true;
                        Bus11.IsVisible = true;
                        Bus12.IsVisible = true;
                    }
                    break;
                case ModelID._888:
                    if (type == BusesViewType.Bus)
                    {
                        // The 8-row layout has no rows past 11, so all four extra strips must go
                        // to row 0.
                        BusGrid.RowDefinitions = rows_8;
                        Bus9.SetValue(Grid.RowProperty,  0);
                        Bus10.SetValue(Grid.RowProperty, 0);
                        Bus11.SetValue(Grid.RowProperty, 0);
                        Bus12.SetValue(Grid.RowProperty, 0);
                        Bus9.IsVisible  = false;
                        Bus10.IsVisible = false;
                        Bus11.IsVisible = false;
                        Bus12.IsVisible = false;
                    }
                    else
                    {
                        BusGrid.RowDefinitions = rows_10;
                        Bus9.SetValue(Grid.RowProperty,  12);
                        Bus10.SetValue(Grid.RowProperty, 13);
                        Bus11.SetValue(Grid.RowProperty, 0);
                        Bus12.SetValue(Grid.RowProperty, 0);
                        Bus9.IsVisible  = true;
                        Bus10.IsVisible = true;
                        Bus11.IsVisible = false;
                        Bus12.IsVisible = false;
                    }
                    break;

                case ModelID._833:
                    // _833 ignores the view type: it always uses 10 rows, and below it gets a
                    // mixed set of four buses followed by six outputs.
                    BusGrid.RowDefinitions = rows_10;
                    Bus9.SetValue(Grid.RowProperty,  12);
                    Bus10.SetValue(Grid.RowProperty, 13);
                    Bus11.SetValue(Grid.RowProperty, 0);
                    Bus12.SetValue(Grid.RowProperty, 0);
                    Bus9.IsVisible  = true;
                    Bus10.IsVisible = true;
                    Bus11.IsVisible = false;
                    Bus12.IsVisible = false;
                    break;

                // not connected
                case ModelID.Unknown:
                    BusGrid.RowDefinitions = rows_10;
                    Bus9.SetValue(Grid.RowProperty,  12);
                    Bus10.SetValue(Grid.RowProperty, 13);
                    Bus11.SetValue(Grid.RowProperty, 0);
                    Bus12.SetValue(Grid.RowProperty, 0);
                    Bus9.IsVisible  = true;
                    Bus10.IsVisible = true;
                    Bus11.IsVisible = false;
                    Bus12.IsVisible = false;
                    break;
            }

            // These rows are the same in every layout, so they are set after the switch; only Bus9
            // to Bus12 vary by case.
            LeftMeter.SetValue(Grid.RowProperty, 1);
            RightMeter.SetValue(Grid.RowProperty, 2);
            Bus1.SetValue(Grid.RowProperty, 4);
            Bus2.SetValue(Grid.RowProperty, 5);
            Bus3.SetValue(Grid.RowProperty, 6);
            Bus4.SetValue(Grid.RowProperty, 7);
            Bus5.SetValue(Grid.RowProperty, 8);
            Bus6.SetValue(Grid.RowProperty, 9);
            Bus7.SetValue(Grid.RowProperty, 10);
            Bus8.SetValue(Grid.RowProperty, 11);


            // Stored only after layout succeeds, so the OnConnected handler later reapplies this
            // same type.
            ViewType = type;

            // handle insufficient arrays in AppState/EightseriesState/etc
            // also see  BusSettingsViewMobile.OnBusOutputNameChanged()
            if (!_viewModel.BusAndOutputNames.ContainsKey((EightSeriesSignals)32))
                _viewModel.BusAndOutputNames[(EightSeriesSignals)32] = "Mix L";
            if (!_viewModel.BusAndOutputNames.ContainsKey((EightSeriesSignals)33))
                _viewModel.BusAndOutputNames[(EightSeriesSignals)33] = "Mix R";

            LeftMeter.Channel = EightSeriesSignals.BusL;
            RightMeter.Channel = EightSeriesSignals.BusR;
            LeftMeter.SetTrackName(_viewModel.GetBusName(EightSeriesSignals.BusL));
            RightMeter.SetTrackName(_viewModel.GetBusName(EightSeriesSignals.BusR));

            // The last SetBusParameters argument is true exactly for the output signals (OutL,
            // OutR, X1 and up), and each strip's name comes from GetOutputName or GetBusName to
            // match.
            if (_viewModel.DeviceModel == ModelID._833)
            {
                // Bus11 and Bus12 get no parameters in the _833 branch, so they keep whatever
                // channel they held before.
                Bus1.SetBusParameters("Bus 1",  EightSeriesSignals.Bus1, _viewModel, true, false);
                Bus2.SetBusParameters("Bus 2",  EightSeriesSignals.Bus2, _viewModel, true, false);
                Bus3.SetBusParameters("Bus 3",  EightSeriesSignals.Bus3, _viewModel, false, false);
                Bus4.SetBusParameters("Bus 4",  EightSeriesSignals.Bus4, _viewModel, false, false);
                Bus5.SetBusParameters("L Out",  EightSeriesSignals.OutL, _viewModel, false, true);
                Bus6.SetBusParameters("R Out",  EightSeriesSignals.OutR, _viewModel, false, true);
                Bus7.SetBusParameters("X1",     EightSeriesSignals.X1,   _viewModel, false, true);
                Bus8.SetBusParameters("X2",     EightSeriesSignals.X2,   _viewModel, false, true);
                Bus9.SetBusParameters("X3",     EightSeriesSignals.X3,   _viewModel, false, true);
                Bus10.SetBusParameters("X4",    EightSeriesSignals.X4,   _viewModel, false, true);
                Bus1.SetTrackName(_viewModel.GetBusName(Bus1.Channel));
                Bus2.SetTrackName(_viewModel.GetBusName(Bus2.Channel));
                Bus3.SetTrackName(_viewModel.GetBusName(Bus3.Channel));
                Bus4.SetTrackName(_viewModel.GetBusName(Bus4.Channel));
                Bus5.SetTrackName(_viewModel.GetOutputName(Bus5.Channel));
                Bus6.SetTrackName(_viewModel.GetOutputName(Bus6.Channel));
                Bus7.SetTrackName(_viewModel.GetOutputName(Bus7.Channel));
                Bus8.SetTrackName(_viewModel.GetOutputName(Bus8.Channel));
                Bus9.SetTrackName(_viewModel.GetOutputName(Bus9.Channel));
                Bus10.SetTrackName(_viewModel.GetOutputName(Bus10.Channel));
            }
            else
            {
                if (type == BusesViewType.Bus)
                {
                    Bus1.SetBusParameters("Bus 1",      EightSeriesSignals.Bus1, _viewModel, true,  false);
                    Bus2.SetBusParameters("Bus 2",      EightSeriesSignals.Bus2, _viewModel, true,  false);
                    Bus3.SetBusParameters("Bus 3",      EightSeriesSignals.Bus3, _viewModel, false, false);
                    Bus4.SetBusParameters("Bus 4",      EightSeriesSignals.Bus4, _viewModel, false, false);
                    Bus5.SetBusParameters("Bus 5",      EightSeriesSignals.Bus5, _viewModel, false, false);
                    Bus6.SetBusParameters("Bus 6",      EightSeriesSignals.Bus6, _viewModel, false, false);
                    Bus7.SetBusParameters("Bus 7",      EightSeriesSignals.Bus7, _viewModel, false, false);
                    Bus8.SetBusParameters("Bus 8",      EightSeriesSignals.Bus8, _viewModel, false, false);
                    Bus9.SetBusParameters("Bus 9",      EightSeriesSignals.Bus9, _viewModel, false, false);
                    Bus10.SetBusParameters("Bus 10",    EightSeriesSignals.Bus10,_viewModel, false, false);
                    // In bus mode Bus11 and Bus12 both get the HpL signal with the label "N/A"; no
                    // Bus-mode layout in the switch shows them.
                    Bus11.SetBusParameters("N/A",       EightSeriesSignals.HpL,  _viewModel, false, false);
                    Bus12.SetBusParameters("N/A",       EightSeriesSignals.HpL,  _viewModel, false, false);
                }
                else
                {
                    Bus1.SetBusParameters("L Out",  EightSeriesSignals.OutL, _viewModel, false, true);
                    Bus2.SetBusParameters("R Out",  EightSeriesSignals.OutR, _viewModel, false, true);
                    Bus3.SetBusParameters("X1",     EightSeriesSignals.X1,   _viewModel, false, true);
                    Bus4.SetBusParameters("X2",     EightSeriesSignals.X2,   _viewModel, false, true);
                    Bus5.SetBusParameters("X3",     EightSeriesSignals.X3,   _viewModel, false, true);
                    Bus6.SetBusParameters("X4",     EightSeriesSignals.X4,   _viewModel, false, true);
                    Bus7.SetBusParameters("X5",     EightSeriesSignals.X5,   _viewModel, false, true);
                    Bus8.SetBusParameters("X6",     EightSeriesSignals.X6,   _viewModel, false, true);
                    Bus9.SetBusParameters("X7",     EightSeriesSignals.X7,   _viewModel, false, true);
                    Bus10.SetBusParameters("X8",    EightSeriesSignals.X8,   _viewModel, false, true);
                    Bus11.SetBusParameters("X9",    EightSeriesSignals.X9,   _viewModel, false, true);
                    Bus12.SetBusParameters("X10",   EightSeriesSignals.X10,  _viewModel, false, true);
                }
                // Each name lookup uses the channel that SetBusParameters just assigned, so these
                // calls must follow the parameter calls above.
                Bus1.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus1.Channel) : _viewModel.GetOutputName(Bus1.Channel));
                Bus2.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus2.Channel) : _viewModel.GetOutputName(Bus2.Channel));
                Bus3.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus3.Channel) : _viewModel.GetOutputName(Bus3.Channel));
                Bus4.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus4.Channel) : _viewModel.GetOutputName(Bus4.Channel));
                Bus5.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus5.Channel) : _viewModel.GetOutputName(Bus5.Channel));
                Bus6.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus6.Channel) : _viewModel.GetOutputName(Bus6.Channel));
                Bus7.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus7.Channel) : _viewModel.GetOutputName(Bus7.Channel));
                Bus8.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus8.Channel) : _viewModel.GetOutputName(Bus8.Channel));
                Bus9.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus9.Channel) : _viewModel.GetOutputName(Bus9.Channel));
                Bus10.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus10.Channel) : _viewModel.GetOutputName(Bus10.Channel));
                Bus11.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus11.Channel) : _viewModel.GetOutputName(Bus11.Channel));
                Bus12.SetTrackName(type == BusesViewType.Bus ? _viewModel.GetBusName(Bus12.Channel) : _viewModel.GetOutputName(Bus12.Channel));
            }
            
            // Must come last: the callbacks and arm refresh it performs depend on the channels
            // assigned above.
            UpdateStrips();
        }

        /// <summary>
        /// Finds the first strip whose channel matches and posts the new fader value to it on the
        /// main thread. When no strip matches, such as for a hidden channel that was never
        /// assigned, the update is dropped.
        /// </summary>
        internal void UpdateFaderFromDevice(object sender, ChannelEventArg e)
        {
            foreach (View view in BusGrid.Children)
            {
                if (view is BusStripViewMobile strip && strip.Channel == e.Channel)
                {
                    // event originally came over MIDI, so we're on the BG thread
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        strip.FaderUpdated(e.FaderValue, e.IsLocalUpdate);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Renames the first child whose channel matches the event, whether it is a bus strip or a
        /// ChannelStripViewMobile. The search stops at that match, so only one child is renamed
        /// even if two share a channel.
        /// </summary>
        private void OnBusOutputNameChanged(ChannelSettingsUpdateArg<string> e)
        {
            foreach (View view in BusGrid.Children)
            {
                if (view is BusStripViewMobile strip)
                {
                    if (strip.Channel != e.Channel)
                        continue;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // e.Value is read inside the posted action, when it runs on the main
                        // thread.
                        strip.SetTrackName(e.Value);
                    });
                    return;
                }
                else if (view is ChannelStripViewMobile meter)
                {
                    if (meter.Channel != e.Channel)
                        continue;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        meter.SetTrackName(e.Value);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Same first-match lookup as the fader handler, but it passes the mute flag to the strip.
        /// </summary>
        private void OnMuteChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (View view in BusGrid.Children)
            {
                if (view is BusStripViewMobile strip && strip.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        strip.OnMuteUpdated(e.Value);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Both the recordable and the arm handlers ignore their arguments and refresh all four arm
        /// states, since the properties they read recompute every value.
        /// </summary>
        private void OnRecordableChange(object sender, EightSeriesRecordableTracks e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateBusArms();
            });
        }

        private void OnArmChange(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateBusArms();
            });
        }

        /// <summary>
        /// Must run on the main thread, which is why every caller posts it there. The meters get
        /// their recordable flag before their arm flag, then redraw their buttons; Bus1 and Bus2
        /// get both flags in one call, along with their output flag.
        /// </summary>
        private void UpdateBusArms()
        {
            LeftMeter.UpdateRecordable(_isLeftRecordable);
            LeftMeter.OnArmUpdated(_isLeftArmed);

            RightMeter.UpdateRecordable(_isRightRecordable);
            RightMeter.OnArmUpdated(_isRightArmed);

            LeftMeter.UpdateButtons();
            RightMeter.UpdateButtons();

            Bus1.OnArmRecordableUpdated(_isOneArmed, _isOneRecordable, Bus1.IsOutput);
            Bus2.OnArmRecordableUpdated(_isTwoArmed, _isTwoRecordable, Bus2.IsOutput);
        }

        private void OnShowCantArmAlert(object sender, EventArgs e)
        {
            ShowCantArmAlert?.Invoke(this, e);
        }

        private void UpdateMeters()
        {
            // An empty meter array means metering is off: both meters are cleared along with every
            // visible strip meter from child index 2 onward, and nothing else is updated.
            if (_meterData.ChannelMeters.Length == 0)
            {
                // Meters turned off, shut them down, no further updates
                // Only clear if we know for certain a Clear is needed.
                LeftMeter.Meter.Clear();
                RightMeter.Meter.Clear();

                // Starts at child index 2, so the first two children in BusGrid are passed over;
                // LeftMeter and RightMeter were cleared directly above.
                for (int i = 2; i < BusGrid.Children.Count; i++)
                {
                    if (i < BusGrid.Children.Count)
                    {
                        if (BusGrid.Children[i] is BusStripViewMobile strip)
                        {
                            if (strip.IsVisible)
                                strip.Meter.Clear();
                        }
                    }
                }
                return;
            }
            else if (_meterData.ChannelMeters.Length > 2)
            {
                LeftMeter.Meter.Update(_meterData.ChannelMeters[0]);
                RightMeter.Meter.Update(_meterData.ChannelMeters[1]);
            }

            // The strip loop is bounded by the smaller count. For example, an 8-entry array with
            // 14 children examines only children 0 to 7, by their position in BusGrid.Children.
            int min = Math.Min(_meterData.ChannelMeters.Length, BusGrid.Children.Count);
            for (int i = 0; i < min; i++)
            {
                if (i < BusGrid.Children.Count)
                {
                    // get the Strip, ignore updates if its NoMeter/hidden
                    if (BusGrid.Children[i] is BusStripViewMobile strip)
                    {
                        if (!strip.IsVisible)
                            continue;

                        // The reading for each strip comes from the view model's ChannelMeters,
                        // indexed by the strip's channel cast to a byte; _meterData only decides
                        // how many children are examined.
                        MeterUpdateInfo meterdata = _viewModel.ChannelMeters[(byte)strip.Channel];
                        strip.Meter.Update(meterdata);
                    }
                }
            }
        }



        /// <summary>
        /// When the swipe didn't come from a bus strip, fader drag tracking is stopped on every
        /// meter and strip first. After that, the event is raised and the stored bus fader state is
        /// applied again.
        /// </summary>
        private void MainStackLayout_SwipedDown(object sender, SwipedEventArgs args)
        {
            if (!(sender is BusStripViewMobile))
            {
                foreach (View view in BusGrid.Children)
                {
                    if (view is ChannelStripViewMobile meter)
                    {
                        meter.Meter.StopTrackingFaderDrag();
                    }
                    BusStripViewMobile busStrip = view as BusStripViewMobile;
                    if (busStrip != null)
                    {
                        busStrip.Meter.StopTrackingFaderDrag();
                    }
                }
            }
            ChannelSwipedDown.Invoke(this, args);
            SetBusFadersUsable(BusFadersToggled);
        }

        private void MainStackLayout_SwipedUp(object sender, SwipedEventArgs args)
        {
            ChannelSwipedUp.Invoke(this, args);
            // Applies the last stored output fader state again, just as the down swipe does for
            // bus faders.
            SetOutputFadersUsable(OutputFadersToggled);
        }

        /// <summary>
        /// Holds the value last passed to SetBusFadersUsable, so a swipe can apply it again.
        /// </summary>
        public bool BusFadersToggled { get; private set; }
        /// <summary>
        /// Splits the twelve strips on IsOutput and sets only the non-output ones; the matching
        /// output setter below takes the rest, so neither call touches the other group's faders.
        /// </summary>
        public void SetBusFadersUsable(bool enabled)
        {
            BusFadersToggled = enabled;
            var strips = new List<BusStripViewMobile>();
            if (!this.Bus1.IsOutput)
                strips.Add(Bus1);
            if (!this.Bus2.IsOutput)
                strips.Add(Bus2);
            if (!this.Bus3.IsOutput)
                strips.Add(Bus3);
            if (!this.Bus4.IsOutput)
                strips.Add(Bus4);
            if (!this.Bus5.IsOutput)
                strips.Add(Bus5);
            if (!this.Bus6.IsOutput)
                strips.Add(Bus6);
            if (!this.Bus7.IsOutput)
                strips.Add(Bus7);
            if (!this.Bus8.IsOutput)
                strips.Add(Bus8);
            if (!this.Bus9.IsOutput)
                strips.Add(Bus9);
            if (!this.Bus10.IsOutput)
                strips.Add(Bus10);
            if (!this.Bus11.IsOutput)
                strips.Add(Bus11);
            if (!this.Bus12.IsOutput)
                strips.Add(Bus12);

            foreach (var strip in strips)
                strip.SetFaderUsable(enabled);

            // force meters to reenable
            this.LeftMeter.SetFaderUsable(false);
            this.RightMeter.SetFaderUsable(false);
            
        }
        public bool OutputFadersToggled { get; private set; }
        /// <summary>
        /// Mirror of SetBusFadersUsable for strips whose IsOutput is true; it stores its own flag
        /// and also sets both meters' faders to false.
        /// </summary>
        public void SetOutputFadersUsable(bool enabled)
        {
            OutputFadersToggled = enabled;
            var strips = new List<BusStripViewMobile>();
            if (this.Bus1.IsOutput)
                strips.Add(Bus1);
            if (this.Bus2.IsOutput)
                strips.Add(Bus2);
            if (this.Bus3.IsOutput)
                strips.Add(Bus3);
            if (this.Bus4.IsOutput)
                strips.Add(Bus4);
            if (this.Bus5.IsOutput)
                strips.Add(Bus5);
            if (this.Bus6.IsOutput)
                strips.Add(Bus6);
            if (this.Bus7.IsOutput)
                strips.Add(Bus7);
            if (this.Bus8.IsOutput)
                strips.Add(Bus8);
            if (this.Bus9.IsOutput)
                strips.Add(Bus9);
            if (this.Bus10.IsOutput)
                strips.Add(Bus10);
            if (this.Bus11.IsOutput)
                strips.Add(Bus11);
            if (this.Bus12.IsOutput)
                strips.Add(Bus12);

            foreach (var strip in strips)
                strip.SetFaderUsable(enabled);

            // force meters to reenable
            this.LeftMeter.SetFaderUsable(false);
            this.RightMeter.SetFaderUsable(false);
        }
    }
}
