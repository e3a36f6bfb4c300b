/*
 * Handlers that connect the channel settings view's sliders, switches, pickers and buttons to the
 * channel view model and to events raised for listeners. Most handlers do nothing while the
 * channel is off. The pan, trim and fader handlers also consume a one-shot "origin is code" flag,
 * so a slider value set by code is not raised again as a user change. Otherwise they scale the
 * slider value and raise an update event for this channel. Drag handlers keep a dragging flag and
 * a last-drag time in fields shared with the rest of the class, and the picker handlers apply a
 * choice only when the picker loses focus.
 */
using SuperWingman.Meters;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Graphics;
using SuperWingman.Models.ChannelSettingsModel;
using System.Linq;
using Microsoft.AppCenter.Analytics;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;

namespace SuperWingman.Views.ChannelSettings
{
    public partial class ChannelSettings : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Stamps when the trim drag ended and clears the trim dragging flag; both are class
        /// fields, not local state.
        /// </summary>
        void TrimDragCompleted(object sender, EventArgs e)
        {
            _lastTrimDrag = DateTime.Now;
            _draggingTrim = false;

        }
        void FaderDragStarted(object sender, EventArgs e)
        {
            _draggingFader = true;
        }
        /// <summary>
        /// Stamps when the fader drag ended and clears the flag that FaderDragStarted set.
        /// </summary>
        internal void FaderDragCompleted(object sender, EventArgs e)
        {
            _lastFaderDrag = DateTime.Now;
            _draggingFader = false;
        }
        /// <summary>
        /// The slider value goes out cast straight to ushort, with no scaling, so any fractional
        /// part is truncated.
        /// </summary>
        internal void PanMoved(object sender, ValueChangedEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }

            // The flag covers exactly one change: it is cleared here and that change is swallowed,
            // so the next user move is sent.
            if (PanOriginIsCode)
            {
                PanOriginIsCode = false;
                return;
            }

