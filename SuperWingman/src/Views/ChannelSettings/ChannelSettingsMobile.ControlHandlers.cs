/*
 * Handles the control events of the mobile channel-settings view and routes each user action to
 * one of three places: the view model, the `_mc` update calls, or one of the view's events (for
 * example `ChannelFaderUpdated` or `SwitchChannelShowing`). Nearly every handler returns early
 * while the channel is off. Paired `Toggle*(toSpecific, value)` methods serve two callers:
 * `toSpecific = true` only shows a given state on the control, while `false` sends a toggle.
 * Shared flags keep code-driven changes from echoing back: `*OriginIsCode` swallows one slider
 * change and `MuteToggledFromApp` swallows one mute call. The drag handlers keep `_dragging*`
 * flags and `_last*Drag` timestamps.
 */
using SuperWingman.Graphics;
using SuperWingman.Models;
using SuperWingman.Meters;
using SuperWingman.MidiCommunication;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;
using TakeListModel = SuperWingman.Models.TakeListModel;

namespace SuperWingman.Views.ChannelSettings
{
    public partial class ChannelSettingsMobile : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Sends a mute toggle, then raises `MuteToggledFromApp` so that the next entry into
        /// `ToggleMuteButton` is swallowed once. The order matters: setting the flag first would
        /// make this very call return without sending.
        /// </summary>
        public void MuteButtonToggled(object sender, EventArgs args)
        {
            if (ChannelOn == false) return;
            ToggleMuteButton(false, false);
            MuteToggledFromApp = true;
        }
        public void ArmButtonToggled(object sender, EventArgs args)
        {
            if (ChannelOn == false)
                return;
            ToggleArmButton(false, false);
        }

        public void ToggleMuteButton(bool toSpecific, bool isMuted)
        {
            if (MuteToggle.IsEnabled == false) return;
            // While `LinkedStateManager` reports the channel as linked-and-even, mute is left
            // alone entirely.
            if (LinkedStateManager.Instance.IsLinkedAndEven_unknown(Channel))
            {
                return;
            }
            if (ChannelOn == false)
                return;

            // Consumes the one-shot flag set by `MuteButtonToggled`: the first call after a user
            // toggle clears it and does nothing else.
            if (MuteToggledFromApp)
            {
                MuteToggledFromApp = false;
                return;
            }
            // Shows the given mute state on the switch without sending anything.
            if (toSpecific)
            {
                MuteToggle.IsToggled = isMuted;
                return;
            }

            // Passes the channel converted to a byte; `Convert.ToByte` throws for values outside
            // 0–255.
            _mc.OnMuteUpdate(Convert.ToByte(Channel), ChannelSettingsModel.SignalType.Channel_asActual, true,0);
        }

        internal void LinkTapped(System.Object sender, System.EventArgs e)
        {
            if (_viewModel.ChannelOn == false)
                return;
            _viewModel.ToggleLink();
        }

        /// <summary>
        /// Arm state is held only in `ArmToggle`'s background colour: `Art.TrackArmButtonColor`
        /// means armed and `Art.GeneralButtonBackgroundColor` means not armed.
        /// </summary>
        public void ToggleArmButton(bool toSpecific, bool isArmed)
        {
            if (ArmToggle.IsEnabled == false) return;
            if (LinkedStateManager.Instance.IsLinkedAndEven_unknown(Channel))
            {
                return;
            }

            if (ChannelOn == false)
                return;
            // Repaints the button to the given state without sending anything.
            if (toSpecific)
            {
                if (isArmed)
                    ArmToggle.BackgroundColor = Art.TrackArmButtonColor;
                else
                    ArmToggle.BackgroundColor = Art.GeneralButtonBackgroundColor;
                return;
            }
            // A channel that is not recordable raises `ShowCantArmAlert` and keeps its colour, so
            // neither the display nor the unit changes.
            if (Recordable == false)
            {
                ShowCantArmAlert?.Invoke(this, new EventArgs());
                return;
            }

            // Flips the colour locally before sending. Any colour other than the general
            // background counts as armed and flips back to the general background.
            if (ArmToggle.BackgroundColor == Art.GeneralButtonBackgroundColor)
                ArmToggle.BackgroundColor = Art.TrackArmButtonColor;
            else
                ArmToggle.BackgroundColor = Art.GeneralButtonBackgroundColor;
            // Two arm updates are sent in this order, differing only in the third argument: `true`
            // first, then `false`.
            _mc.OnArmUpdate(Convert.ToByte(Channel), ChannelSettingsModel.SignalType.Channel_asActual, true,0);
            _mc.OnArmUpdate(Convert.ToByte(Channel), ChannelSettingsModel.SignalType.Channel_asActual, false,0);
        }

