/*
 * Code-behind for a mixer panel that shows a grid of bus or output strips beside a left and right
 * meter, and keeps it in sync with a BusesViewModel and the shared LinkedStateManager. The
 * constructor wires view-model events to handlers here, and most of those find the strip whose
 * Channel matches the event and marshal the change onto the UI thread. It also wires strip events
 * back to the view model. ConfigureBusOutputView must run before strip channels mean anything: it
 * assigns each strip a label and signal based on the device model and view type, sets ViewType,
 * then calls UpdateStrips to refresh linked-state callbacks and arm colours. Meter snapshots
 * arrive through the MeterUpdates setter, and track-name edits go through the ChannelEdit overlay
 * and DismissEditor.
 */
namespace SuperWingman.Views.Buses
{
    using System;
    using SuperWingman.MidiCommunication;
    using SuperWingman.ViewModels;
    using System.Collections.Generic;
    using SuperWingman.Graphics;
    using Xamarin.Essentials;
    using SuperWingman.Utilities;
    using System.Collections.ObjectModel;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using SuperWingman.Meters;
    using System.Threading.Tasks;
    using SuperWingman.Models;
    using Microsoft.AppCenter.Crashes;
    using SuperWingman.Models.Connection;
    using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;
    using UnitSettingsModel = SuperWingman.Models.UnitSettingsModel;

    /// <summary>
    /// View that contains meters and Bus strip views.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusesView : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Viewmodel
        /// </summary>
        private readonly BusesViewModel _viewModel;

        /// <summary>
        /// Weather editing the track name is allowed.
        /// </summary>
        private bool _allowTrackNameEdit = true;