            ChannelPanUpdated.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, (ushort)e.NewValue, false, false));
        }
        internal void TrimMoved(object sender, ValueChangedEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }

            if (TrimOriginIsCode)
            {
                TrimOriginIsCode = false;
                return;
            }

            // Maps the 0..1 slider position linearly onto 0..maxGain; if maxGain were 60, a
            // position of 0.5 would give 30. The label is updated from the unfloored value, and
            // the event carries the floor.
            var newGainValueToSend = Utilities.SpecialFunctions.MapValues(0, 1, 0, maxGain, (float)e.NewValue);
            UpdateTrimText(newGainValueToSend);

            ChannelTrimUpdated.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, (ushort)Math.Floor(newGainValueToSend), false, false));

        }


        internal void FaderMoved(object sender, ValueChangedEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }

            if (FaderOriginIsCode)
            {
                FaderOriginIsCode = false;
                return;
            }

            var dbValueRange = 56.5f;
            // Scales the position onto -40.5..16 dB and rounds to the nearest 0.5 dB. For a
            // position of 0.5, 0.5 * 56.5 - 40.5 = -12.25, doubled is -24.5, Math.Round rounds
            // half to even giving -24, and halving gives -12 dB.
            var dbRaw = (float)(Math.Round((((float)(e.NewValue) * dbValueRange) - 40.5f) * 2)) / 2;
            var dBMin = dbMinValue;
            var dBMax = dbMaxValue;

            // Normalises the dB value between dbMinValue and dbMaxValue into a 0..16383 level:
            // dbMinValue gives 0 and dbMaxValue gives 16383. The cast truncates toward zero.
            ushort newlevel = (ushort)(((dbRaw - dBMin) / (dBMax - dBMin)) * 16383);
            // The fader label shows the level sent, as the unit's echo will.
            UpdateFaderText(newlevel);
            ChannelFaderUpdated.Invoke(this, new ChannelEventArg(Channel, SignalType.Channel_asActual, false, 0, newlevel, false, false));


        }


        /// <summary>
        /// The channel label is the button text before the first ':', trimmed, so "Ch 3: Vox"
        /// yields "Ch 3".
        /// </summary>
        private void SwitchSettings(object sender, EventArgs args)
        {
            var oldValue = (Button)sender;
            var name = oldValue.Text;
            name = name.Split(':')[0].Trim();


            // A label outside "Ch 1".."Ch 32" leaves this default, so such a button acts on
            // channel 1.
            EightSeriesSignals chan = EightSeriesSignals._1;
            switch (name)
            {
                case "Ch 1":
                    chan = EightSeriesSignals._1;
                    break;
                case "Ch 2":
                    chan = EightSeriesSignals._2;
                    break;
                case "Ch 3":
                    chan = EightSeriesSignals._3;
                    break;
                case "Ch 4":
                    chan = EightSeriesSignals._4;
                    break;
                case "Ch 5":
                    chan = EightSeriesSignals._5;
                    break;
                case "Ch 6":
                    chan = EightSeriesSignals._6;
                    break;
                case "Ch 7":
                    chan = EightSeriesSignals._7;
                    break;
                case "Ch 8":
                    chan = EightSeriesSignals._8;
                    break;
                case "Ch 9":
                    chan = EightSeriesSignals._9;
                    break;
                case "Ch 10":
                    chan = EightSeriesSignals._10;
                    break;
                case "Ch 11":
                    chan = EightSeriesSignals._11;
                    break;
                case "Ch 12":
                    chan = EightSeriesSignals._12;
                    break;
                case "Ch 13":
                    chan = EightSeriesSignals._13;
                    break;
                case "Ch 14":
                    chan = EightSeriesSignals._14;
                    break;
                case "Ch 15":
                    chan = EightSeriesSignals._15;
                    break;
                case "Ch 16":
                    chan = EightSeriesSignals._16;
                    break;
                case "Ch 17":
                    chan = EightSeriesSignals._17;
                    break;
                case "Ch 18":
                    chan = EightSeriesSignals._18;
                    break;
                case "Ch 19":
                    chan = EightSeriesSignals._19;
                    break;
                case "Ch 20":
                    chan = EightSeriesSignals._20;
                    break;
                case "Ch 21":
                    chan = EightSeriesSignals._21;
                    break;
                case "Ch 22":
                    chan = EightSeriesSignals._22;
                    break;
                case "Ch 23":
                    chan = EightSeriesSignals._23;
                    break;
                case "Ch 24":
                    chan = EightSeriesSignals._24;
                    break;
                case "Ch 25":
                    chan = EightSeriesSignals._25;
                    break;
                case "Ch 26":
                    chan = EightSeriesSignals._26;
                    break;
                case "Ch 27":
                    chan = EightSeriesSignals._27;
                    break;
                case "Ch 28":
                    chan = EightSeriesSignals._28;
                    break;
                case "Ch 29":
                    chan = EightSeriesSignals._29;
                    break;
                case "Ch 30":
                    chan = EightSeriesSignals._30;
                    break;
                case "Ch 31":
                    chan = EightSeriesSignals._31;
                    break;
                case "Ch 32":
                    chan = EightSeriesSignals._32;
                    break;


            }
            // A button with black text raises HideSettings for its channel and stops there. Any
            // other button copies its label into ArmToggle and asks listeners to show that
            // channel.
            if (oldValue.TextColor == Art.BlackText)
            {
                HideSettings.Invoke(sender, new ChannelEventArg(chan, SignalType.Channel_asActual, false, 0, 0, false, false));
                return;
            }
            else
            {
                ArmToggle.Text = name;
            }

            SwitchChannelShowing.Invoke(this, new ChannelNameArgs(0, chan, SignalType.Channel_asActual, name));
        }

        /// <summary>
        /// Resets each button's background to the general button colour. It does not change text
        /// colour, which SwitchSettings reads.
        /// </summary>
        void SetButtonColors(Button[] buttons)
        {
            foreach (var button in buttons)
            {
                button.BackgroundColor = Art.GeneralButtonBackgroundColor;
            }
        }


        /// <summary>
        /// Unlike the other toggles, solo is passed to the view model even while the channel is
        /// off.
        /// </summary>
        void SoloButtonToggled(object sender, ToggledEventArgs e)
        {
            _viewModel.ToggleSolo();
        }


        private void OnPhantomToggled(object sender, ToggledEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            _viewModel.TogglePhantom();
        }

        /// <summary>
        /// Reads DelaySlider.Value directly rather than the event args. The cast to uint drops any
        /// fractional part.
        /// </summary>
        private void DelaySliderMoved(object sender, ValueChangedEventArgs e)
        {
            var displayValue = (uint)(DelaySlider.Value);
            _viewModel.SetDelay(displayValue);
        }


        /// <summary>
        /// Forwards the ISO toggle to the view model only while the channel is on.
        /// </summary>
        internal void IsoTapped(object sender, EventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            _viewModel.ToggleISO();
        }




        private void LowCutEnableToggle(object sender, ToggledEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            // With toSpecific false, isEnabled is ignored and the view model flips low cut from
            // its own state.
            ToggleLowcutEnable(false, false);
        }

        /// <summary>
        /// Both the user path and the mirroring path return early while the channel is off, so the
        /// switch is not mirrored then either.
        /// </summary>
        private void ToggleLowcutEnable(bool toSpecific, bool isEnabled)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }

            // toSpecific only sets the switch state to mirror the device, with its Toggled
            // handler detached so the change is not sent back as a user toggle.
            if (toSpecific)
            {
                HPFToggle.Toggled -= LowCutEnableToggle;
                HPFToggle.IsToggled = isEnabled;
                HPFToggle.Toggled += LowCutEnableToggle;
                return;
            }

            _viewModel.ToggleLowcutEnabled();
        }

        private void PhaseButtonToggled(object sender, ToggledEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            TogglePhaseButton(false, false);
        }

        /// <summary>
        /// With toSpecific true, only the switch state is set; with false, the view model flips
        /// phase and isEnabled is unused.
        /// </summary>
        private void TogglePhaseButton(bool toSpecific, bool isEnabled)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }

            if (toSpecific)
            {
                PhaseToggle.IsToggled = isEnabled;
                return;
            }

            _viewModel.TogglePhase();

        }

        private void LimiterButtonToggled(object sender, ToggledEventArgs e)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }
            ToggleLimiterButton(false, false);
        }

        /// <summary>
        /// Same shape as TogglePhaseButton: toSpecific sets the limiter switch to isEnabled;
        /// otherwise the view model toggles the limiter.
        /// </summary>
        private void ToggleLimiterButton(bool toSpecific, bool isEnabled)
        {
            if (!_viewModel.ChannelOn)
            {
                return;
            }

            if (toSpecific)
            {
                LimiterToggle.IsToggled = isEnabled;
                return;
            }

            _viewModel.ToggleLimter();
        }


        /// <summary>
        /// Preselects the picker entry whose Source matches the displayed source, or the first
        /// entry when none matches, then focuses the picker so it opens on that entry.
        /// </summary>
        private void SourceSelectionTapped(object sender, EventArgs e)
        {
            // FindIndex returns -1 when no entry matches, which the branch below handles.
            var displayTarget = _viewModel.SelectableSourceValues.FindIndex(s => s.Source == _viewModel.SourceDisplay.Source);

            if (displayTarget >= 0)
            {
                SourcePicker.SelectedIndex = displayTarget;
            }
            else
            {
                SourcePicker.SelectedIndex = 0;
            }

            SourcePicker.Focus();
        }

        private void SourcePickerFocused(object sender, FocusEventArgs e)
        {

        }

        /// <summary>
        /// The choice is applied only when the picker loses focus. A selection that is not
        /// InputSourceMetadata, or no selection at all, leaves the source unchanged.
        /// </summary>
        private void SourcePickerUnFocused(object sender, FocusEventArgs e)
        {
            var newInput = SourcePicker.SelectedItem as InputSourceMetadata;
            if (newInput == null)
            {
                return;
            }
            if (newInput.Source == _viewModel.Source)
            {
                //short-circuit to prevent the UI from even thinking about changing
                return;
            }
            InputSource inputEnum = newInput.Source;
            _viewModel.SetSource(inputEnum, false);
        }



        /// <summary>
        /// Only opens the picker; the frequency is applied in HPFPickerUnFocused.
        /// </summary>
        private void HPFSelectionTapped(object sender, EventArgs e)
        {
            HPFPicker.Focus();
        }


        /// <summary>
        /// An unchanged HPFDisplay sends nothing. While the channel is off, the display is reverted
        /// to the current low-cut frequency, and SetLowcutFrequency is then called with that
        /// reverted value.
        /// </summary>
        private void HPFPickerUnFocused(object sender, FocusEventArgs e)
        {
            if (_viewModel.HPFDisplay == _viewModel.LowcutFrequency)
            {
                return;
            }
            if (!_viewModel.ChannelOn)
            {
                _viewModel.HPFDisplay = _viewModel.LowcutFrequency;
            }

            _viewModel.SetLowcutFrequency(_viewModel.HPFDisplay);
            return;
        }

    }
}