        public void ChannelNameChangedFromApp(object sender, EventArgs args)
        {
            // Raises the rename with the entry's current text and the view model's channel, on
            // every call.
            ChannelNameChanged.Invoke(this, new TakeListModel.ChannelNameArgs(0, _viewModel.Channel, ChannelSettingsModel.SignalType.Channel_asActual, TrackNameEntry.Text));
        }

        internal void PanDragStarted(System.Object sender, System.EventArgs e)
        {
            // Stays `true` while the user drags the pan slider; the completion handler clears it
            // and records the time.
            _draggingPan = true;
        }

        internal void PanDragCompleted(System.Object sender, System.EventArgs e)
        {
            _lastPanDrag = DateTime.Now;
            _draggingPan= false;
        }
        internal void TrimDragStarted(System.Object sender, System.EventArgs e)
        {
            _draggingTrim = true;
        }

        internal void TrimDragCompleted(System.Object sender, System.EventArgs e)
        {
            _lastTrimDrag = DateTime.Now;
            _draggingTrim = false;
        }
        internal void FaderDragStarted(System.Object sender, System.EventArgs e)
        {
            _draggingFader = true;
        }

        internal void FaderDragCompleted(System.Object sender, System.EventArgs e)
        {
            _lastFaderDrag = DateTime.Now;
            _draggingFader = false;
        }

