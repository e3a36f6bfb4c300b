/*
 * Shows one console channel strip: channel name, track name, channel/settings/arm/mute buttons and
 * an embedded Meter with fader and trim. User input goes out as ChannelEventArg events. Button
 * presses and the meter's fader and trim moves are turned into these events for outside handlers.
 * Changes coming back in arrive through the On…Updated, FaderUpdated, TrimUpdated and SetTrackName
 * calls. These either forward to the meter or redraw through UpdateButtons. Solo, mute, arm,
 * on/off and recordable state are not cached here; they are read from LinkedStateManager.Instance
 * for the current Channel on each access, so ConfigureChannel should set Channel before state is
 * shown or events are raised.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Models;
using SuperWingman.Utilities;
using SuperWingman.Graphics;
using SuperWingman.CustomControls;
using static SuperWingman.Utilities.LinkedStateManager;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelStripView : ContentView
    {
        /// <summary>
        /// Last non-null name given to SetTrackName; RevertFaderReadout copies it back into
        /// TrackName, so it is null until SetTrackName has been called with a name.
        /// </summary>
        private string _cacheTrackName;
        private bool _in12ChannelView;

        /// <summary>
        /// Suffix that UpdateButtons adds to ChannelName while the channel is off and removes when
        /// it is on, e.g. "Ch 3" becomes "Ch 3 : Off".
        /// </summary>
        const string OFF_INDICATION = " : Off";
 
        /// <summary>
        /// A public delegate field rather than an event; ChannelPressed invokes it directly, so a
        /// handler must be attached before the channel button can be pressed.
        /// </summary>
        public EventHandler<ChannelSettingsModel.ChannelEventArg> ChannelEditRequested;

        /// <summary>
        /// When false, the arm press and release handlers raise nothing; MuteEnabled does the same
        /// for mute.
        /// </summary>
        public bool ArmEnabled { get; set; } = true;
        public bool MuteEnabled { get; set; } = true;

        public ChannelStripView()
        {

            // Must run first because it creates the named elements (ArmBtn, MuteBtn, _meter and
            // the rest) that the following lines use.
            InitializeComponent();

            // Draws the initial colours; Channel has not been configured yet, so this reflects the
            // enum's default channel.
            UpdateOnOff(ChannelOn);

            // Lets XAML bindings inside the frame resolve TrackName and ChannelName against this
            // view.
            OuterFrame.BindingContext = this;

            ArmBtn.Pressed += ArmPressed;
            ArmBtn.Released += ArmReleased;
            MuteBtn.Pressed += MutePressed;

            // Meter gestures are forwarded through the handlers below, which add this strip's
            // Channel before raising the outward events.
            _meter.FaderMoved += FaderMovedFromMeter;
            _meter.UpdateFaderReadout += ChangeFaderReadout;
            _meter.RevertFaderReadout += RevertFaderReadout;
            _meter.TrimMoved += TrimMovedFromMeter;
        }

        public bool In12ChannelView {
            get {
                return _in12ChannelView;
            }
            set {
                // The meter is kept in step so both use the same layout mode.
                _in12ChannelView = value;
                Meter.In12ChannelView = value;
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Gives the meter half of the allocated width on every layout pass, e.g. a strip 120
            // wide gets a 60-wide meter.
            this.Meter.WidthRequest = width / 2;
        }

        /// <summary>
        /// Two-way bindable track name, defaulting to "Track Name" until SetTrackName runs.
        /// </summary>
        public static readonly BindableProperty TrackNameProperty =
            BindableProperty.Create("TrackName", typeof(string), typeof(ChannelStripView), "Track Name", BindingMode.TwoWay, null, null);
        public string TrackName {
            get => (string)GetValue(TrackNameProperty);
            set => SetValue(TrackNameProperty, value);
        }

        /// <summary>
        /// Starts empty; ConfigureChannel sets it to "Ch n" and UpdateButtons adds or strips the
        /// off suffix.
        /// </summary>
        public static readonly BindableProperty ChannelNameProperty =
            BindableProperty.Create("ChannelName", typeof(string), typeof(ChannelStripView), string.Empty, BindingMode.TwoWay, null, null);
        public string ChannelName {
            get => (string)GetValue(ChannelNameProperty);
            set => SetValue(ChannelNameProperty, value);
        }

        public void SetFaderUsable(bool enabled)
        {
            _meter.SetFaderUsable(enabled);
        }

        public void SetChannelMuteHidden(bool hidden)
        {
            if (hidden) {
                // With mute hidden, the arm button spans both grid columns to fill the space;
                // showing mute puts it back to one column.
                ArmBtn.SetValue(Grid.ColumnSpanProperty, 2);
                MuteBtn.IsVisible = false;
            }
            else {
                ArmBtn.SetValue(Grid.ColumnSpanProperty, 1);
                MuteBtn.IsVisible = true;
            }
        }

        public void SetTrimUsable(bool enabled)
        {
            _meter.SetTrimUsable(enabled);
        }

        public SuperWingman.CustomControls.Meter Meter {
            get {
                return this._meter;
            }
        }

        /// <summary>
        /// Identifies the console signal this strip represents; every state getter and outgoing
        /// event uses it.
        /// </summary>
        public EightSeriesSignals Channel { get; set; }

        public bool Soloing
        {
            get
            {
                return LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetSolo(Channel);
            }
        }

        public bool Armed
        {
            get
            {
                return LinkedStateManager.Instance.GetArmed(Channel);
            }
        }

        public bool Muted
        {
            get
            {
                return LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetMute(Channel);
            }
        }

        public bool ChannelOn
        {
            get
            {
                // This parameter is inverted... use string "gtrimchansv <n> 1" on the 8 series console to figure this out.
                return !LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetOnOff(Channel);
            }
        }

        public bool Recordable
        {
            get
            {
                return LinkedStateManager.Instance.ChannelsViewModel.GetRecordable(Channel);
            }
        }

        public int ChannelNumber
        {
            // One-based number for display: the enum's underlying value plus one, e.g. 0 gives 1.
            get { return (byte)Channel + 1; }
        }

        public event EventHandler ShowSettings;
        public event EventHandler ShowCantArmAlert;
        public void ConfigureChannel(EightSeriesSignals actualChannel)
        {
            Channel = actualChannel;
            // Resets the label to the plain "Ch n" form, e.g. value 4 gives "Ch 5", which drops
            // any off suffix until the next UpdateButtons.
            this.ChannelName = $"Ch {(byte)actualChannel + 1}";
        }
        public void OnSettingsShow(object sender, System.EventArgs args) {
            // Invoked without a null check, so a ShowSettings handler must be attached before this
            // runs.
            ShowSettings.Invoke(this, args);
        }

        public void MutePressed(object sender, System.EventArgs args)
        {
            // do this to avoid a cycle
            if (MuteEnabled && ChannelOn)
            {
                MuteStatusChangedFromApp?.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true, 0, 0, false, false));
            }
        }
        public void ChannelPressed(object sender, System.EventArgs args)
        {
            // do this to avoid a cycle
            ChannelEditRequested.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true, 0, 0, false, false));
        }

        public void MuteReleased(object sender, System.EventArgs args)
        {
            // do this to avoid a cycle
            if (MuteEnabled && ChannelOn)
            {
                MuteStatusChangedFromApp?.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, 0, false, false));
            }
        }
        public void ArmReleased(object sender, System.EventArgs args)
        {
            // do this to avoid a cycle
            if (ArmEnabled && ChannelOn)
            {
                ArmStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, 0, false, false));
            }
        }
        public void ArmPressed(object sender, System.EventArgs args)
        {
            // do this to avoid a cycle
            if (ArmEnabled && ChannelOn)
            {
                // A non-recordable channel raises the can't-arm alert instead of an arm event and
                // leaves the arm state untouched.
                if (!Recordable)
                {
                    ShowCantArmAlert?.Invoke(this, new EventArgs());
                    return;
                }
                // Invoked without a null check, so an arm handler must be attached whenever arming
                // is enabled.
                ArmStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true, 0, 0, false, false));
            }
        }

        public void FaderMovedFromMeter(object sender, UInt16 value)
        {
            // do this to avoid a cycle
            FaderLevelChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, value, false, false));
        }

        public void TrimMovedFromMeter(object sender, UInt16 value)
        {
            // do this to avoid a cycle
            TrimLevelChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, value, false, false));
        }

        public void ChangeFaderReadout(object sender, string value)
        {
            // The readout label only appears when the view model asks for live fader gain display;
            // otherwise the call is ignored.
            if (LinkedStateManager.Instance.ChannelsViewModel.DisplayFaderGainUpdates)
            {
                FaderValueLabel.IsVisible = true;
                FaderValueLabel.Text = value;
            }
        }

        public void RevertFaderReadout(object sender, EventArgs e)
        {
            // Hides the readout and puts back the cached track name, which is null if SetTrackName
            // never received a name.
            FaderValueLabel.IsVisible = false;
            TrackName = _cacheTrackName;
        }

        public event EventHandler<ChannelSettingsModel.ChannelEventArg> MuteStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ArmStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> FaderLevelChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> TrimLevelChangedFromApp;

        /// <summary>
        /// The solo, arm and mute callbacks ignore their argument and redraw from the state
        /// manager's current values.
        /// </summary>
        public void OnSoloUpdated(bool onOff)
        {
            UpdateButtons();
        }
        public void OnArmUpdated(bool onOff)
        {
            UpdateButtons();
        }
        public void OnMuteUpdated(bool onOff)
        {
            UpdateButtons();
        }

        internal void UpdateOnOff(bool on)
        {
            UpdateButtons();
        }

        public void FaderUpdated(float FaderValue, bool localUpdate)
        {
            // localUpdate is passed through unchanged, so the meter can tell a change it made
            // itself from one reported by the console.
            _meter.faderValueChanged(FaderValue, localUpdate);
        }

        public void TrimUpdated(float TrimValue, bool localUpdate)
        {
            _meter.trimValueChanged(TrimValue, localUpdate);
        }

        public void TrimRangeUpdated(int min, int max)
        {
            _meter.trimRangeUpdated(min, max);
        }

        internal void SetTrackName(string name)
        {
            // A null name is ignored, leaving both TrackName and the cache as they were.
            if (name != null)
            {
                TrackName = name;
                _cacheTrackName = name;
                UpdateButtons();
            }
        }

        internal void UpdateRecordable(bool onOff)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Recomputes all button colours and the off suffix from live state, so it is safe to call
        /// after any change.
        /// </summary>
        public void UpdateButtons()
        {
            LinkedStateManager lsm = LinkedStateManager.Instance;

            if (lsm != null)
            {
                // For a linked pair's even channel, arm and mute text is dimmed whether or not the
                // channel is on.
                bool linkedAndEven = lsm.IsLinkedAndEven_unknown(Channel);
                ArmBtn.TextColor = linkedAndEven ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
                MuteBtn.TextColor = linkedAndEven ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
            }

            if (ChannelOn)
            {
                // Uses the solo lookup that ignores linking, unlike the Soloing property.
                bool solo = lsm.GetSolo_ignoreLinkedState(Channel);
                
                ChannelName = ChannelName.Replace(OFF_INDICATION, "");

                ChannelButton.TextColor = Art.ChannelOnTextColor;
                ChannelButton.BackgroundColor = Muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor;

                // 8 series has no solo button any more
                ChannelSettingsButton.TextColor = Art.ChannelOnTextColor;
                ChannelSettingsButton.BackgroundColor = solo ? Art.ChannelSoloColor : Art.ChannelButtonColor;

                // Right side side has both Arm and Mute buttons
                ArmBtn.BackgroundColor = Armed && Recordable ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
                MuteBtn.BackgroundColor = Muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor;
            }
            else
            {
                // The Contains check keeps the suffix from stacking when UpdateButtons runs
                // repeatedly while the channel is off.
                if (!ChannelName.Contains(OFF_INDICATION))
                {
                    ChannelName += OFF_INDICATION;
                }

                ChannelButton.TextColor = Art.ChannelOffTextColor;
                ChannelButton.BackgroundColor = Art.ChannelOffBackgroundColor;

                // 8 series has no solo button any more
                ChannelSettingsButton.TextColor = Art.ChannelOffTextColor;
                ChannelSettingsButton.BackgroundColor = Art.ChannelOffBackgroundColor;
                
                // Right side side has both Arm and Mute buttons
                ArmBtn.BackgroundColor = Art.ChannelOffBackgroundColor;
                MuteBtn.BackgroundColor = Art.ChannelOffBackgroundColor;
            }
        }
    }
}
