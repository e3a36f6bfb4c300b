/*
 * Turns user input on a single channel strip into events for outside handlers, and repaints the
 * strip from channel state read through LinkedStateManager. Arm presses and Meter16 fader moves
 * arrive through handlers wired in the constructor, while the mute and settings handlers are
 * public methods. Each becomes a ChannelEventArg raised on the mute, arm, fader-level or edit
 * events; the view never writes that state back to the model itself. When state changes, the owner
 * calls the On*Updated, UpdateRecordable or SetTrackName methods, which each end in UpdateButtons
 * to recolor the buttons and add or strip the off suffix on ChannelName. Fader values from outside
 * go the other way, through FaderUpdated into the meter.
 */
using SuperWingman.CustomControls;
using SuperWingman.Models;
using SuperWingman.Utilities;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelStripView16 : ContentView
    {
        /// <summary>
        /// Suffix appended to ChannelName while the channel is off and removed when it is back on,
        /// so a name "Ch 3" reads "Ch 3 : Off".
        /// </summary>
        const string OFF_INDICATION = " : Off";
        // --- Bindable Properties
        private string _trackName;

        public static readonly BindableProperty TrackNameProperty = BindableProperty.Create(
            propertyName: nameof(TrackName),
            returnType: typeof(string),
            declaringType: typeof(ChannelStripView),
            defaultValue: "Track Name",
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty IsEvenProperty = BindableProperty.Create(
            propertyName: nameof(IsEven),
            returnType: typeof(bool),
            declaringType: typeof(Meter),
            defaultValue: true,
            defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ChannelNameProperty = BindableProperty.Create(
            propertyName: nameof(ChannelName),
            returnType: typeof(string),
            declaringType: typeof(ChannelStripView),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

        // --- Public Properties
        public LinkedStateManager LinkedStateManager { get; set; }
        /// <summary>
        /// When false, arm presses and releases raise no events at all.
        /// </summary>
        public bool ArmEnabled { get; set; } = true;

        public ChannelStripView16()
        {
            InitializeComponent();
            // Bindings inside the frame resolve against this view's own properties, such as the
            // bindable ones below.
            OuterFrame.BindingContext = this;

            ArmBtn.Pressed += ArmPressed;
            ArmBtn.Released += ArmReleased;

            // Meter fader moves are forwarded as FaderLevelChangedFromApp, and the readout events
            // show or hide FaderValueLabel.
            _meter.FaderMoved += FaderMovedFromMeter;
            _meter.UpdateFaderReadout += ChangeFaderReadout;
            _meter.RevertFaderReadout += RevertFaderReadout;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The meter gets half of the strip's allocated width, so a strip 120 wide gives a
            // meter 60 wide.
            Meter.WidthRequest = width / 2;
        }

        public string TrackName
        {
            get { return (string)GetValue(TrackNameProperty); }
            set { SetValue(TrackNameProperty, value); }
        }

        public bool IsEven
        {
            get { return (bool)GetValue(IsEvenProperty); }
            set { SetValue(IsEvenProperty, value); }
        }

        public string ChannelName
        {
            get { return (string)GetValue(ChannelNameProperty); }
            set { SetValue(ChannelNameProperty, value); }
        }

        public void SetFaderUsable(bool enabled)
        {
            _meter.SetFaderUsable(enabled);
        }

        public Meter16 Meter { get { return _meter; } }

        public bool MuteEnabled { get; set; }

        public EightSeriesSignals Channel { get; set; }

        /// <summary>
        /// These state getters ask LinkedStateManager.Instance, not the LinkedStateManager
        /// property, so they do not depend on that property being set.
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
        /// <summary>
        /// ChannelOn is the negation of GetOnOff: a true result from GetOnOff reads as the channel
        /// being off here.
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

        public event EventHandler ShowSettings;
        public event EventHandler ShowCantArmAlert;

        /// <summary>
        /// ShowSettings is invoked without a null check, so a handler must be attached before this
        /// runs.
        /// </summary>
        public void OnSettingsShow(object sender, EventArgs args)
        {
            ShowSettings(this, args);
        }

        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ChannelEditRequested;

        // Handles Pressing of the Mute Button
        public void MutePressed(object sender, EventArgs args)
        {
            // With mute disabled, the press requests channel editing instead, and it does so even
            // while the channel is off.
            if (MuteEnabled)
            {
                // If it's a pressed state, emit mute = true event
                if (ChannelOn)
                    MuteStatusChangedFromApp.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, pressed: true));
            }
            else
            {
                ChannelEditRequested.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, pressed: true));
            }
        }

        // Handles releasing the mute button, in case it is a momentary button,
        // this will restore previous state
        public void MuteReleased(object sender, EventArgs args)
        {
            // Pressed false goes out only under the same conditions as the mute press event; with
            // mute disabled the release does nothing.
            if (MuteEnabled && ChannelOn)
                MuteStatusChangedFromApp.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, pressed: false));
        }

        public void ArmReleased(object sender, EventArgs args)
        {
            // Release sends pressed false so a momentary arm press is undone; it fires even when
            // the press was refused as unrecordable.
            if (ArmEnabled && ChannelOn)
                ArmStatusChangedFromApp.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, pressed: false));
        }

        public void ArmPressed(object sender, EventArgs args)
        {
            if (ArmEnabled && ChannelOn)
            {
                // An unrecordable channel raises the alert instead of arming, and no pressed true
                // event is sent.
                if (!Recordable)
                {
                    ShowCantArmAlert?.Invoke(this, new EventArgs());
                    return;
                }
                ArmStatusChangedFromApp.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, pressed: true));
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

        public void FaderMovedFromMeter(object sender, ushort value)
        {
            // The meter's ushort fader value is forwarded with pressed set to false.
            FaderLevelChangedFromApp.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, faderValue: value));
        }

        public void ChangeFaderReadout(object sender, string value)
        {
            // When DisplayFaderGainUpdates is off, the readout text is dropped and the label keeps
            // its current visibility.
            if (LinkedStateManager.Instance.ChannelsViewModel.DisplayFaderGainUpdates)
            {
                FaderValueLabel.IsVisible = true;
                FaderValueLabel.Text = value;
            }
        }

        public void RevertFaderReadout(object sender, EventArgs e)
        {
            FaderValueLabel.IsVisible = false;
            // TrackName is restored from the copy SetTrackName keeps in _trackName; before any
            // SetTrackName call that copy is null.
            TrackName = _trackName;
        }

        public event EventHandler<ChannelSettingsModel.ChannelEventArg> MuteStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> ArmStatusChangedFromApp;
        public event EventHandler<ChannelSettingsModel.ChannelEventArg> FaderLevelChangedFromApp;

        /// <summary>
        /// Each of these notifications redraws every button from the model's current state through
        /// UpdateButtons.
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

        public void OnOffUpdated(bool off)
        {
            UpdateButtons();
        }

        public void FaderUpdated(float FaderValue, bool localUpdate)
        {
            // Passes the value and the localUpdate flag on to the meter, the reverse direction of
            // FaderMovedFromMeter.
            _meter.faderValueChanged(FaderValue, localUpdate);
        }

        internal void SetTrackName(string name)
        {
            // A null name is ignored, leaving both the shown name and its cached copy as they
            // were.
            if (name != null)
            {
                TrackName = name;
                // Caching the name lets RevertFaderReadout put it back after a fader readout.
                _trackName = name;
                UpdateButtons();
            }
        }

        internal void UpdateRecordable(bool onOff)
        {
            UpdateButtons();
        }

        public void UpdateButtons()
        {
            if (LinkedStateManager != null)
            {
                // Arm text takes the off color when IsLinkedAndEven_unknown holds for this
                // channel; this step is skipped until the LinkedStateManager property is set.
                ArmBtn.TextColor = LinkedStateManager.IsLinkedAndEven_unknown(Channel)?Graphics.Art.ChannelOffTextColor:Graphics.Art.ChannelOnTextColor;
            }
            if (ChannelOn)
            {
                // Solo falls back to the shared instance when the property is unset, and uses the
                // variant that ignores linked state, unlike the Soloing getter.
                bool soloing = (LinkedStateManager ?? LinkedStateManager.Instance).GetSolo_ignoreLinkedState(Channel);
                //Remove Off indicator
                ChannelName = ChannelName.Replace(OFF_INDICATION, "");
                ChannelButton.TextColor = Graphics.Art.ChannelOnTextColor;
                ChannelButton.BackgroundColor = Muted ? Graphics.Art.CHANNEL_MUTED_COLOR : Graphics.Art.ChannelButtonColor;
                ChannelSettingsButton.TextColor = Graphics.Art.ChannelOnTextColor;
                ChannelSettingsButton.BackgroundColor = soloing ? Graphics.Art.ChannelSoloColor : Graphics.Art.ChannelButtonColor;
                // The arm color needs both Armed and Recordable, so an armed but unrecordable
                // channel looks unarmed.
                ArmBtn.BackgroundColor = Armed && Recordable ? Graphics.Art.TrackArmButtonColor : Graphics.Art.GeneralButtonBackgroundColor;
                return;
            }
            else
            {
                //Add Off indicator
                if (!ChannelName.Contains(OFF_INDICATION))
                {
                    // The Contains check keeps repeated calls from stacking suffixes. ChannelName
                    // must be non-null in both branches, since Replace and Contains are called on
                    // it.
                    ChannelName = ChannelName + OFF_INDICATION;
                }

                // An off channel ignores mute, solo and arm state and paints all three buttons in
                // the off colors.
                ChannelButton.TextColor = Graphics.Art.ChannelOffTextColor;
                ChannelButton.BackgroundColor = Graphics.Art.ChannelOffBackgroundColor;
                ChannelSettingsButton.TextColor = Graphics.Art.ChannelOffTextColor;
                ChannelSettingsButton.BackgroundColor = Graphics.Art.ChannelOffBackgroundColor;
                ArmBtn.BackgroundColor = Graphics.Art.ChannelOffBackgroundColor;
            }
        }
    }
}