        internal void PanMoved(System.Object sender, Xamarin.Forms.ValueChangedEventArgs e)
        {
            if (_viewModel.ChannelOn == false)
                return;
            // A pan value set from code raises `ValueChanged` too; that single change is skipped
            // and the flag cleared, so only user moves are sent.
            if (PanOriginIsCode)
            {
                PanOriginIsCode = false;
                return;
            }
            // `NewValue` is truncated, not rounded, when cast to `ushort`.
            ChannelPanUpdated.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, (ushort)(e.NewValue),false,false));
        }

        internal void TrimMoved(object sender, ValueChangedEventArgs e)
        {
            if (_viewModel.ChannelOn == false)
                return;
            if (TrimOriginIsCode)
            {
                TrimOriginIsCode = false;
                return;
            }
            // Passes the 0–1 slider value to `MapValues` with the ranges 0–1 and 0–`maxGain`. The
            // label shows this unfloored result.
            float ret = SpecialFunctions.MapValues(0, 1, 0, maxGain, (float)e.NewValue);
            UpdateTrimText(ret);
            // The sent trim is floored, so a mapped 23.7 goes out as 23 while the label was given
            // 23.7.
            ChannelTrimUpdated.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, (ushort)Math.Floor((double)ret),false,false));
        }

        void LowCutEnableToggle(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
            if(_viewModel.ChannelOn)
            {
                ToggleLowcutEnable(false, false);              
            }
        }

        void ToggleLowcutEnable(bool toSpecific, bool isEnabled)
        {
            if (_viewModel.ChannelOn == false)
                return;
            if (toSpecific)
            {
                // Unhooks the handler while setting `IsToggled`. Setting the switch raises
                // `Toggled`, which would otherwise call back into this method and send a toggle;
                // the handler is re-hooked right after.
                HPFToggle.Toggled -= LowCutEnableToggle;
                HPFToggle.IsToggled = isEnabled;
                HPFToggle.Toggled += LowCutEnableToggle;
                return;
            }
            _viewModel.ToggleLowcutEnabled();
        }
        private void HPFSelectionTapped(object sender, EventArgs e)
        {
            // Focusing the picker opens its selection list; the choice is applied when it loses
            // focus.
            HPFPicker.Focus();
        }
        private void HPFPickerUnFocused(object sender, FocusEventArgs e)
        {
            // Nothing happens when the picked frequency equals the current one.
            if (_viewModel.HPFDisplay == _viewModel.LowcutFrequency) return;
            // With the channel off, the display is reverted to the current frequency, so the call
            // below passes that unchanged value.
            if (_viewModel.ChannelOn == false) _viewModel.HPFDisplay = _viewModel.LowcutFrequency;
            _viewModel.SetLowcutFrequency(_viewModel.HPFDisplay);
        }

        internal void FaderMoved(System.Object sender, Xamarin.Forms.ValueChangedEventArgs e)
        {
            if (ChannelOn == false)
                return;
            if (FaderOriginIsCode)
            {
                FaderOriginIsCode = false;
                return;
            }

            // Maps the 0–1 slider onto dB as value × 56.5 − 40.5, giving −40.5 at 0 and +16 at 1.
            float num = (56.5f);
            float sliderValue = ((float)e.NewValue * num) - 40.5f;
            // Rounds to the nearest half dB, ties to even. For example, 0.5 gives −12.25; × 2 is
            // −24.5, which rounds to −24, and / 2 gives −12.
            float roundedvalue = (float)MathF.Round(sliderValue * 2, MidpointRounding.ToEven) / 2f;

            // Scales the rounded dB linearly between `dbMinValue` and `dbMaxValue` into 0–16383,
            // the largest 14-bit value; a dB value equal to `dbMinValue` gives 0.
            ushort tst2 = (ushort)(16383*((roundedvalue - (dbMinValue))/(dbMaxValue-dbMinValue)));
            // The label shows the level sent, as the unit's echo will.
            UpdateFaderText(tst2);


            ChannelFaderUpdated.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, false, 0, tst2,false,false));
        }

        private void DelaySliderMoved(object sender, ValueChangedEventArgs e)
        {
            // The slider value is truncated to a whole `uint` before being passed to the view
            // model.
            uint cnv = (uint)DelaySlider.Value;
            _viewModel.SetDelay(cnv);
        }

        internal void IsoTapped(System.Object sender, System.EventArgs e)
        {
            if (_viewModel.ChannelOn == false)
                return;
            _viewModel.ToggleISO();
        }

        /// <summary>
        /// Raises `ShowBusView` with the original click arguments.
        /// </summary>
        public void OnBusSendClick(object sender, EventArgs args)
        {
            ShowBusView.Invoke(this, args);
            
        }

        internal void SetTrackName(string name)
        {
            // A `null` name is ignored and the previous `TrackName` is kept.
            if (name is null) return;
            TrackName = name;
        }

        internal void SwitchSettings(object sender, EventArgs args)
        {
            // `sender` must be a `Button`; any other sender makes the cast throw.
            Xamarin.Forms.Button hu = (Xamarin.Forms.Button)sender;
            string buttontext = hu.Text;

            // A button whose text colour is `Art.BlackText` hides the settings view instead of
            // switching channels.
            if(hu.TextColor == Art.BlackText)
            {
                HideSettings.Invoke(sender, args);
                return;
            }
            // Keeps the text before the first colon, trimmed, so "Ch 5: Vox" becomes "Ch 5"; text
            // without a colon is used whole.
            buttontext = buttontext.Split(':')[0].Trim();
            // Text matching none of the labels "Ch 1"–"Ch 32" falls back to `_1`.
            EightSeriesSignals next = EightSeriesSignals._1;
            // The arm button takes the chosen channel label as its text.
            ArmToggle.Text = buttontext;

            switch(buttontext)
            {
                case "Ch 1":
                    next = EightSeriesSignals._1;
                    break;
                case "Ch 2":
                    next = EightSeriesSignals._2;
                    break;
                case "Ch 3":
                    next = EightSeriesSignals._3;
                    break;
                case "Ch 4":
                    next = EightSeriesSignals._4;
                    break;
                case "Ch 5":
                    next = EightSeriesSignals._5;
                    break;
                case "Ch 6":
                    next = EightSeriesSignals._6;
                    break;
                case "Ch 7":
                    next = EightSeriesSignals._7;
                    break;
                case "Ch 8":
                    next = EightSeriesSignals._8;
                    break;
                case "Ch 9":
                    next = EightSeriesSignals._9;
                    break;
                case "Ch 10":
                    next = EightSeriesSignals._10;
                    break;
                case "Ch 11":
                    next = EightSeriesSignals._11;
                    break;
                case "Ch 12":
                    next = EightSeriesSignals._12;
                    break;
                case "Ch 13":
                    next = EightSeriesSignals._13;
                    break;
                case "Ch 14":
                    next = EightSeriesSignals._14;
                    break;
                case "Ch 15":
                    next = EightSeriesSignals._15;
                    break;
                case "Ch 16":
                    next = EightSeriesSignals._16;
                    break;
                case "Ch 17":
                    next = EightSeriesSignals._17;
                    break;
                case "Ch 18":
                    next = EightSeriesSignals._18;
                    break;
                case "Ch 19":
                    next = EightSeriesSignals._19;
                    break;
                case "Ch 20":
                    next = EightSeriesSignals._20;
                    break;
                case "Ch 21":
                    next = EightSeriesSignals._21;
                    break;
                case "Ch 22":
                    next = EightSeriesSignals._22;
                    break;
                case "Ch 23":
                    next = EightSeriesSignals._23;
                    break;
                case "Ch 24":
                    next = EightSeriesSignals._24;
                    break;
                case "Ch 25":
                    next = EightSeriesSignals._25;
                    break;
                case "Ch 26":
                    next = EightSeriesSignals._26;
                    break;
                case "Ch 27":
                    next = EightSeriesSignals._27;
                    break;
                case "Ch 28":
                    next = EightSeriesSignals._28;
                    break;
                case "Ch 29":
                    next = EightSeriesSignals._29;
                    break;
                case "Ch 30":
                    next = EightSeriesSignals._30;
                    break;
                case "Ch 31":
                    next = EightSeriesSignals._31;
                    break;
                case "Ch 32":
                    next = EightSeriesSignals._32;
                    break;
            }
            
            // The event's name argument is the enum's underlying byte value written as text.
            SwitchChannelShowing.Invoke(this, new TakeListModel.ChannelNameArgs(0, next, ChannelSettingsModel.SignalType.Channel_asActual, ((byte)(next)).ToString())); 
        }

        /// <summary>
        /// Resets every given button to the general background colour, which for the arm button
        /// means not armed.
        /// </summary>
        private void SetButtonColors(Button[] buttons)
        {
            foreach (Button button in buttons)
            {
                button.BackgroundColor = Art.GeneralButtonBackgroundColor;
            }
        }

        private void SoloButtonToggled(object sender, ToggledEventArgs e)
        {
            // Raises the solo change for this channel without checking whether it is on and
            // without changing any control here.
            SoloChangedFromApp.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.Channel_asActual, true, 0, 0, false, false));
        }

        private void OnPhantomToggled(object sender, ToggledEventArgs e)
        {
            if (_viewModel.ChannelOn)
            {
                _viewModel.TogglePhantom();               
            }
        }
        private void PhaseButtonToggled(object sender, ToggledEventArgs e)
        {
            if (_viewModel.ChannelOn)
            {
                TogglePhaseButton(false, false);
            }
        }
        /// <summary>
        /// With `toSpecific`, only the switch is set to the given state; otherwise the view model
        /// toggles phase.
        /// </summary>
        private void TogglePhaseButton(bool toSpecific, bool isEnabled)
        {
            if (!_viewModel.ChannelOn) return;
            if (toSpecific)
            {
                PhaseToggle.IsToggled = isEnabled;
                return;
            }
            _viewModel.TogglePhase();
        }

        private void LimiterButtonToggled(object sender, ToggledEventArgs e)
        {
            if (_viewModel.ChannelOn)
            {
                ToggleLimiterButton(false, false);
            }
        }
        /// <summary>
        /// Same pattern as `TogglePhaseButton`, applied to the limiter switch and the view model's
        /// `ToggleLimter`.
        /// </summary>
        void ToggleLimiterButton(bool toSpecific, bool isEnabled)
        {
            if (!_viewModel.ChannelOn) return;
            if (toSpecific)
            {
                LimiterToggle.IsToggled = isEnabled;
                return;
            }
            _viewModel.ToggleLimter();
        }

        private void SourceSelectionTapped(object sender, EventArgs e)
        {
            // Preselects the picker entry whose `Source` matches the displayed source before the
            // list opens.
            int ndx = _viewModel.SelectableSourceValues.FindIndex(s => s.Source == _viewModel.SourceDisplay.Source);
            if (ndx >= 0)
            {
                SourcePicker.SelectedIndex = ndx;
            }
            else
                SourcePicker.SelectedItem = 0;

            SourcePicker.Focus();
        }
        private void SourcePickerFocused(object sender, FocusEventArgs e)
        {
        }
        private void SourcePickerUnFocused(object sender, FocusEventArgs e)
        {
            // Applies the picked source on losing focus. Nothing happens when no entry is selected
            // or the entry equals the current source.
            ChannelSettingsModel.InputSourceMetadata selectedval = SourcePicker.SelectedItem as ChannelSettingsModel.InputSourceMetadata;
            if (selectedval == null) return;
            if (selectedval.Source == _viewModel.Source) return;
            ChannelSettingsModel.InputSource iii = selectedval.Source;
            _viewModel.SetSource(iii, false);
        }
    }
}
