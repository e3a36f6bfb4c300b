/*
 * Shows one mixer channel as a mobile strip: a meter with a fader, an arm button and a mute
 * indicator. The constructor hooks the meter's fader, readout, touch, tap and swipe events to
 * handlers. Those handlers re-raise user actions as ChannelEventArg events (mute, arm, fader
 * level) or as settings and swipe events for subscribers. Solo, arm, mute, on/off and recordable
 * state are not stored here; they are read live from the LinkedStateManager singleton whenever the
 * externally called update methods repaint colours and visibility. The _faderTouched flag
 * suppresses settings taps during fader use, and _channelTrackName keeps the name restored after a
 * temporary fader readout.
 */
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelStripViewMobile : ContentView
    {
        #region properties
        /// <summary>
        /// Returns the singleton on every access; UpdateButtons uses this property, while other
        /// members reach LinkedStateManager.Instance directly.
        /// </summary>
        public LinkedStateManager LinkedStateManager
        {
            get { return LinkedStateManager.Instance; }
        }

        /// <summary>
        /// Text shown as the strip's name; ChangeFaderReadout overwrites it temporarily with a
        /// fader readout, and RevertFaderReadout puts back the name from SetTrackName.
        /// </summary>
        public static readonly BindableProperty TrackNameProperty =
           BindableProperty.Create(
               propertyName: "TrackName",
               returnType: typeof(string),
               declaringType: typeof(ChannelStripView),
               defaultValue: "Track Name",
               defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty ChannelNameProperty =
            BindableProperty.Create(
                propertyName: "ChannelName",
                returnType: typeof(string),
                declaringType: typeof(ChannelStripViewMobile),
                defaultValue: string.Empty,
                defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty HasPreFadeLimiterIndicatorProperty =
            BindableProperty.Create(
                propertyName: "HasPreFadeLimiterIndicator",
                returnType: typeof(bool),
                declaringType: typeof(CustomControls.Meter),
                defaultValue: true,
                defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Read in OnSizeAllocated to pull the meter up by 15 units when numbers and line are
        /// drawn.
        /// </summary>
        public static readonly BindableProperty DrawNumbersAndLineProperty =
            BindableProperty.Create(
                propertyName: "DrawNumbersAndLine",
                returnType: typeof(bool),
                declaringType: typeof(CustomControls.Meter),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay);

        public ChannelStripViewMobile()
        {
            InitializeComponent();
            // Runs before Channel is assigned, so the first colours come from Channel's default
            // value; UpdateOnOff ignores its argument and just calls UpdateButtons.
            UpdateOnOff(ChannelOn);
            // Makes the bindings inside OuterFrame resolve against this view's properties such as
            // TrackName.
            OuterFrame.BindingContext = this;
            ArmBtn.Pressed += ArmPressed;
            ArmBtn.Released += ArmReleased;
            _meter.FaderMoved += FaderMovedFromMeter;
            _meter.UpdateFaderReadout += ChangeFaderReadout;
            _meter.RevertFaderReadout += RevertFaderReadout;
            _meter.FaderTouched += FaderTouched;
            // On iOS a tap anywhere on OuterGrid opens settings and swipes are not forwarded;
            // elsewhere the meter itself reports taps and up/down swipes.
            if (Device.RuntimePlatform == Device.iOS)
            {
                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += ChannelSettings_Tapped;
                OuterGrid.GestureRecognizers.Add(tapGesture);
            }
            else
            {
                _meter.Tapped += ChannelSettings_Tapped;
                _meter.SwipedDown += Meter_SwipedDown;
                _meter.SwipedUp += Meter_SwipedUp;
            }
            // Dynamic font sizing is off unless a caller sets AllowDynamicFontSize after
            // construction; it only takes effect on the next size allocation.
            AllowDynamicFontSize = false;
        }

        public bool AllowDynamicFontSize { get; set; }

        /// <summary>
        /// Re-raises the swipe with this strip as sender and new arguments, so subscribers never
        /// see the meter's original event data.
        /// </summary>
        private void Meter_SwipedDown(object sender, SwipedEventArgs e)
        {
            SwipedDown?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Down));
        }

        private void Meter_SwipedUp(object sender, SwipedEventArgs e)
        {
            SwipedUp?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Up));
        }

        public bool ArmEnabled { get; set; } = true;

        /// <summary>
        /// Runs on every layout pass: the meter gets half the strip's width, e.g. a width of 200
        /// gives a meter WidthRequest of 100.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            
            Meter.WidthRequest = width / 2;
            if (DrawNumbersAndLine)
            {
                _meter.Margin = new Thickness(0, -15, 0, 0);    
            }
            
            // The threshold is strict: a height of 28 selects Micro fonts and the small name,
            // while 29 selects Small fonts and the full name.
            if (AllowDynamicFontSize)
            {
                if (height < 29)
                {
                    MuteLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                    ArmBtn.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Button));
                    _meter.DrawSmallName = true;
                }
                else
                {
                    MuteLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    ArmBtn.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button));
                    _meter.DrawSmallName = false;
                }
            }
        }

        public string TrackName
        {
            get { return (string) GetValue(TrackNameProperty); }
            set { SetValue(TrackNameProperty, value); }
        }

        public string ChannelName
        {
            get { return (string) GetValue(ChannelNameProperty); }
            set { SetValue(ChannelNameProperty, value); }
        }

        public bool HasPreFadeLimiterIndicator
        {
            get { return (bool) GetValue(HasPreFadeLimiterIndicatorProperty); }
            set { SetValue(HasPreFadeLimiterIndicatorProperty, value); }
        }

        public bool DrawNumbersAndLine
        {
            get { return (bool) GetValue(DrawNumbersAndLineProperty); }
            set { SetValue(DrawNumbersAndLineProperty, value); }
        }

        public void SetFaderUsable(bool enabled)
        {
            _meter.SetFaderUsable(enabled);
        }

        public bool IsLeft { get; set; }

        public bool IsRight { get; set; }

        public CustomControls.MeterMobile Meter
        {
            get { return _meter; }
        }

        #endregion
        #region private

        private const string OFF_INDICATION = " : Off";
        /// <summary>
        /// Last name passed to SetTrackName; it stays null until SetTrackName gets a non-null name.
        /// </summary>
        private string _channelTrackName;
        #endregion

        public System.EventHandler<SwipedEventArgs> SwipedUp;

        public System.EventHandler<SwipedEventArgs> SwipedDown;

        #region Local Fields
        public bool MuteEnabled { get; set; }

        public EightSeriesSignals Channel { get; set; }
        /// <summary>
        /// Evaluated on each access against the shared channel settings model, so it always
        /// reflects current state for Channel.
        /// </summary>
        public bool Soloing
        {
            get
            {
                return LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetSolo(Channel) == true;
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

        /// <summary>
        /// True when GetOnOff returns false for Channel; the mute and arm handlers do nothing while
        /// this is false.
        /// </summary>
        public bool ChannelOn
        {
            get
            {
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

        public int ChannelNumber { get; set; }
        #endregion

        #region Event handlers
        public System.EventHandler<ChannelEventArg> ChannelEditRequested;
        public event System.EventHandler ShowSettings;
        public event System.EventHandler ShowCantArmAlert;

        /// <summary>
        /// Set by the meter's FaderTouched event and cleared when the touch ends.
        /// </summary>
        private bool _faderTouched;
        /// <summary>
        /// Ignores taps while the fader is held, so dragging the fader does not also open the
        /// settings view.
        /// </summary>
        void ChannelSettings_Tapped(object sender, System.EventArgs args)
        {
            if (_faderTouched)
            {
                return;
            }
            ShowSettings(this, args);
        }
        public event System.EventHandler HideSettings;
        public void OnSettingsHide(object sender, System.EventArgs args)
        {
            HideSettings(this, args);
        }

        /// <summary>
        /// With mute enabled and the channel on, a press raises a mute event with true and
        /// MuteReleased raises false, giving a press-and-release pair. With mute disabled, a press
        /// asks for a channel edit instead.
        /// </summary>
        public void MutePressed(object sender, System.EventArgs args)
        {
            if (MuteEnabled)
            {
                if (ChannelOn)
                {
                    MuteStatusChangedFromApp?.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, true, 0, 0, false, false));
                }
            }
            else
            {
                ChannelEditRequested?.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, true, 0, 0, false, false));
            }
        }
        public void MuteReleased(object sender, System.EventArgs args)
        {
            if (MuteEnabled && ChannelOn) MuteStatusChangedFromApp?.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, 0, false, false));
        }
        public void ArmReleased(object sender, System.EventArgs args)
        {
            if (ArmEnabled && ChannelOn) ArmStatusChangedFromApp?.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, 0, false, false));
        }
        /// <summary>
        /// Arm works as a press/release pair like mute. If the channel is not recordable, the press
        /// shows an alert instead, but the release still raises false.
        /// </summary>
        public void ArmPressed(object sender, System.EventArgs args)
        {
            if (ArmEnabled && ChannelOn)
            {
                if (Recordable)
                {
                    ArmStatusChangedFromApp?.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, true, 0, 0, false, false));
                }
                else
                {
                    ShowCantArmAlert?.Invoke(this, new System.EventArgs());
                }
            }
        }

        /// <summary>
        /// Passes the raw ushort fader position as the value argument of ChannelEventArg, with the
        /// on/off flag false.
        /// </summary>
        public void FaderMovedFromMeter(object sender, ushort value)
        {
            FaderLevelChangedFromApp?.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, value, false, false));
        }

        /// <summary>
        /// Readouts are shown only when DisplayFaderGainUpdates is set. Both this view and the
        /// meter receive the text so the two displays stay the same.
        /// </summary>
        public void ChangeFaderReadout(object sender, string value)
        {
            if (LinkedStateManager.Instance.ChannelsViewModel.DisplayFaderGainUpdates)
            {
                TrackName = value;
                _meter.TrackName = value;
            }
        }


        /// <summary>
        /// Restores the stored name on both views; before any SetTrackName call this writes null.
        /// </summary>
        public void RevertFaderReadout(object sender, System.EventArgs e)
        {
            TrackName = _channelTrackName;
            _meter.TrackName = TrackName;
        }

        private void FaderTouched(object sender, bool touched)
        {
            _faderTouched = touched;
        }

        public event System.EventHandler<ChannelEventArg> MuteStatusChangedFromApp;
        public event System.EventHandler<ChannelEventArg> ArmStatusChangedFromApp;
        public event System.EventHandler<ChannelEventArg> FaderLevelChangedFromApp;


        #endregion
        #region Externally called handlers

        /// <summary>
        /// Border highlighting only applies to channels whose byte value is below 32; a channel of
        /// value 40 stays transparent even when solo is on.
        /// </summary>
        public void OnSoloUpdated(bool onOff)
        {
            if (onOff && (byte)Channel < 32)
            {
                OuterFrame.BorderColor = Color.White;
            }
            else
            {
                OuterFrame.BorderColor = Color.Transparent;
            }
        }
        public void OnArmUpdated(bool onOff)
        {
            UpdateButtons();
        }
        /// <summary>
        /// Ignores onOff and rereads Muted from the settings model to decide visibility.
        /// </summary>
        public void OnMuteUpdated(bool onOff)
        {
            if (Muted)
            {
                channelMuteSetting.IsVisible = true;
            }
            else
            {
                channelMuteSetting.IsVisible = false;
            }
        }
        internal void UpdateOnOff(bool on)
        {
            UpdateButtons();
        }

        public void FaderUpdated(float FaderValue, bool localUpdate)
        {
            _meter.faderValueChanged(FaderValue, localUpdate);
        }
        /// <summary>
        /// A null name is ignored, so the current name and restore value stay as they were.
        /// </summary>
        internal void SetTrackName(string name)
        {
            if (name != null)
            {
                TrackName = name;
                _channelTrackName = name;
                _meter.TrackName = _channelTrackName;
            }
        }

        internal void UpdateRecordable(bool onOff)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Shared repaint used by arm, on/off and recordable updates. Channels below 32 get their
        /// arm text colour from the linked state and a white border when soloing (ignoring linked
        /// state); higher channels keep their current text and border. The background is then
        /// chosen from on/off, recordable and armed.
        /// </summary>
        public void UpdateButtons()
        {
            if ((byte)Channel < 32)
            {
                if (LinkedStateManager != null)
                {
                    ArmBtn.TextColor = LinkedStateManager.IsLinkedAndEven_unknown(Channel) ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;
                    bool soloing = LinkedStateManager.GetSolo_ignoreLinkedState(Channel);
                    OuterFrame.BorderColor = (soloing ? Color.White : Color.Transparent);
                }
            }
            if (ChannelOn)
            {
                // Both conditions are needed: a recordable but unarmed channel, or an armed but
                // non-recordable one, gets the general button colour.
                ArmBtn.BackgroundColor = (Recordable && Armed) ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
            }
            else
            {
                ArmBtn.BackgroundColor = Art.ChannelOffBackgroundColor;
            }
        }
        #endregion
    }
}
