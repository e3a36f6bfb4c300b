/*
 * Shows one bus or output strip on mobile. It wraps a meter control that holds the fader, an
 * arm/mute button and a mute indicator, and it turns user gestures into events for the parent
 * page. SetBusParameters must run before the strip is used, because it supplies the channel, the
 * view model and whether the button arms or mutes. Solo, arm, mute and recordable state is not
 * stored here; it is read on demand from the BusesViewModel of LinkedStateManager.Instance, and
 * UpdateButtons repaints from it whenever the parent reports a change. The displayed track name is
 * cached so that a temporary fader readout from the meter can be undone.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models;
using SuperWingman.ViewModels;
using SuperWingman.Utilities;
using SuperWingman.CustomControls;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Buses {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusStripViewMobile : ContentView {

        /// <summary>
        /// The default text "Channel Name" shows until SetBusParameters assigns the real name.
        /// </summary>
        public static readonly BindableProperty ChannelNameProperty = BindableProperty.Create(
            "ChannelName", typeof(string), typeof(BusStripView), "Channel Name", BindingMode.OneWay);

        public static readonly BindableProperty TrackNameProperty = BindableProperty.Create(
            "TrackName", typeof(string), typeof(BusStripView), "Track Name", BindingMode.OneWay);

        /// <summary>
        /// When this is false, ArmBtnPressed ignores presses entirely, whether the button would arm
        /// or mute.
        /// </summary>
        public bool ArmEnabled { get; set; } = true;

        /// <summary>
        /// These three events carry user actions on this strip to the parent, each with Channel and
        /// the BusOrOutput_asActual signal type.
        /// </summary>
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> FaderLevelChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ArmStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> MuteStatusChangedFromApp;

        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ChannelEditRequested;
        public event EventHandler ShowSettings;

        /// <summary>
        /// Raised instead of arming when the strip is armable but its channel is not currently
        /// recordable.
        /// </summary>
        public event EventHandler ShowCantArmAlert;

        private BusesViewModel _viewModel;
        /// <summary>
        /// Holds the last real track name, which RevertFaderReadout restores after a readout
        /// replaced it.
        /// </summary>
        private string _cacheTrackName;

        public MeterMobile Meter{
            get{
                return _meter;
            }
        }

        public EightSeriesSignals Channel { get; private set; }
        public bool CanBeArmed { get; private set; }

        /// <summary>
        /// This getter and the next three query the singleton's view model on every read rather
        /// than _viewModel, so each returns the latest shared state without this view tracking it.
        /// </summary>
        public bool Soloing {
            get{
                return LinkedStateManager.Instance.BusesViewModel.GetSolo(Channel);
            }
        }

        public bool Armed{
            get{
                return LinkedStateManager.Instance.BusesViewModel.GetBusArmed(Channel);
            }
        }

        public bool Muted {
            get{
                return LinkedStateManager.Instance.BusesViewModel.GetBusMute(Channel);
            }
        }

        public bool Recordable {
            get{
                return LinkedStateManager.Instance.BusesViewModel.GetRecordable(Channel);
            }
        }

        public bool IsOutput { get; private set; } = false;

        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);
            // Heights below 29 switch to Micro fonts and small name drawing: a height of 28 gets
            // Micro, and 29 gets Small.
            if (height < 29) {
                this.MuteLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                this.ArmBtn.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Button));
                this._meter.DrawSmallName = true;
            } else {
                this.MuteLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                this.ArmBtn.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button));
                this._meter.DrawSmallName = false;
            }

            // The meter takes half the allocated width, so a 200-wide strip gives a 100-wide
            // meter.
            this.Meter.WidthRequest = width / 2;
        }

        public BusStripViewMobile() {
            this.InitializeComponent();
            // Only OuterFrame binds to the strip itself, so the ChannelName and TrackName bindings
            // inside it resolve to these properties.
            this.OuterFrame.BindingContext = this;
            this._meter.FaderMoved += new EventHandler<ushort>(FaderMovedFromMeter);
            this._meter.UpdateFaderReadout += new EventHandler<string>(this.ChangeFaderReadout);
            this._meter.RevertFaderReadout += new EventHandler(RevertFaderReadout);
            this.ArmBtn.Pressed += this.ArmBtnPressed;
            // On iOS a tap anywhere on OuterGrid opens settings, while other platforms use the
            // meter's own Tapped event; both paths end in OnSettingsShow.
            if (Device.RuntimePlatform == "iOS") {
                TapGestureRecognizer OnTap = new TapGestureRecognizer();
                OnTap.Tapped += this.OnSettingsShow;
                this.OuterGrid.GestureRecognizers.Add(OnTap);
            } else {
                this._meter.Tapped += this.OnSettingsShow;
            }
        }

        void ChannelButtonPressed(object sender, EventArgs e) {
            this.ChannelEditRequested?.Invoke(this, new ChannelSettingsModel.ChannelEventArg(this.Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
        }

        public string ChannelName {
            get {
                return (string)GetValue(ChannelNameProperty);
            }
            set {
                SetValue(ChannelNameProperty, value);
            }
        }

        public string TrackName {
            get {
                return (string)GetValue(TrackNameProperty);
            }
            set {
                SetValue(TrackNameProperty, value);
            }
        }

        public void SetFaderUsable(bool enabled){
            this._meter.SetFaderUsable(enabled);
        }

        public void SetBusParameters(string channelName, EightSeriesSignals channel, BusesViewModel viewModel, bool canBeArmed, bool isOutput) {
            this._viewModel = viewModel;
            this.Channel = channel;
            this.CanBeArmed = canBeArmed;
            this.ChannelName = channelName;
            this.IsOutput = isOutput;
            this._meter.IsOutputFader = isOutput;
            this._meter.busesViewModel = viewModel;

            // The name is added only when the channel has no entry, so a name already in the
            // shared dictionary is kept.
            if (!_viewModel.BusAndOutputNames.ContainsKey(channel)){
                _viewModel.BusAndOutputNames[channel] = channelName;
            }

            // UpdateButtons runs last because it needs both Channel and _viewModel to be set.
            UpdateButtons();
        }

        public void SetTrackName(string name){
            // A null name leaves everything unchanged, while an empty or whitespace name falls
            // back to the default for Channel, so Channel must already be set.
            if (name != null) {
                if (String.IsNullOrWhiteSpace(name)){
                    name = LinkedStateManager.Instance.BusesViewModel.GetDefaultName(this.Channel);
                }

                TrackName = name;
                _cacheTrackName = name;
                _meter.TrackName = name;
            }
        }

        public void OnMuteUpdated(bool onOff) {
            UpdateButtons();
        }

        public void FaderMovedFromMeter(object sender, ushort value) {
            // The raw ushort position from the meter is passed on as the fader value of the event
            // argument.
            FaderLevelChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, false, 0, value, false, false));
        }

        public void FaderUpdated(float FaderValue, bool localUpdate) {
            _meter.faderValueChanged(FaderValue, localUpdate);
        }

        public void ChangeFaderReadout(object sender, string value) {
            // The readout replaces the shown name only when the setting is on, and _cacheTrackName
            // stays untouched so the revert can restore it.
            if (LinkedStateManager.Instance.ChannelsViewModel.DisplayFaderGainUpdates){
                this.TrackName = value;
                this._meter.TrackName = this.TrackName;
            }
        }

        public void RevertFaderReadout(object sender, EventArgs e){
            this.TrackName = this._cacheTrackName;
            this._meter.TrackName = this.TrackName;
        }

        /// <summary>
        /// The arguments are not used here; UpdateButtons re-reads every state from the view model.
        /// </summary>
        public void OnArmRecordableUpdated(bool armed, bool recordable, bool isOutput) {
            this.UpdateButtons();
        }

        void OnSettingsShow(object sender, EventArgs e) {
            this.ShowSettings(this, e);
        }

        void ArmBtnPressed(object sender, EventArgs e) {
            if (this.ArmEnabled == false){
                return;
            }

            // On an armable strip the button arms; otherwise the same button acts as mute.
            if (this.CanBeArmed) {
                if (!this.Recordable){
                    ShowCantArmAlert?.Invoke(this, new EventArgs());
                    return;
                }

                this.ArmStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(this.Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
            } else {
                this.MutePressed(this, e);
            }
        }

        public void MutePressed(object sender, EventArgs args) {
            MuteStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(this.Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
        }

        public void UpdateButtons() {
            bool linked = false;
            // linked stays false until a view model with a LinkedStateManager is present, for
            // example before SetBusParameters runs.
            if (this._viewModel?.LinkedStateManager != null) {
                linked = this._viewModel.LinkedStateManager.IsLinkedAndEven_busout(this.Channel);
            }

            this.channelMuteSetting.IsVisible = this.Muted;
            // The arm colour needs both armed and recordable, so a channel that is armed but not
            // recordable shows the general button colour.
            this.ArmBtn.BackgroundColor = (this.Armed && this.Recordable ? Graphics.Art.TrackArmButtonColor : Graphics.Art.GeneralButtonBackgroundColor);
            // When IsLinkedAndEven_busout reports true, the button text uses ChannelOffTextColor
            // instead of ChannelOnTextColor.
            this.ArmBtn.TextColor = (linked ? Graphics.Art.ChannelOffTextColor : Graphics.Art.ChannelOnTextColor);
        }
    }
}