        /// <summary>
        /// These armed/recordable properties are re-evaluated on every read against the
        /// LinkedStateManager singleton's BusesViewModel, not the _viewModel field, so they always
        /// reflect that shared instance's current state.
        /// </summary>
        private bool _isLeftArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusL);
        
        private bool _isLeftRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusL);

        private bool _isRightArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.BusR);

        private bool _isRightRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.BusR);

        /// <summary>
        /// Only Bus1 and Bus2 have armed/recordable pairs among the numbered buses; UpdateBusArms
        /// feeds them to the Bus1 and Bus2 strips together with the L and R pairs.
        /// </summary>
        private bool _isOneArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.Bus1);

        private bool _isOneRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.Bus1);

        private bool _isTwoArmed => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(EightSeriesSignals.Bus2);

        private bool _isTwoRecordable => LinkedStateManager.Instance.BusesViewModel.GetRecordable_defaultToTrue(EightSeriesSignals.Bus2);

        /// <summary>
        /// Gets or sets meter data.
        /// </summary>
        private SuperWingman.Meters.MeterUpdateArgs _meterData = new MeterUpdateArgs(8);

        /// <summary>
        /// Full list of all StripViews.
        /// </summary>
        public ObservableCollection<BusStripView> StripViewList = new ObservableCollection<BusStripView>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BusesView"/> class.
        /// </summary>
        /// <param name="viewmodel">ViewModel</param>
        public BusesView(BusesViewModel viewmodel, ConnectionStatus status)
        {
            // Must run first, because every later step touches XAML-named elements such as
            // ConnectButton, ChannelEdit, BusGrid and the individual strips.
            this.InitializeComponent();
            // Runs before _viewModel is assigned, which works because the handler uses only
            // MidiBankHelper, ConnectButton and ChannelEdit; it sets the initial button image and
            // decides whether name editing starts enabled.
            this.OnConnectionStatusChanged(status);

            // Register viewmodel and assign the update strip method on connected.
            this._viewModel = viewmodel;
            // View-model to view subscriptions; the per-channel handlers below look up the
            // matching strip and marshal the change onto the main thread.
            this._viewModel.FaderChanged += this.UpdateFaderFromDevice;
            this._viewModel.ArmChanged += this.OnArmChange;
            this._viewModel.RecordableChanged += this.OnRecordableChange;
            this._viewModel.MuteChanged += this.OnMuteChanged;
            this._viewModel.SoloChanged += this.OnSoloChanged;
            this._viewModel.LinkChanged2 += this.OnLinkChanged;
            // Bus-name and output-name changes share one handler, since both carry a channel and a
            // new string, and the strip lookup is the same for either.
            this._viewModel.BusNameChanged += (e, args) => this.OnBusOutputNameChanged(args); 
            this._viewModel.OutputNameChanged += (e, args) => this.OnBusOutputNameChanged(args); 
            // The strip layout is rebuilt from the current ViewType on each connect; until
            // ConfigureBusOutputView has been called with a real type, ViewType keeps its initial
            // value.
            this._viewModel.OnConnected += (e, args) => this.ConfigureBusOutputView(this.ViewType);

            // Register callbacks to arm output segment
            BusL.ArmStatusChangedFromApp += this._viewModel.ArmStatusChangeRequest;
            // Only the four strips BusL, BusR, Bus1 and Bus2 forward arm requests to the view
            // model, which matches the four buses whose armed state UpdateBusArms displays.
            BusR.ArmStatusChangedFromApp += this._viewModel.ArmStatusChangeRequest;
            Bus1.ArmStatusChangedFromApp += this._viewModel.ArmStatusChangeRequest;
            Bus2.ArmStatusChangedFromApp += this._viewModel.ArmStatusChangeRequest;

            // Register cant arm alert callbacks
            BusL.ShowCantArmAlert += this.OnShowCantArmAlert;
            // Each strip's can't-arm alert is re-raised by OnShowCantArmAlert with this view as
            // the sender, so the parent subscribes once here instead of to every strip.
            BusR.ShowCantArmAlert += this.OnShowCantArmAlert;
            Bus1.ShowCantArmAlert += this.OnShowCantArmAlert;
            Bus2.ShowCantArmAlert += this.OnShowCantArmAlert;

            // Register bus strip callbacks
            foreach (BusStripView strip in this.BusGrid.Children)
            {
                // The foreach casts every BusGrid child to BusStripView, so the grid holds only
                // strips here. Mute and fader requests go straight to the view model, while name
                // edits and settings requests come back to this view.
                strip.MuteStatusChangedFromApp += this._viewModel.MuteStatusChangeRequest;
                strip.FaderLevelChangedFromApp += this._viewModel.FaderLevelChangeRequest;
                strip.ChannelEditRequested += this.BusOutputNameUpdatedFromChannelStrip;
                strip.ShowSettings += this.OnSettingsShow;
                // Every strip's meter is handed the same view model instance that was passed to
                // this constructor.
                strip.Meter.busesViewModel = viewmodel;
            }

            // Register view model callbacks.
            this._viewModel.OnConnected += (e, args) => this.ConfigureBusOutputView(this.ViewType);

            // Register connection button callback.
            this.ConnectButton.ButtonReleased += this._viewModel.OnConnectionButton;

            // Register edit dismissed for track name editor.
            this.ChannelEdit.EditorDismissed += this.DismissEditor;

            // Sets both flags directly rather than through
            // SetBusFadersUsable/SetOutputFadersUsable, so no fader is touched at construction;
            // the flags only record the last requested state.
            this.BusFadersToggled = true;
            this.OutputFadersToggled = true;

            // Fills StripViewList with the grid's strips; because GenerateStripViewList skips
            // strips already present, calling it again adds nothing twice.
            this.GenerateStripViewList();
        }

        /// <summary>
        /// Raised from OnSettingsShow with the strip that requested settings passed through as the
        /// sender.
        /// </summary>
        public event EventHandler<EventArgs> ShowBusSettings;

        /// <summary>
        /// Raised from OnShowCantArmAlert with this view as the sender and the strip's original
        /// args.
        /// </summary>
        public event EventHandler ShowCantArmAlert;

        /// <summary>
        /// Enum for the view type.
        /// </summary>
        public BusesViewType ViewType { get; private set; }

        /// <summary>
        /// Replaces the linked state manager's callback list with the UpdateButtons method of each
        /// strip currently in the grid, notifies listeners so every strip redraws its buttons, then
        /// refreshes arm colours on the main thread.
        /// </summary>
        public void UpdateStrips()
        {
            if (this.BusGrid != null)
            {
                // Clearing first keeps earlier registrations from stacking up on repeated
                // reconfiguration; any callback registered in this list by other code is removed
                // too.
                _viewModel.LinkedStateManager.UpdateCallbacks.Clear();

                foreach (var child in this.BusGrid.Children)
                {
                    if (child is BusStripView strip)
                    {
                        // Unlike the other loops, this one skips non-strip children instead of
                        // casting them.
                        _viewModel.LinkedStateManager.UpdateCallbacks.Add(strip.UpdateButtons);
                    }
                }

                // Runs the callbacks just registered, so button states match the channels assigned
                // by ConfigureBusOutputView.
                _viewModel.LinkedStateManager.NotifyListeners();

                // Queued to the main thread, so the arm frame colours and strip arm states update
                // after this method returns.
                MainThread.BeginInvokeOnMainThread(() => UpdateBusArms());
            }
        }

        /// <summary>
        /// Write-only. Each assignment replaces the stored snapshot and redraws the meters
        /// synchronously on the caller's thread through UpdateMeters.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                this._meterData = value;
                this.UpdateMeters();
            }
        }

        /// <summary>
        /// Forwards a strip's settings request to whoever subscribed to ShowBusSettings, keeping
        /// the strip as the sender.
        /// </summary>
        public void OnSettingsShow(object sender, EventArgs args)
        {
            this.ShowBusSettings(sender, args);
        }

        /// <summary>
        /// Starts the sequence to update the Bus name from the strips.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">Requested edit arguments.</param>
        public async void BusOutputNameUpdatedFromChannelStrip(object sender, ChannelSettingsModel.ChannelEventArg args)
        {
            // Acts only when args.Pressed is true and editing is allowed; _allowTrackNameEdit is
            // true only while the connection status is Connected, as set in
            // OnConnectionStatusChanged.
            if (!args.Pressed || !this._allowTrackNameEdit)
            {
                // Disallow edits for not on button release or editing disabled.
                return;
            }

            // The sender must be a BusStripView, which holds for the strips wired in the
            // constructor.
            BusStripView strip = (BusStripView)sender;
            if (strip == null)
            {
                return;
            }

            // The editor overlay takes the place of both main meters while it is open;
            // DismissEditor restores them whether or not the edit is valid.
            this.ChannelEdit.SetChannelText(strip.TrackName);
            this.ChannelEdit.IsVisible = true;
            this.LeftMeter.IsVisible = false;
            this.RightMeter.IsVisible = false;

            // In every listed branch CurrentlyEditing ends up equal to strip.Channel, for example
            // BusL stays BusL and Bus5 stays Bus5. A device model not listed here leaves
            // CurrentlyEditing at whatever it held before.
            switch (_viewModel.DeviceModel)
            {
                case ModelID._833:
                    switch (strip.Channel)
                    {
                        case EightSeriesSignals.BusL:
                            this.ChannelEdit.CurrentlyEditing = EightSeriesSignals.BusL;
                            break;
                        case EightSeriesSignals.BusR:
                            this.ChannelEdit.CurrentlyEditing = EightSeriesSignals.BusR;
                            break;
                        default:
                            this.ChannelEdit.CurrentlyEditing = strip.Channel;
                            break;
                    }
                    break;
                case ModelID.Scorpio:
                case ModelID._888:
                    switch (strip.Channel)
                    {
                        case EightSeriesSignals.BusL:
                            this.ChannelEdit.CurrentlyEditing = EightSeriesSignals.BusL;
                            break;
                        case EightSeriesSignals.BusR:
                            this.ChannelEdit.CurrentlyEditing = EightSeriesSignals.BusR;
                            break;
                        default:
                            this.ChannelEdit.CurrentlyEditing = strip.Channel;
                            break;
                    }
                    break;
            }

            // Because the method is async void, control returns to the event raiser here; focus is
            // requested 100 ms after the editor becomes visible.
            await Task.Delay(100);
            this.ChannelEdit.SetEntryFocus();
        }

        /// <summary>
        /// Called when the Channel edit called the done callback.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Validity of the edits.</param>
        public void DismissEditor(object sender, EditValidArgs e)
        {
            // The meters are shown again before the validity check, so a cancelled or invalid edit
            // still restores the normal layout.
            this.ChannelEdit.IsVisible = false;
            this.LeftMeter.IsVisible = true;
            this.RightMeter.IsVisible = true;

            // An invalid edit ends here, and nothing is sent to the view model.
            if (e.EditIsValid == false)
            {
                return;
            }

            // On the 833 one layout mixes buses and outputs, so the target is chosen by channel
            // value. Any channel that falls numerically between BusL and Bus10 in
            // EightSeriesSignals is saved as a bus name, and everything else as an output name.
            switch (_viewModel.DeviceModel)
            {
                case ModelID._833:
                    if (this.ChannelEdit.CurrentlyEditing >= EightSeriesSignals.BusL && this.ChannelEdit.CurrentlyEditing <= EightSeriesSignals.Bus10)
                    {
                        this._viewModel.UpdateBusName(this.ChannelEdit.CurrentlyEditing, this.ChannelEdit.NewChannelName);
                    }
                    else
                    {
                        this._viewModel.UpdateOutputName(this.ChannelEdit.CurrentlyEditing, this.ChannelEdit.NewChannelName);
                    }
                    break;
                default:
                    // On other models a strip shows either buses or outputs depending on ViewType,
                    // so the current view type decides whether the name goes to UpdateBusName or
                    // UpdateOutputName.
                    if (ViewType == BusesViewType.Bus)
                    {
                        this._viewModel.UpdateBusName(this.ChannelEdit.CurrentlyEditing, this.ChannelEdit.NewChannelName);
                    }
                    else
                    {
                        this._viewModel.UpdateOutputName(this.ChannelEdit.CurrentlyEditing, this.ChannelEdit.NewChannelName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Called when the connection status changes.
        /// </summary>
        /// <param name="status">New connection status.</param>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // For every status, MidiBankHelper gets the new status and the connect button image is
            // updated before the edit permission is changed.
            MidiBankHelper.UpdateConnectionStatus(status);
            this.ConnectButton.SelectImage(status);

            switch (status)
            {
                case ConnectionStatus.Connected:
                    // Name editing is allowed only while Connected.
                    this._allowTrackNameEdit = true;
                    break;
                default:
                    // Any other status blocks new edits and cancels an editor that is already
                    // open, so a half-finished name is never left on screen while disconnected.
                    this._allowTrackNameEdit = false;
                    if (this.ChannelEdit.IsVisible)
                    {
                        this.ChannelEdit.CancelEdit();
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets ArmEnabled to the same value on every BusStripView child and skips any child that
        /// is not a strip.
        /// </summary>
        public void UpdateArmEnables(bool enable)
        {
            int strips = this.BusGrid.Children.Count;
            for (int x = 0; x < strips; x++)
            {
                if (this.BusGrid.Children[x] is BusStripView stripView)
                {
                    stripView.ArmEnabled = enable;
                }
            }
        }

        #region Private Methods

        /// <summary>
        /// Confiugres this instance of view.
        /// </summary>
        internal void ConfigureBusOutputView(BusesViewType type)
        {
            // With None, the method returns before MidiBankHelper, ViewType or any layout is
            // touched, so the previous configuration stays in place.
            if (type == BusesViewType.None)
            {
                // Nothing to do yet.
                return;
            }

            // The shared MidiBankHelper records the view type, and SingleViewMode is reset to
            // false on every configuration.
            MidiBankHelper.BusesOrOuts = type;
            MidiBankHelper.SingleViewMode = false;

            // Update row properties.
            switch (this._viewModel.DeviceModel)
            {
                // Column width Star shows a strip's column and width 0 collapses it, paired with
                // IsVisible on the strip. On Scorpio the bus view shows strips 9 and 10 but not 11
                // and 12, while the output view shows all four.
                case ModelID.Scorpio:
                    if (type == BusesViewType.Bus)
                    {
                        Row9Col.Width = GridLength.Star;
                        Row10Col.Width = GridLength.Star;
                        Row11Col.Width = 0;
                        Row12Col.Width = 0;

                        Bus9.IsVisible = true;
                        Bus10.IsVisible = true;
                        Bus11.IsVisible = false;
                        Bus12.IsVisible = false;
                    }
                    else
                    {
                        Row9Col.Width = GridLength.Star;
                        Row10Col.Width = GridLength.Star;
                        Row11Col.Width = GridLength.Star;
                        Row12Col.Width = GridLength.Star;

                        Bus9.IsVisible = true;
                        Bus10.IsVisible = true;
                        Bus11.IsVisible = true;
                        Bus12.IsVisible = true;
                    }
                    break;
                // On the 888 the bus view collapses strips 9 to 12, leaving eight numbered strips,
                // and the output view shows 9 and 10 for ten.
                case ModelID._888:
                    if (type == BusesViewType.Bus)
                    {
                        Bus9.IsVisible = false;
                        Bus10.IsVisible = false;
                        Bus11.IsVisible = false;
                        Bus12.IsVisible = false;

                        Row9Col.Width = 0;
                        Row10Col.Width = 0;
                        Row11Col.Width = 0;
                        Row12Col.Width = 0;
                    }
                    else
                    {
                        Bus11.IsVisible = false;
                        Bus12.IsVisible = false;

                        Row9Col.Width = GridLength.Star;
                        Row10Col.Width = GridLength.Star;
                        Row11Col.Width = 0;
                        Row12Col.Width = 0;

                        Bus9.IsVisible = true;
                        Bus10.IsVisible = true;
                    }
                    break;
                // The 833 shows strips 9 and 10 and hides 11 and 12 in either view type, because
                // its single layout mixes buses and outputs.
                case ModelID._833:
                    Bus11.IsVisible = false;
                    Bus12.IsVisible = false;

                    Row9Col.Width = GridLength.Star;
                    Row10Col.Width = GridLength.Star;
                    Row11Col.Width = 0;
                    Row12Col.Width = 0;

                    Bus9.IsVisible = true;
                    Bus10.IsVisible = true;
                    break;
            }

            // Update available strip views
            this.ViewType = type;

            // ViewType is stored just before this switch. In the signal assignments below, the
            // first boolean is true only for BusL, BusR, Bus1 and Bus2, the strips handled by
            // UpdateBusArms. The second boolean is true only for strips given an output signal.
            switch (this._viewModel.DeviceModel)
            {
                // The 833 layout: L, R and Bus1 to Bus4 carry bus signals, and strips 5 to 10
                // carry OutL, OutR and X1 to X4. L and R are always shown here.
                case ModelID._833:
                    BusL.IsVisible = true;
                    BusR.IsVisible = true;
                    Row0Col.Width = GridLength.Star;
                    Row1Col.Width = GridLength.Star;

                    BusL.SetBusParameters("Bus L", EightSeriesSignals.BusL, this._viewModel, true, false);
                    BusR.SetBusParameters("Bus R", EightSeriesSignals.BusR, this._viewModel, true, false);
                    Bus1.SetBusParameters("Bus 1", EightSeriesSignals.Bus1, this._viewModel, true, false);
                    Bus2.SetBusParameters("Bus 2", EightSeriesSignals.Bus2, this._viewModel, true, false);
                    Bus3.SetBusParameters("Bus 3", EightSeriesSignals.Bus3, this._viewModel, false, false);
                    Bus4.SetBusParameters("Bus 4", EightSeriesSignals.Bus4, this._viewModel, false, false);
                    Bus5.SetBusParameters("L Out", EightSeriesSignals.OutL, this._viewModel, false, true);
                    Bus6.SetBusParameters("R Out", EightSeriesSignals.OutR, this._viewModel, false, true);
                    Bus7.SetBusParameters("X1", EightSeriesSignals.X1, this._viewModel, false, true);
                    Bus8.SetBusParameters("X2", EightSeriesSignals.X2, this._viewModel, false, true);
                    Bus9.SetBusParameters("X3", EightSeriesSignals.X3, this._viewModel, false, true);
                    Bus10.SetBusParameters("X4", EightSeriesSignals.X4, this._viewModel, false, true);

                    // Names are looked up by each strip's Channel, which must already be set, so
                    // these calls have to follow SetBusParameters. Bus-signal strips use
                    // GetBusName and output-signal strips use GetOutputName.
                    BusL.SetTrackName(this._viewModel.GetBusName(BusL.Channel));
                    BusR.SetTrackName(this._viewModel.GetBusName(BusR.Channel));
                    Bus1.SetTrackName(this._viewModel.GetBusName(Bus1.Channel));
                    Bus2.SetTrackName(this._viewModel.GetBusName(Bus2.Channel));
                    Bus3.SetTrackName(this._viewModel.GetBusName(Bus3.Channel));
                    Bus4.SetTrackName(this._viewModel.GetBusName(Bus4.Channel));
                    Bus5.SetTrackName(this._viewModel.GetOutputName(Bus5.Channel));
                    Bus6.SetTrackName(this._viewModel.GetOutputName(Bus6.Channel));
                    Bus7.SetTrackName(this._viewModel.GetOutputName(Bus7.Channel));
                    Bus8.SetTrackName(this._viewModel.GetOutputName(Bus8.Channel));
                    Bus9.SetTrackName(this._viewModel.GetOutputName(Bus9.Channel));
                    Bus10.SetTrackName(this._viewModel.GetOutputName(Bus10.Channel));

                    break;
                default:
                    // On other models the bus view shows L and R and maps numbered strips 1 to 10
                    // to Bus1 to Bus10. The output view collapses columns 0 and 1 and maps strips
                    // 1 to 12 to OutL, OutR and X1 to X10.
                    if (type == BusesViewType.Bus)
                    {
                        BusL.IsVisible = true;
                        BusR.IsVisible = true;
                        Row0Col.Width = GridLength.Star;
                        Row1Col.Width = GridLength.Star;

                        BusL.SetBusParameters("Bus L", EightSeriesSignals.BusL, this._viewModel, true, false);
                        BusR.SetBusParameters("Bus R", EightSeriesSignals.BusR, this._viewModel, true, false);
                        Bus1.SetBusParameters("Bus 1", EightSeriesSignals.Bus1, this._viewModel, true, false);
                        Bus2.SetBusParameters("Bus 2", EightSeriesSignals.Bus2, this._viewModel, true, false);
                        Bus3.SetBusParameters("Bus 3", EightSeriesSignals.Bus3, this._viewModel, false, false);
                        Bus4.SetBusParameters("Bus 4", EightSeriesSignals.Bus4, this._viewModel, false, false);
                        Bus5.SetBusParameters("Bus 5", EightSeriesSignals.Bus5, this._viewModel, false, false);
                        Bus6.SetBusParameters("Bus 6", EightSeriesSignals.Bus6, this._viewModel, false, false);
                        Bus7.SetBusParameters("Bus 7", EightSeriesSignals.Bus7, this._viewModel, false, false);
                        Bus8.SetBusParameters("Bus 8", EightSeriesSignals.Bus8, this._viewModel, false, false);
                        Bus9.SetBusParameters("Bus 9", EightSeriesSignals.Bus9, this._viewModel, false, false);
                        Bus10.SetBusParameters("Bus 10", EightSeriesSignals.Bus10, this._viewModel, false, false);
                        Bus11.SetBusParameters("Bus 11", EightSeriesSignals.HpL, this._viewModel, false, false);
                        Bus12.SetBusParameters("Bus 12", EightSeriesSignals.HpL, this._viewModel, false, false);

                        // L and R are named only in the bus view, since they are hidden in the
                        // output view.
                        BusL.SetTrackName(this._viewModel.GetBusName(BusL.Channel));
                        BusR.SetTrackName(this._viewModel.GetBusName(BusR.Channel));
                    }
                    else
                    {
                        BusL.IsVisible = false;
                        BusR.IsVisible = false;
                        Row0Col.Width = 0;
                        Row1Col.Width = 0;

                        Bus1.SetBusParameters("L Out", EightSeriesSignals.OutL, this._viewModel, false, true);
                        Bus2.SetBusParameters("R Out", EightSeriesSignals.OutR, this._viewModel, false, true);
                        Bus3.SetBusParameters("X1", EightSeriesSignals.X1, this._viewModel, false, true);
                        Bus4.SetBusParameters("X2", EightSeriesSignals.X2, this._viewModel, false, true);
                        Bus5.SetBusParameters("X3", EightSeriesSignals.X3, this._viewModel, false, true);
                        Bus6.SetBusParameters("X4", EightSeriesSignals.X4, this._viewModel, false, true);
                        Bus7.SetBusParameters("X5", EightSeriesSignals.X5, this._viewModel, false, true);
                        Bus8.SetBusParameters("X6", EightSeriesSignals.X6, this._viewModel, false, true);
                        Bus9.SetBusParameters("X7", EightSeriesSignals.X7, this._viewModel, false, true);
                        Bus10.SetBusParameters("X8", EightSeriesSignals.X8, this._viewModel, false, true);
                        Bus11.SetBusParameters("X9", EightSeriesSignals.X9, this._viewModel, false, true);
                        Bus12.SetBusParameters("X10", EightSeriesSignals.X10, this._viewModel, false, true);
                    }

                    // Each numbered strip takes its name from the lookup that matches the view
                    // type, using the Channel just assigned above.
                    Bus1.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus1.Channel) : this._viewModel.GetOutputName(Bus1.Channel));
                    Bus2.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus2.Channel) : this._viewModel.GetOutputName(Bus2.Channel));
                    Bus3.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus3.Channel) : this._viewModel.GetOutputName(Bus3.Channel));
                    Bus4.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus4.Channel) : this._viewModel.GetOutputName(Bus4.Channel));
                    Bus5.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus5.Channel) : this._viewModel.GetOutputName(Bus5.Channel));
                    Bus6.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus6.Channel) : this._viewModel.GetOutputName(Bus6.Channel));
                    Bus7.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus7.Channel) : this._viewModel.GetOutputName(Bus7.Channel));
                    Bus8.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus8.Channel) : this._viewModel.GetOutputName(Bus8.Channel));
                    Bus9.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus9.Channel) : this._viewModel.GetOutputName(Bus9.Channel));
                    Bus10.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus10.Channel) : this._viewModel.GetOutputName(Bus10.Channel));
                    Bus11.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus11.Channel) : this._viewModel.GetOutputName(Bus11.Channel));
                    Bus12.SetTrackName(type == BusesViewType.Bus ? this._viewModel.GetBusName(Bus12.Channel) : this._viewModel.GetOutputName(Bus12.Channel));

                    break;
            }
            
            // Runs last so the linked-state callbacks, button states and arm colours all reflect
            // the new channel assignment.
            this.UpdateStrips();
        }

        /// <summary>
        /// Called from view model when fader changed from external source.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Fader event args.</param>
        internal void UpdateFaderFromDevice(object sender, ChannelSettingsModel.ChannelEventArg e)
        {
            // Only the first strip whose Channel matches gets the update, queued to the main
            // thread; if no strip matches, the event is ignored. The same pattern is used in the
            // name, mute and solo handlers.
            foreach (BusStripView strip in this.BusGrid.Children)
            {
                if (strip.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => strip.FaderUpdated(e.FaderValue, e.IsLocalUpdate));
                    return;
                }
            }
        }

        /// <summary>
        /// Applies a bus or output name change to the strip showing that channel, on the main
        /// thread.
        /// </summary>
        private void OnBusOutputNameChanged(ChannelSettingsModel.ChannelSettingsUpdateArg<string> e)
        {
            foreach (BusStripView strip in this.BusGrid.Children)
            {
                if (strip.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => strip.SetTrackName(e.Value));
                    return;
                }
            }
        }

        /// <summary>
        /// Ignores which channel changed and refreshes the buttons of every strip, as one batch on
        /// the main thread.
        /// </summary>
        private void OnLinkChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (BusStripView strip in this.BusGrid.Children)
                {
                    strip.UpdateButtons();
                }
            });
        }

        /// <summary>
        /// Forwards a mute change to the matching strip on the main thread.
        /// </summary>
        private void OnMuteChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            foreach (BusStripView strip in this.BusGrid.Children)
            {
                if (strip.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => strip.OnMuteUpdated(e.Value));
                    return;
                }
            }
        }

        /// <summary>
        /// Forwards a solo change to the matching strip on the main thread.
        /// </summary>
        private void OnSoloChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            foreach (BusStripView strip in this.BusGrid.Children)
            {
                if (strip.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => strip.OnSoloUpdated(e.Value));
                    return;
                }
            }
        }

        /// <summary>
        /// The event data is not used, because UpdateBusArms re-reads every arm and recordable
        /// state itself.
        /// </summary>
        private void OnRecordableChange(object sender, UnitSettingsModel.EightSeriesRecordableTracks e)
        {
            MainThread.BeginInvokeOnMainThread(() => UpdateBusArms());
        }
        /// <summary>
        /// Same as OnRecordableChange: every arm change redraws all four armed buses on the main
        /// thread.
        /// </summary>
        private void OnArmChange(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() => UpdateBusArms());
        }

        /// <summary>
        /// A main-meter frame turns the arm colour only when its bus is both armed and recordable;
        /// for example, armed but not recordable leaves it the general background colour. The four
        /// strips get both flags plus their IsOutput value and decide their own display.
        /// </summary>
        private void UpdateBusArms()
        {
            this.LeftFrame.BackgroundColor = (this._isLeftArmed && this._isLeftRecordable) ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
            this.RightFrame.BackgroundColor = (this._isRightArmed && this._isRightRecordable) ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
            Bus1.OnArmRecordableUpdated(this._isOneArmed, this._isOneRecordable, Bus1.IsOutput);
            Bus2.OnArmRecordableUpdated(this._isTwoArmed, this._isTwoRecordable, Bus2.IsOutput);
            BusL.OnArmRecordableUpdated(this._isLeftArmed, this._isLeftRecordable, BusL.IsOutput);
            BusR.OnArmRecordableUpdated(this._isRightArmed, this._isRightRecordable, BusR.IsOutput);
        }

        /// <summary>
        /// Notifies parent that the user should be alerted when arming is not possible.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Args for the event.</param>
        private void OnShowCantArmAlert(object sender, EventArgs e)
        {
            // The null-conditional call means an alert with no subscriber is simply dropped.
            this.ShowCantArmAlert?.Invoke(this, e);
        }

        /// <summary>
        /// Handles an empty snapshot first: both main meters and every visible strip meter are
        /// cleared, then it returns.
        /// </summary>
        private void UpdateMeters()
        {
            try
            {
                if (_meterData.ChannelMeters.Length == 0)
                {
                    LeftMeter.Clear();
                    RightMeter.Clear();

                    for (int i = 0; i < BusGrid.Children.Count; i++)
                    {
                        if (i < this.BusGrid.Children.Count)
                        {
                            if ((this.BusGrid.Children[i] as BusStripView) is BusStripView view)
                            {
                                if (view.IsVisible)
                                {
                                    view.Meter.Clear();
                                }
                            }
                        }
                    }

                    return;
                }

                // The main meters are updated only when there are more than two entries, from
                // entries 0 and 1; with exactly one or two entries they keep their previous
                // reading.
                if (this._meterData.ChannelMeters.Length > 2)
                {
                    this.LeftMeter.Update(this._meterData.ChannelMeters[0]);
                    this.RightMeter.Update(this._meterData.ChannelMeters[1]);
                }

                // The loop count comes from the snapshot length, capped at the grid's child count,
                // so with 8 entries only the first 8 children are considered. The value each
                // visible strip shows is read from _viewModel.ChannelMeters, indexed by the
                // strip's channel cast to byte, not from _meterData. Hidden strips are skipped.
                for (int x = 0; x < this._meterData.ChannelMeters.Length; x++)
                {
                    if (x < this.BusGrid.Children.Count)
                    {
                        if ((this.BusGrid.Children[x] as BusStripView) is BusStripView strip)
                        {
                            if (strip.IsVisible)
                            {
                                var info = _viewModel.ChannelMeters[(byte)strip.Channel];
                                strip.Meter.Update(info);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is reported to App Center Crashes and swallowed, so a failure
                // skips the rest of this redraw without reaching the MeterUpdates caller.
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Public and repeatable: strips already in StripViewList are not added again, and strips
        /// removed from the grid are not removed from the list.
        /// </summary>
        public void GenerateStripViewList()
        {
            foreach (BusStripView strip in this.BusGrid.Children)
            {
                if (!StripViewList.Contains(strip))
                {
                    StripViewList.Add(strip);
                }
            }
        }

        /// <summary>
        /// Records the last value passed to SetBusFadersUsable; the constructor sets it to true.
        /// </summary>
        public bool BusFadersToggled { get; private set; }

        /// <summary>
        /// The BusL and BusR faders are always made unusable, whatever enabled is. The flag is then
        /// applied to every numbered strip whose IsOutput is false, and to each main meter that is
        /// not an output fader.
        /// </summary>
        public void SetBusFadersUsable(bool enabled)
        {
            this.BusL.SetFaderUsable(false);
            this.BusR.SetFaderUsable(false);

            BusFadersToggled = enabled;
            List<BusStripView> children = new List<BusStripView>();

            if (!this.Bus1.IsOutput)
            {
                children.Add(this.Bus1);
            }
            if (!this.Bus2.IsOutput)
            {
                children.Add(this.Bus2);
            }
            if (!this.Bus3.IsOutput)
            {
                children.Add(this.Bus3);
            }
            if (!this.Bus4.IsOutput)
            {
                children.Add(this.Bus4);
            }
            if (!this.Bus5.IsOutput)
            {
                children.Add(this.Bus5);
            }
            if (!this.Bus6.IsOutput)
            {
                children.Add(this.Bus6);
            }
            if (!this.Bus7.IsOutput)
            {
                children.Add(this.Bus7);
            }
            if (!this.Bus8.IsOutput)
            {
                children.Add(this.Bus8);
            }
            if (!this.Bus9.IsOutput)
            {
                children.Add(this.Bus9);
            }
            if (!this.Bus10.IsOutput)
            {
                children.Add(this.Bus10);
            }
            if (!this.Bus11.IsOutput)
            {
                children.Add(this.Bus11);
            }
            if (!this.Bus12.IsOutput)
            {
                children.Add(this.Bus12);
            }

            foreach (BusStripView view in children)
            {
                view.SetFaderUsable(enabled);
            }

            if (!this.LeftMeter.IsOutputFader)
            {
                this.LeftMeter.SetFaderUsable(enabled);
            }

            if (!this.RightMeter.IsOutputFader)
            {
                this.RightMeter.SetFaderUsable(enabled);
            }
        }

        /// <summary>
        /// Records the last value passed to SetOutputFadersUsable; the constructor sets it to true.
        /// </summary>
        public bool OutputFadersToggled { get; private set; }

        /// <summary>
        /// Mirrors SetBusFadersUsable for outputs: only numbered strips with IsOutput true and main
        /// meters that are output faders change, and BusL and BusR are left untouched.
        /// </summary>
        public void SetOutputFadersUsable(bool enabled)
        {
            this.OutputFadersToggled = enabled;
            List<BusStripView> children = new List<BusStripView>();

            if (this.Bus1.IsOutput == true)
            {
                children.Add(this.Bus1);
            }
            if (this.Bus2.IsOutput == true)
            {
                children.Add(this.Bus2);
            }
            if (this.Bus3.IsOutput == true)
            {
                children.Add(this.Bus3);
            }
            if (this.Bus4.IsOutput == true)
            {
                children.Add(this.Bus4);
            }
            if (this.Bus5.IsOutput == true)
            {
                children.Add(this.Bus5);
            }
            if (this.Bus6.IsOutput == true)
            {
                children.Add(this.Bus6);
            }
            if (this.Bus7.IsOutput == true)
            {
                children.Add(this.Bus7);
            }
            if (this.Bus8.IsOutput == true)
            {
                children.Add(this.Bus8);
            }
            if (this.Bus9.IsOutput == true)
            {
                children.Add(this.Bus9);
            }
            if (this.Bus10.IsOutput == true)
            {
                children.Add(this.Bus10);
            }
            if (this.Bus11.IsOutput == true)
            {
                children.Add(this.Bus11);
            }
            if (this.Bus12.IsOutput == true)
            {
                children.Add(this.Bus12);
            }

            foreach (BusStripView view in children)
            {
                view.SetFaderUsable(enabled);
            }

            if (this.LeftMeter.IsOutputFader)
            {
                this.LeftMeter.SetFaderUsable(enabled);
            }

            if (this.RightMeter.IsOutputFader)
            {
                this.RightMeter.SetFaderUsable(enabled);
            }
        }
        #endregion
    }
}
