/*
 * Keeps the channel-settings page in step with the model and the meter feed. Most model-change
 * handlers act only when the event's channel is the one on screen, and most do their work on the
 * main thread. While they set a switch or slider, they unhook that control's own handler, so
 * showing a model value does not send a change back to the model. Drag flags and release
 * timestamps stop model echoes from moving a slider the user is dragging or has just let go of.
 * The OriginIsCode flags mark slider moves that come from code.
 */
using System;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using SuperWingman.Graphics;
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Utilities;
using Xamarin.Essentials;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using static SuperWingman.Graphics.Art;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.TakeListModel;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;
using UnitSettingsModel = SuperWingman.Models.UnitSettingsModel;

namespace SuperWingman.Views.ChannelSettings
{
    public partial class ChannelSettings
    {
        /// <summary>
        /// Adds the GUI offset to the channel's enum value to get a 0–15 button index. If the sum
        /// is 3, Ch4 turns white with black text and the other fifteen stay gray.
        /// </summary>
        private void UpdateNavCurrent(EightSeriesSignals chan)
        {
            var index = (int) chan + channelIndexToGUIIndexModifier;

            // Every button is reset first, so the button highlighted for the previous channel does
            // not stay white.
            Ch1.BackgroundColor = TakeEntryGray;
            Ch1.TextColor = White;
            Ch2.BackgroundColor = TakeEntryGray;
            Ch2.TextColor = White;
            Ch3.BackgroundColor = TakeEntryGray;
            Ch3.TextColor = White;
            Ch4.BackgroundColor = TakeEntryGray;
            Ch4.TextColor = White;
            Ch5.BackgroundColor = TakeEntryGray;
            Ch5.TextColor = White;
            Ch6.BackgroundColor = TakeEntryGray;
            Ch6.TextColor = White;
            Ch7.BackgroundColor = TakeEntryGray;
            Ch7.TextColor = White;
            Ch8.BackgroundColor = TakeEntryGray;
            Ch8.TextColor = White;
            Ch9.BackgroundColor = TakeEntryGray;
            Ch9.TextColor = White;
            Ch10.BackgroundColor = TakeEntryGray;
            Ch10.TextColor = White;
            Ch11.BackgroundColor = TakeEntryGray;
            Ch11.TextColor = White;
            Ch12.BackgroundColor = TakeEntryGray;
            Ch12.TextColor = White;
            Ch13.BackgroundColor = TakeEntryGray;
            Ch13.TextColor = White;
            Ch14.BackgroundColor = TakeEntryGray;
            Ch14.TextColor = White;
            Ch15.BackgroundColor = TakeEntryGray;
            Ch15.TextColor = White;
            Ch16.BackgroundColor = TakeEntryGray;
            Ch16.TextColor = White;

            // An index outside 0–15 matches no case, so all sixteen buttons are left gray.
            switch (index)
            {
                case 0:
                    Ch1.BackgroundColor = White;
                    Ch1.TextColor = BlackText;
                    break;
                case 1:
                    Ch2.BackgroundColor = White;
                    Ch2.TextColor = BlackText;
                    break;
                case 2:
                    Ch3.BackgroundColor = White;
                    Ch3.TextColor = BlackText;
                    break;
                case 3:
                    Ch4.BackgroundColor = White;
                    Ch4.TextColor = BlackText;
                    break;
                case 4:
                    Ch5.BackgroundColor = White;
                    Ch5.TextColor = BlackText;
                    break;
                case 5:
                    Ch6.BackgroundColor = White;
                    Ch6.TextColor = BlackText;
                    break;
                case 6:
                    Ch7.BackgroundColor = White;
                    Ch7.TextColor = BlackText;
                    break;
                case 7:
                    Ch8.BackgroundColor = White;
                    Ch8.TextColor = BlackText;
                    break;
                case 8:
                    Ch9.BackgroundColor = White;
                    Ch9.TextColor = BlackText;
                    break;
                case 9:
                    Ch10.BackgroundColor = White;
                    Ch10.TextColor = BlackText;
                    break;
                case 10:
                    Ch11.BackgroundColor = White;
                    Ch11.TextColor = BlackText;
                    break;
                case 11:
                    Ch12.BackgroundColor = White;
                    Ch12.TextColor = BlackText;
                    break;
                case 12:
                    Ch13.BackgroundColor = White;
                    Ch13.TextColor = BlackText;
                    break;
                case 13:
                    Ch14.BackgroundColor = White;
                    Ch14.TextColor = BlackText;
                    break;
                case 14:
                    Ch15.BackgroundColor = White;
                    Ch15.TextColor = BlackText;
                    break;
                case 15:
                    Ch16.BackgroundColor = White;
                    Ch16.TextColor = BlackText;
                    break;
            }
        }

