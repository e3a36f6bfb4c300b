/*
 * Shows one mobile channel strip and links its meter, buttons and gestures to the app's shared
 * channel state. The constructor subscribes to the wrapped meter so that fader moves, readout
 * text, touches and swipes are passed on as this view's own events. Mute and arm presses are
 * checked against the enable flags, on/off state and recordability before they become channel
 * events. Notifications from the network restyle the frame and the arm button by reading state
 * live from the LinkedStateManager singleton, keyed by Channel. The fields _channelTrackName and
 * _faderTouched connect the readout and tap handlers.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Utilities;
using System;
using SuperWingman.Models;
using System.Timers;
using SuperWingman.Graphics;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelStripView16Mobile : ContentView
    {
        #region Bindable Properties

        /// <summary>
        /// Text shown as the track label, one-way bound. ChangeFaderReadout replaces it with gain
        /// text for a while, and RevertFaderReadout puts it back.
        /// </summary>
        public static readonly BindableProperty TrackNameProperty =
            BindableProperty.Create(
                "TrackName",
                typeof(string),
                typeof(ChannelStripView),
                "Track Name",
                BindingMode.OneWay,
                null);

        /// <summary>
        /// Channel label, empty by default. The ChannelName setter trims the value before storing
        /// it.
        /// </summary>
        public static readonly BindableProperty ChannelNameProperty =
            BindableProperty.Create(
                "ChannelName",
                typeof(string),
                typeof(ChannelStripView),
                string.Empty,
                BindingMode.OneWay,
                null);

        /// <summary>
        /// Defaults to true, so the pre-fade limiter indicator is shown unless a binding turns it
        /// off.
        /// </summary>
        public static readonly BindableProperty HasPreFadeLimiterIndicatorProperty =
            BindableProperty.Create(
                "HasPreFadeLimiterIndicator",
                typeof(bool),
                typeof(CustomControls.Meter),
                true,
                BindingMode.OneWay,
                null);

        /// <summary>
        /// Defaults to false. When it is true, OnSizeAllocated moves the meter up by 13 units to
        /// make room for the numbers and line.
        /// </summary>
        public static readonly BindableProperty DrawNumbersAndLineProperty =
            BindableProperty.Create(
                "DrawNumbersAndLine",
                typeof(bool),
                typeof(CustomControls.Meter),
                false,
                BindingMode.OneWay,
                null);

        #endregion


        #region "Constants"

        /// <summary>
        /// Set by the meter's FaderTouched event. While it is true, ChannelSettings_Tapped returns
        /// early, so dragging the fader does not also open settings.
        /// </summary>
        private bool _faderTouched = false;

        private const string OFF_INDICATION = " : Off";

        #endregion


        #region "iVars"

        /// <summary>
        /// The last name given to SetTrackName. RevertFaderReadout restores it after gain text has
        /// overwritten TrackName.
        /// </summary>
        private string _channelTrackName;

        #endregion


        #region "Properties"

        /// <summary>
        /// Returns the shared singleton, so every strip reads the same linked and solo state.
        /// </summary>
        public SuperWingman.Utilities.LinkedStateManager LinkedStateManager
        {
            get { return LinkedStateManager.Instance; }
        }

        /// <summary>
        /// Starts as true. When it is false, ArmPressed and ArmReleased do nothing.
        /// </summary>
        public bool ArmEnabled
        {
            get;
            set;
        } = true;


        #endregion


        /// <summary>
        /// InitializeComponent must run first because OuterFrame, ArmBtn and _meter only exist
        /// after it. Binding OuterFrame to this view lets the XAML resolve TrackName and the other
        /// properties here.
        /// </summary>
        public ChannelStripView16Mobile()
        {
            InitializeComponent();

            OuterFrame.BindingContext = this;

            ArmBtn.Pressed += ArmPressed;
            ArmBtn.Released += ArmReleased;

            _meter.FaderMoved += FaderMovedFromMeter;
            _meter.UpdateFaderReadout += ChangeFaderReadout;
            _meter.RevertFaderReadout += RevertFaderReadout;
            _meter.FaderTouched += FaderTouched;

            // For some reason the tap recognizer only works on iOS if it's on the
            // grid beneath the meter. Doesn't work on Android. Android can use it
            // on the entire meter object.
            if (Device.RuntimePlatform == Device.iOS)
            {
                var tap = new TapGestureRecognizer();
                tap.Tapped += ChannelSettings_Tapped;
                OuterGrid.GestureRecognizers.Add(tap);
            }
            else
            {
                // Swipes are only forwarded on the non-iOS path, so this view only relays SwipedUp
                // and SwipedDown from meters on those platforms.
                _meter.Tapped += ChannelSettings_Tapped;
                _meter.SwipedDown += Meter_SwipedDown;
                _meter.SwipedUp += Meter_SwipedUp;
            }
        }

        /// <summary>
        /// These are public delegate fields, not events. The handlers below raise them with this
        /// view as the sender and new args that carry only the direction.
        /// </summary>
        public System.EventHandler<SwipedEventArgs> SwipedUp;
        public System.EventHandler<SwipedEventArgs> SwipedDown;

        private void Meter_SwipedDown(object sender, SwipedEventArgs e)
        {
            SwipedDown?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Down));
        }

        private void Meter_SwipedUp(object sender, SwipedEventArgs e)
        {
            SwipedUp?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Up));
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The meter takes half the allocated width, so a strip 120 wide gives a meter 60 wide.
            // This runs on every layout pass.
            Meter.WidthRequest = width /2;

            if (DrawNumbersAndLine == true)
            {
                // The margin is only set here and is never cleared, so turning DrawNumbersAndLine
                // off later keeps the offset.
                _meter.Margin = new Thickness(0, -13, 0, 0);
            }
        }

        public string TrackName
        {
            set { SetValue(TrackNameProperty, value); }
            get { return (string)GetValue(TrackNameProperty); }
        }

        public string ChannelName
        {
            // Trim is called on the value, so the value must not be null. For example, " Kick " is
            // stored as "Kick".
            set { SetValue(ChannelNameProperty, value.Trim()); }
            get { return (string)GetValue(ChannelNameProperty); }
        }

        public bool HasPreFadeLimiterIndicator
        {
            set { SetValue(HasPreFadeLimiterIndicatorProperty, value); }
            get { return (bool)GetValue(HasPreFadeLimiterIndicatorProperty); }
        }

        public bool DrawNumbersAndLine
        {
            set { SetValue(DrawNumbersAndLineProperty, value); }
            get { return (bool)GetValue(DrawNumbersAndLineProperty); }
        }

        public void SetFaderUsable(bool enabled)
        {
            _meter.SetFaderUsable(enabled);
        }

        #region "Style"

        public bool IsLeft
        {
            get;
            set;
        }

        public bool IsRight
        {
            get;
            set;
        }

        public CustomControls.Meter16Mobile Meter
        {
            get { return _meter; }
        }

        #endregion


        #region "Model data"

        public bool MuteEnabled
        {
            get;
            set;
        }

        public EightSeriesSignals Channel
        {
            get;
            set;
        }

        /// <summary>
        /// This and the getters below hold no cached state. Each read queries the shared model by
        /// Channel, so Channel must be set before they are used.
        /// </summary>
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
                // The result is the inverse of GetOnOff, so a true from GetOnOff counts as the
                // channel being off here.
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
            get;
            set;
        }

        #endregion

        #region "Settings handling"

        public event EventHandler ShowSettings;

        /// <summary>
        /// Taps open settings only while the fader is not held.
        /// </summary>
        private void ChannelSettings_Tapped(object sender, EventArgs args)
        {
            if (_faderTouched == true)
            {
                return;
            }
            ShowSettings(this, args);
        }

        public event EventHandler HideSettings;

        /// <summary>
        /// Passes the hide request on with this strip as the sender.
        /// </summary>
        public void OnSettingsHide(object sender, EventArgs args)
        {
            HideSettings(this, args);
        }

        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ChannelEditRequested;

        #region "Actual channel buttons"

        /// <summary>
        /// When mute is enabled, a press on a channel that is on sends a mute-down event with true,
        /// and a channel that is off gets nothing. When mute is disabled, the press asks for a
        /// channel edit instead.
        /// </summary>
        public void MutePressed(object sender, EventArgs args)
        {
            if (MuteEnabled == true)
            {
                if (ChannelOn == true)
                {
                    MuteStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true));
                }
            }
            else
            {
                ChannelEditRequested(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true));
            }
        }

        /// <summary>
        /// The release sends false, so the mute action lasts only while the button is held.
        /// </summary>
        public void MuteReleased(object sender, EventArgs args)
        {
            if (MuteEnabled == true && ChannelOn == true)
            {
                MuteStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false));
            }
        }

        /// <summary>
        /// The release sends false even when the press was refused for being non-recordable.
        /// </summary>
        public void ArmReleased(object sender, EventArgs args)
        {
            if (ArmEnabled == true && ChannelOn == true)
            {
                ArmStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false));
            }
        }

        public event EventHandler ShowCantArmAlert;

        /// <summary>
        /// A channel that is not recordable raises ShowCantArmAlert instead of an arm event. The
        /// check only happens when arming is enabled and the channel is on.
        /// </summary>
        public void ArmPressed(object sender, EventArgs args)
        {
            if (ArmEnabled == true && ChannelOn == true)
            {
                if (Recordable == false)
                {
                    ShowCantArmAlert?.Invoke(this, new EventArgs());
                    return;
                }

                ArmStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true));
            }
        }

        public void SoloPressed(object sender, EventArgs args)
        {
            _ = ChannelOn;
        }

        public void SoloReleased(object sender, EventArgs args)
        {
            _ = ChannelOn;
        }

        #endregion


        /// <summary>
        /// Wraps the raw 16-bit fader value as the level in a channel event for Channel. The other
        /// arguments are fixed.
        /// </summary>
        public void FaderMovedFromMeter(object sender, UInt16 value)
        {
            FaderLevelChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, value, false, false));
        }


        /// <summary>
        /// When DisplayFaderGainUpdates is off, the name stays as it is and the gain text is
        /// dropped.
        /// </summary>
        public void ChangeFaderReadout(object sender, string value)
        {
            if (LinkedStateManager.Instance.ChannelsViewModel.DisplayFaderGainUpdates == false)
            {
                return;
            }

            TrackName = value;
            _meter.TrackName = value;
        }

        public void RevertFaderReadout(object sender, EventArgs e)
        {
            // Restores both labels from the saved name, not from the current TrackName, which may
            // still hold gain text.
            TrackName = _channelTrackName;
            _meter.TrackName = _channelTrackName;
        }

        private void FaderTouched(object sender, bool touched)
        {
            _faderTouched = touched;
        }

        #endregion


        #region "Notification events"

        public event EventHandler<ChannelSettingsModel.ChannelEventArg> MuteStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ArmStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> FaderLevelChangedFromApp;

        #endregion


        #region "On notification from network"

        /// <summary>
        /// The white border shows only for channel values below 32. A channel at 40 that is soloing
        /// still gets a transparent border.
        /// </summary>
        public void OnSoloUpdated(bool onOff)
        {
            if (onOff == true && (byte)Channel < 32)
            {
                OuterFrame.BorderColor = Color.White;
                return;
            }

            OuterFrame.BorderColor = Color.Transparent;
        }

        /// <summary>
        /// The flag is ignored. UpdateButtons reads the arm, on and recordable state again from the
        /// shared model.
        /// </summary>
        public void OnArmUpdated(bool onOff)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Visibility follows the live Muted property, not the onOff argument.
        /// </summary>
        public void OnMuteUpdated(bool onOff)
        {
            if (Muted == true)
            {
                channelMuteSetting.IsVisible = true;
                return;
            }

            channelMuteSetting.IsVisible = false;
        }

        public void OnOffUpdated(bool on)
        {
            UpdateButtons();
        }

        #endregion


        #region "Fader updates"

        /// <summary>
        /// Passes the value and the local-update flag straight to the meter.
        /// </summary>
        public void FaderUpdated(float FaderValue, bool localUpdate)
        {
            _meter.faderValueChanged(FaderValue, localUpdate);
        }

        #endregion


        #region "Track name handling"

        /// <summary>
        /// A null name is ignored, so the previous label and the saved name stay. Otherwise the
        /// displayed name, the saved name and the meter label are all updated together.
        /// </summary>
        internal void SetTrackName(string name)
        {
            if (name == null)
            {
                return;
            }

            TrackName = name;
            _channelTrackName = name;
            _meter.TrackName = _channelTrackName;
        }

        #endregion


        #region "Status updates"

        internal void UpdateRecordable(bool onOff)
        {
            UpdateButtons();
        }

        /// <summary>
        /// For channel values below 32, the arm text dims when IsLinkedAndEven_unknown is true, and
        /// the border shows solo state without regard to linking. The background then uses the
        /// armed colour only when the channel is on, recordable and armed. A channel that is off
        /// gets the off background whatever its arm state.
        /// </summary>
        public void UpdateButtons()
        {
            if ((byte)Channel < 32 && LinkedStateManager != null)
            {
                ArmBtn.TextColor = LinkedStateManager.IsLinkedAndEven_unknown(Channel) ? Art.ChannelOffTextColor : Art.ChannelOnTextColor;

                bool soloing = LinkedStateManager.GetSolo_ignoreLinkedState(Channel);
                OuterFrame.BorderColor = soloing == true ? Color.White : Color.Transparent;
            }

            if (ChannelOn == true)
            {
                ArmBtn.BackgroundColor = (Recordable == true && Armed == true) ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;
            }
            else
            {
                ArmBtn.BackgroundColor = Art.ChannelOffBackgroundColor;
            }
        }



        #endregion
    }
}