        public EightSeriesSignals Channel => _viewModel.Channel;

        /// <summary>
        /// Write-only. Storing the args and redrawing at once means each new meter packet repaints
        /// the meters straight away.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                MeterData = value;
                UpdateMeters();
            }
        }
        /// <summary>
        /// An empty meter array clears all three meters. The stereo bus meters use entries 0 and 1
        /// only when there are more than two entries, so arrays of length 1 or 2 leave them
        /// unchanged.
        /// </summary>
        private void UpdateMeters()
        {
            if (MeterData.ChannelMeters.Length == 0)
            {
                LeftMeter.Clear();
                RightMeter.Clear();
                _meter.Clear();
                return;
            }
           

            if (MeterData.ChannelMeters.Length > 2)
            {
                LeftMeter.Update(MeterData.ChannelMeters[0]);
                RightMeter.Update(MeterData.ChannelMeters[1]);
            }

            // The channel enum is cast through byte, so the index is its underlying value in the
            // range 0–255.
            int index = (byte) Channel;


            // The focused channel's meter is read from the view model's array, not from MeterData.
            var curMeter = _viewModel.ChannelMeters[index];
            _meter.Update(curMeter);
        }

        public event EventHandler<ChannelEventArg> ChannelEditRequested;
        public event EventHandler ShowCantArmAlert;

        /// <summary>
        /// Link taps are ignored while the channel is off.
        /// </summary>
        internal void LinkTapped(object sender, EventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            _viewModel.ToggleLink();
        }
        /// <summary>
        /// Bus L and Bus R arm changes only repaint the two stereo frames and return before
        /// UpdateButtons. Any other channel's change still reaches UpdateButtons, even when it is
        /// not the channel on screen.
        /// </summary>
        private void UpdateChannelArm(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.Channel == EightSeriesSignals.BusL)
                {
                    UpdateLeftRightArm();
                    return;
                }
                if (e.Channel == EightSeriesSignals.BusR)
                {
                    UpdateLeftRightArm();
                    return;
                }
                if (_viewModel.Channel == e.Channel)
                {
                    ArmToggle.Pressed -= ArmButtonToggled;
                    // The arm colour is shown only when the channel is both armed and recordable.
                    var val = e.Value && _viewModel.Recordable;
                    ToggleArmButton(true, val);
                    ArmToggle.Pressed += ArmButtonToggled;
                }
                UpdateButtons();
            });
        }
        /// <summary>
        /// Each frame shows the arm colour only when its armed and recordable flags are both set;
        /// otherwise it uses the general button colour.
        /// </summary>
        private void UpdateLeftRightArm()
        {
            LeftFrame.BackgroundColor = _isLeftArmed && _isLeftRecordable
                ? TrackArmButtonColor
                : GeneralButtonBackgroundColor;
            RightFrame.BackgroundColor = _isRightArmed && _isRightRecordable
                ? TrackArmButtonColor
                : GeneralButtonBackgroundColor;
        }

        /// <summary>
        /// Not filtered by channel and not marshalled. It re-evaluates both bus frames and this
        /// channel's arm colour on the calling thread.
        /// </summary>
        internal void UpdateRecordableChanged(object sender,
            UnitSettingsModel.EightSeriesRecordableTracks e)
        {

            UpdateLeftRightArm();
            ToggleArmButton(true, _viewModel.Recordable && _viewModel.Armed);
        }
        /// <summary>
        /// Model fader changes for other channels are dropped. So are changes within 100 ms of the
        /// last drag release, which keeps late echoes from making the slider jump back.
        /// </summary>
        internal void UpdateFader(object sender, ChannelEventArg e)
        {
            if (_viewModel.Channel != e.Channel)
            {
                return;
            }
            if ((DateTime.Now - _lastFaderDrag).TotalMilliseconds < 100)
            {
                return;
            }

            // The label follows the model even during a drag; only the slider position waits until
            // the drag ends.
            UpdateFaderText(_viewModel.FaderValue);
            if (!_draggingFader)
            {

                // Scales the model value from 0..maxGain onto the slider's 0..1 range.
                var value = SpecialFunctions.MapValues(0, maxGain, 0, 1,
                    _viewModel.FaderValue);

                // Set before the value changes, so the slider's change handler sees this move as
                // coming from code.
                FaderOriginIsCode = true;
                FaderSlider.Value = value;

            }
        }
        /// <summary>
        /// Same filtering as UpdateFader: a different channel, or less than 100 ms since the trim
        /// drag was released, returns early.
        /// </summary>
        internal void UpdateTrim(object sender, ChannelEventArg e)
        {
            if (e.Channel != _viewModel.Channel)
            {
                return;
            }
            if ((DateTime.Now - _lastTrimDrag).TotalMilliseconds < 100)
            {
                return;
            }

            UpdateTrimText(_viewModel.TrimValue);
            if (!_draggingTrim)
            {
                TrimOriginIsCode = true;
                // A trim value of 16383 maps to slider value 1.0, and 0 maps to 0.
                TrimSlider.Value = _viewModel.TrimValue/16383d;
            }
        }

        /// <summary>
        /// Maps 0..127 onto 0..1, then counts how many 0.05 steps the running total needs to reach
        /// that value. Raw 32 gives about 0.252, needs 6 steps, and shows L40. Raw 100 gives about
        /// 0.787, needs 16 steps, and shows R60.
        /// </summary>
        internal void UpdatePanText(float val)
        {
            val = SpecialFunctions.MapValues(0, 127, 0, 1, val);
            var step = .05f;
            var tempVal = 0f;
            int index = 0;
            while (val > tempVal)
            {
                tempVal += step;
                index++;
            }

            var left = "L";
            var right = "R";

            // In mid-side link mode the side letters become M and S.
            if (_viewModel.LinkType == LinkType.MidSide)
            {
                left = "M";
                right = "S";
            }

            if (index < 10)
            {
                // A value of exactly 0 needs no steps and shows the bare left letter.
                if (index == 0)
                {
                    PanLabel.Text = $"{left}";
                    return;
                }
                var numeric = (10 - index) * 10;
                PanLabel.Text = $"{left}{numeric}";
            }
            else if (index > 10)
            {
                // Twenty steps is the far right and shows the bare right letter.
                if (index == 20)
                {
                    PanLabel.Text = $"{right}";
                    return;
                }
                var numeric = (index - 10) * 10;
                PanLabel.Text = $"{right}{numeric}";
            }
            else
            {
                // Exactly ten steps shows centre.
                PanLabel.Text = "C";
            }
        }
        /// <summary>
        /// Clamps the raw value to an integer between 0 and maxGain; 0 shows -Inf. Values above 0
        /// are spread across the model's MinTrim..MaxTrim span, in tenths of a dB. The last digit
        /// is then rounded to the nearest 5.
        /// </summary>
        internal void UpdateTrimText(float val)
        {
            string displayText = "-Inf";
            int orig = (int)val;
            orig = Math.Max(orig, 0);
            orig = Math.Min(orig, maxGain);
            if (orig > 0)
            {
                int min = _viewModel.MinTrim;
                int max = _viewModel.MaxTrim;
                int diff = max - min;

                // With MinTrim -200, MaxTrim 600 and orig 4000: 3999/16382×800 truncates to 195,
                // and adding -200 gives -5.
                int res = (int)((orig - 1) / 16382.0f * diff) + min;
                bool neg = res < 0;
                int actual2 = Math.Abs(res);
                // Rounding works on the magnitude: digits 0–2 drop to 0, 3–6 become 5 and 7–9 go
                // up to the next ten. From the -5 above, magnitude 5 stays 5, so the label reads
                // -0.5 dB.
                int digit = actual2 % 10;
                actual2 -= digit;
                if (digit >= 3 && digit < 7)
                {
                    actual2 += 5;
                }
                else if (digit >= 7)
                {
                    actual2 += 10;
                }

                res = neg ? -actual2 : actual2;
                float final = (float)res / 10f;
                // Right-aligned in five characters with one decimal place.
                displayText = string.Format("{0,5:F1} dB", final);
            }

            TrimLabel.Text = displayText;
        }

        /// <summary>
        /// Any value at or below 0 shows -Inf.
        /// </summary>
        internal void UpdateFaderText(float val)
        {
            string displayText = "-Inf";
            if (val > 0)
            {
                // Maps 0..maxGain onto 0..112, floors it and halves it, giving half-dB steps
                // offset by -40. Full scale is 56-40 = +16.0 dB and half scale is 28-40 = -12.0
                // dB. The smallest positive values show -40.0 dB.
                val = SpecialFunctions.MapValues(0, maxGain, 0, 112, val);
                val = (float)Math.Floor(val);
                val /= 2f;
                val -= 40f;

                displayText = string.Format("{0,5:F1} dB", val);
            }

            FaderLabel.Text = displayText;
        }
        /// <summary>
        /// The 100 ms guard applies only while a drag is in progress, so updates arriving right
        /// after release are accepted. During a drag that started more than 100 ms after the
        /// previous release, the label still updates from the event value.
        /// </summary>
        internal void UpdatePan(object sender, ChannelEventArg e)
        {
            if (_viewModel.Channel != e.Channel)
            {
                return;
            }
            if (((DateTime.Now - _lastPanDrag).TotalMilliseconds < 100) && _draggingPan)
            {
                return;
            }

            // Pan text comes from the event's value, not from the view model, and is set on the
            // calling thread.
            UpdatePanText(e.FaderValue);
            if (!_draggingPan)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    PanOriginIsCode = true;
                    // The slider gets the raw event value without scaling, unlike the fader and
                    // trim sliders.
                    PanSlider.Value = e.FaderValue;
                });
                
                
            }
        }
        /// <summary>
        /// Unhooking Toggled keeps setting IsToggled from calling MuteButtonToggled, which would
        /// toggle the mute in the model again. ToggleMuteButton may still return early, leaving the
        /// switch unchanged.
        /// </summary>
        private void UpdateChannelMute(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
           {
               if (_viewModel.Channel == e.Channel)
               {

                   MuteToggle.Toggled -= MuteButtonToggled;
                   ToggleMuteButton(true, e.Value);
                   MuteToggle.Toggled += MuteButtonToggled;
               }

           });
        }

        internal void UpdateLinkType(object sender,
            ChannelSettingsModel.LinkTypeEventArgs e)
        {
            if (_viewModel.Channel != e.Channel)
            {
                return;
            }

            UpdateLinkTypeState(e.Channel);
        }
        /// <summary>
        /// Sets the link button's text and colour from the model's link type; any other value
        /// leaves the button as it is. Linked-state listeners are notified on every call.
        /// </summary>
        private void UpdateLinkTypeState(EightSeriesSignals chan)
        {
            switch (_viewModel.LinkType)
            {
                case ChannelSettingsModel.LinkType.None:
                    LinkToggle.Text = $"Unlinked";
                    LinkToggle.BackgroundColor = Art.MediumGray;
                    break;
                case ChannelSettingsModel.LinkType.Stereo:
                    LinkToggle.Text = "Stereo";
                    LinkToggle.BackgroundColor = RoutedColor;
                    break;
                case ChannelSettingsModel.LinkType.MidSide:
                    LinkToggle.Text = "MS";
                    LinkToggle.BackgroundColor = Art.PreFadeColor;
                    break;
            }

            _viewModel.LinkedStateManager.NotifyListeners();
        }

        /// <summary>
        /// The handler toggles the model mute and then raises MuteToggledFromApp. ToggleMuteButton
        /// clears that flag at its start, so the flag stays set until the next call.
        /// </summary>
        private void MuteButtonToggled(object sender, EventArgs args)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            ToggleMuteButton(false, false);
            MuteToggledFromApp = true;
        }
        private void ArmButtonToggled(object sender, EventArgs args)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            ToggleArmButton(false, false);
        }

        /// <summary>
        /// Does nothing when the switch is disabled, when LinkedStateManager reports the channel as
        /// linked and even, or when the channel is off. With toSpecific it only sets the switch;
        /// otherwise it toggles the model mute.
        /// </summary>
        private void ToggleMuteButton(bool toSpecific, bool isMuted)
        {
            if (!MuteToggle.IsEnabled || LinkedStateManager.Instance.IsLinkedAndEven_unknown(Channel))
            {
                return;
            }
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            if (MuteToggledFromApp)
            {
                MuteToggledFromApp = false;
            }
            if (toSpecific)
            {
                MuteToggle.IsToggled = isMuted;
                return;
            }
            _viewModel.ToggleMute();
        }

        /// <summary>
        /// Has the same three guards as ToggleMuteButton. With toSpecific it only paints the
        /// button. Otherwise a channel that is not recordable raises ShowCantArmAlert and is not
        /// toggled.
        /// </summary>
        private void ToggleArmButton(bool toSpecific, bool isArmed)
        {
            if (!ArmToggle.IsEnabled || LinkedStateManager.Instance.IsLinkedAndEven_unknown(Channel))
            {
                return;
            }
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            if (toSpecific)
            {
                ArmToggle.BackgroundColor = isArmed
                    ? TrackArmButtonColor
                    : GeneralButtonBackgroundColor;
                return;
            }
            if (!_viewModel.Recordable)
            {
                ShowCantArmAlert?.Invoke(this, new EventArgs());
                return;
            }

            // The colour is flipped locally before the model toggle. Any colour other than the
            // general button colour is treated as armed and flips back to general.
            ArmToggle.BackgroundColor = ArmToggle.BackgroundColor == GeneralButtonBackgroundColor
                ? TrackArmButtonColor
                : GeneralButtonBackgroundColor;
            _viewModel.ToggleArm();
        }

        /// <summary>
        /// Unhooks the limiter's Toggled handler while the model state is applied, so showing the
        /// value does not toggle it again.
        /// </summary>
        private void UpdateLimiter(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {

                if (_viewModel.Channel == e.Channel)
                {
              
                        LimiterToggle.Toggled -= LimiterButtonToggled;
                    ToggleLimiterButton(true, e.Value);
                    LimiterToggle.Toggled += LimiterButtonToggled;

                }

            });
        }
        /// <summary>
        /// Same detach–apply–reattach pattern as the limiter.
        /// </summary>
        private void UpdatePhase(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.Channel == e.Channel)
                {
            
                    PhaseToggle.Toggled -= PhaseButtonToggled;
                    TogglePhaseButton(true, e.Value);
                    PhaseToggle.Toggled += PhaseButtonToggled;
                    
                }

            });
        }

        private void UpdateDelay(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<uint> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
           {
               if (_viewModel.Channel == e.Channel)
               {
                   // The value is in tenths of a millisecond, so 125 shows 12.5 ms.
                   DelayLabel.Text = $"{Math.Round(e.Value / 10d, 1)} ms";

                   // The slider gets the raw value with its change handler unhooked, so
                   // DelaySliderMoved does not send it back.
                   DelaySlider.ValueChanged -= DelaySliderMoved;
                   DelaySlider.Value = e.Value;
                   DelaySlider.ValueChanged += DelaySliderMoved;
               }
           });
        }
        private void UpdateISOPre(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                if (_viewModel.Channel == e.Channel)
                {
                    // True shows Post in the post-fade colour; false shows Pre in the pre-fade
                    // colour.
                    IsoToggle.Text = e.Value ? "Post" : "Pre";
                    IsoToggle.BackgroundColor = e.Value
                        ? Art.PostFadeColor
                        : Art.PreFadeColor;
                }
            });
        }

        private void UpdateLowcutEnable(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.Channel == e.Channel)
                {
                    HPFToggle.Toggled -= LowCutEnableToggle;
                    HPFToggle.IsToggled = e.Value;
                    HPFToggle.Toggled += LowCutEnableToggle;
                    // The frequency button can be used only while the low cut is enabled.
                    HPFTapped.IsEnabled = e.Value;
                    
                }
            });
        }

        private void UpdateLowcutFrequency(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<uint> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.Channel == e.Channel)
                {
                   HPFTapped.Text = $"{e.Value} Hz";
                   // The frequency is also stored as the view model's displayed value alongside
                   // the button text.
                   _viewModel.HPFDisplay = e.Value;
                }
            });
        }
        private void UpdateSource(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<InputSource> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Looks the source up in the restricted list, then the full list, then falls back
                // to the None entry. If all three fail, the display is left unchanged.
                if (_viewModel.Channel == e.Channel)
                {
                    //check limited first: 
                    var newSource =
                        _viewModel.SelectableSourceValues.FirstOrDefault(x => x.Source == e.Value);
                    if (newSource == null)
                    {
                        newSource = _viewModel.SourceValues.FirstOrDefault(x => x.Source == e.Value);
                    }
                    if (newSource == null)
                    {
                        newSource = _viewModel.SourceValues.FirstOrDefault(x => x.Source == InputSource.None);
                    }
                    if (newSource == null)
                    {
                        return;
                    }

                    _viewModel.SourceDisplay = newSource;
                    // Phantom controls are shown only for sources in the enum range Mic1 to Line16,
                    // so this depends on the order of InputSource.
                    if (_viewModel.SourceDisplay.Source >= InputSource.Mic1 &&
                        _viewModel.SourceDisplay.Source <= InputSource.Line16)
                    {
                        PhantomToggle.IsVisible = true;
                        PhantomVoltageLabel.IsVisible = true;
                    }
                    else
                    {
                        PhantomToggle.IsVisible = false;
                        PhantomVoltageLabel.IsVisible = false;
                    }
                }
            });
        }

        public event EventHandler<OnChannelSourceRestricted> NotifyChannelSourceRestricted;
        /// <summary>
        /// Re-runs UpdateSource with the model's current source, then forwards the event.
        /// UpdateSource queues its work on the main thread, so subscribers may be notified before
        /// the display refreshes.
        /// </summary>
        private void OnNotifyChannelSourceRestricted(object sender,
            OnChannelSourceRestricted e)
        {
            UpdateSource(this,
                new ChannelSettingsModel.ChannelSettingsUpdateArg<InputSource>(
                    _viewModel.Channel,
                    ChannelSettingsModel.SignalType.Channel_asActual, _viewModel.Source));
            NotifyChannelSourceRestricted?.Invoke(this, e);
        }

        private void UpdatePhantom(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.Channel == e.Channel)
                {
                    // Unhooks OnPhantomToggled so applying the model value does not count as a
                    // user toggle.
                    PhantomToggle.Toggled -= OnPhantomToggled;
                    PhantomToggle.IsToggled = e.Value;
                    PhantomToggle.Toggled += OnPhantomToggled;
                }
            });
        }


        private void UpdateChannelSolo(object sender,
            ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (e.Channel == _viewModel.Channel)
                {
                    // Same pattern for solo: the handler is detached while the model value is
                    // shown.
                    SoloToggle.Toggled -= SoloButtonToggled;
                    SoloToggle.IsToggled = e.Value;
                    SoloToggle.Toggled += SoloButtonToggled;
                }
            });
        }

        /// <summary>
        /// The bank is read before marshalling. A true value means the channel is off: arm and mute
        /// are disabled and " : Off" is appended to the labels.
        /// </summary>
        private void UpdateChannelOnOff(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            var thisBank = _viewModel.Bank;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                var baseChannel = e.Channel;
                var actualNumber = (byte) baseChannel + 1;
                // guiNumber picks the navigation button by name, and actualNumber is the number
                // shown. With a channel value of 2 and an offset of 0, button Ch3 reads "Ch 3 :
                // Off" when the channel is off.
                var guiNumber = (byte) baseChannel + channelIndexToGUIIndexModifier + 1;
                if (_viewModel.Channel == e.Channel)
                {
                    ArmToggle.IsEnabled = !e.Value;
                    MuteToggle.IsEnabled = !e.Value;

                    var button = Ch1;
                    var onOff = e.Value ? " : Off" : "";    

                    // Every listed bank does the same name lookup; a bank not listed leaves the
                    // Ch1 button as the target.
                    switch (thisBank)
                    {
                        case EightSeriesChannelBanks._1:
                            button = NavigationBar.FindByName<Button>("Ch" + guiNumber);
                            break;
                        case EightSeriesChannelBanks._2:
                            button = NavigationBar.FindByName<Button>("Ch" + guiNumber);
                            break;
                        case EightSeriesChannelBanks._3:
                            button = NavigationBar.FindByName<Button>("Ch" + guiNumber);
                            break;
                        case EightSeriesChannelBanks._4:
                            button = NavigationBar.FindByName<Button>("Ch" + guiNumber);
                            break;
                        case EightSeriesChannelBanks.Plugin833:
                            button = NavigationBar.FindByName<Button>("Ch" + guiNumber);
                            break;
                        case EightSeriesChannelBanks.Plugin888:
                            button = NavigationBar.FindByName<Button>("Ch" + guiNumber);
                            break;
                    }
                    button.Text = $"Ch {actualNumber}{onOff}";
                    ArmToggle.Text = $"Ch {actualNumber}{onOff}";
                    UpdateButtons();
                }

            });
        }

        /// <summary>
        /// Exactly one of the three indicator images is made opaque. Any status other than
        /// Connected or Connecting shows the white image.
        /// </summary>
        public void OnConnectionStatusChanged(MidiCommunication.ConnectionStatus status)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                switch (status)
                {
                    case MidiCommunication.ConnectionStatus.Connected:
                        ConnectionGreen.Opacity = 1;
                        ConnectionOrange.Opacity = 0;
                        ConnectionWhite.Opacity = 0;
                        break;
                    case MidiCommunication.ConnectionStatus.Connecting:
                        ConnectionGreen.Opacity = 0;
                        ConnectionOrange.Opacity = 1;
                        ConnectionWhite.Opacity = 0;
                        break;
                    default:
                        ConnectionGreen.Opacity = 0;
                        ConnectionOrange.Opacity = 0;
                        ConnectionWhite.Opacity = 1;
                        break;
                }
            });
        }

        private void ChannelNameChangedFromApp(object sender, EventArgs args)
        {
            // Sends 0 as the first argument together with the entry's current text, tagged as this
            // channel.
            ChannelNameChanged.Invoke(this,
                new ChannelNameArgs(0, _viewModel.Channel, SignalType.Channel_asActual,
                    TrackNameEntry.Text));
        }

        private void PanDragStarted(object sender, EventArgs e)
        {
            _draggingPan = true;
        }

        private void PanDragCompleted(object sender, EventArgs e)
        {
            // Completing a drag stamps the time that UpdatePan's 100 ms guard is measured from.
            _lastPanDrag = DateTime.Now;
            _draggingPan = false;
        }

        private void TrimDragStarted(object sender, EventArgs e)
        {
            // While set, UpdateTrim still updates the label but stops moving the trim slider.
            _draggingTrim = true;
        }
    }
}
