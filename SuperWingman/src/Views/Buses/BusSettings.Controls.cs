/*
 * Drives the controls of a bus or analog-output settings panel. It lays out and labels the
 * navigation buttons for each device model, copies device-side changes (mute, solo, link, limiter,
 * delay, fader, names, routing) into the controls, and turns user input back into view-model
 * requests. Handlers for incoming changes first check that the event concerns the channel, bus or
 * output currently shown. Most then detach the control's own Toggled or ValueChanged handler while
 * setting its value, so the update is not sent back out. Fader echo is handled instead by the
 * _faderOriginIsCode flag and a 100 ms quiet window after a drag ends. Meter data arrives through
 * the MeterUpdates setter, and the highlighted navigation button tells SwitchSettings to hide the
 * panel rather than switch.
 */
using System;

using Xamarin.Forms;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using SuperWingman.Graphics;
using SuperWingman.Utilities;
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Models.Buses;
using SuperWingman.Models.Connection;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.AnalogOutputs;

using static SuperWingman.Models.EightSeriesSignals;
using static SuperWingman.MidiCommunication.TelneMex;

namespace SuperWingman.Views.Buses
{
    /// <summary>
    /// Bus/Out panel of tech meters (fader, mute, etc.)
    /// </summary>
    public partial class BusSettings : ContentView, IMeterUpdateSink
    {
        #region ConfigureView

        /// <summary>
        /// Check our view type and device model to label and show/hide the proper bus or output nav buttons
        /// </summary>
        public void ConfigureView(BusesViewType type)
        {
            // Only the three model cases change the column widths and Ch9–Ch12 visibility; any
            // other model keeps whatever layout the previous call left in place.
            switch (_viewModel.DeviceModel)
            {
                case ModelID.Scorpio:
                    // Scorpio shows ten bus buttons in bus view (Ch9 and Ch10 added) and all
                    // twelve in output view.
                    if (type == BusesViewType.Bus)
                    {
                        //in case this was just an output view before configuring for Scorpio bus view
                        Xtra_Col1.Width = GridLength.Star;
                        Xtra_Col2.Width = GridLength.Star;
                        Xtra_Col3.Width = new GridLength(0);
                        Xtra_Col4.Width = new GridLength(0);

                        Ch9.IsVisible = true;
                        Ch10.IsVisible = true;
                        Ch11.IsVisible = false;
                        Ch12.IsVisible = false;
                    }
                    else
                    {
                        Xtra_Col1.Width = GridLength.Star;
                        Xtra_Col2.Width = GridLength.Star;
                        Xtra_Col3.Width = GridLength.Star;
                        Xtra_Col4.Width = GridLength.Star;

                        Ch9.IsVisible = true;
                        Ch10.IsVisible = true;
                        Ch11.IsVisible = true;
                        Ch12.IsVisible = true;
                    }
                    break;
                // On the 888 the bus view stops at eight buttons, while the output view adds Ch9
                // and Ch10.
                case ModelID._888:
                    if (type == BusesViewType.Bus)
                    {
                        Xtra_Col1.Width = new GridLength(0);
                        Xtra_Col2.Width = new GridLength(0);
                        Xtra_Col3.Width = new GridLength(0);
                        Xtra_Col4.Width = new GridLength(0);

                        Ch9.IsVisible = false;
                        Ch10.IsVisible = false;
                        Ch11.IsVisible = false;
                        Ch12.IsVisible = false;
                    }
                    else
                    {
                        Xtra_Col1.Width = GridLength.Star;
                        Xtra_Col2.Width = GridLength.Star;
                        Xtra_Col3.Width = new GridLength(0);
                        Xtra_Col4.Width = new GridLength(0);

                        Ch9.IsVisible = true;
                        Ch10.IsVisible = true;
                        Ch11.IsVisible = false;
                        Ch12.IsVisible = false;
                    }
                    break;
                // The 833 uses one layout for both view types, with ten buttons.
                case ModelID._833:
                    Xtra_Col1.Width = GridLength.Star;
                    Xtra_Col2.Width = GridLength.Star;
                    Xtra_Col3.Width = new GridLength(0);
                    Xtra_Col4.Width = new GridLength(0);

                    Ch9.IsVisible = true;
                    Ch10.IsVisible = true;
                    Ch11.IsVisible = false;
                    Ch12.IsVisible = false;
                    break;
            }

            // The stereo bus labels never change; only their visibility and column widths depend
            // on model and type below.
            BusL.Text = "Bus L";
            BusR.Text = "Bus R";

            // The 833 gets mixed labels in both view types: four buses, the L/R outputs and X1–X4
            // on one row. It returns before the type-based labels below can overwrite them. Ch11
            // and Ch12 keep their earlier text but are hidden by the switch above.
            if (_viewModel.DeviceModel == ModelID._833)
            {

                BusL.IsVisible = true;
                BusR.IsVisible = true;
                Row0Col.Width = GridLength.Star;
                Row1Col.Width = GridLength.Star;
                Ch1.Text = "Bus 1";
                Ch2.Text = "Bus 2";
                Ch3.Text = "Bus 3";
                Ch4.Text = "Bus 4";
                Ch5.Text = "L Out";
                Ch6.Text = "R Out";
                Ch7.Text = "X1";
                Ch8.Text = "X2";
                Ch9.Text = "X3";
                Ch10.Text = "X4";
                return;
            }

            // The stereo bus buttons show only in bus view. Setting their columns to zero width
            // removes the space as well as the buttons.
            if (type == BusesViewType.Bus)
            {
                BusL.IsVisible = true;
                BusR.IsVisible = true;
                Row0Col.Width = GridLength.Star;
                Row1Col.Width = GridLength.Star;
            }
            else
            {
                BusL.IsVisible = false;
                BusR.IsVisible = false;

                Row0Col.Width = new GridLength(0);
                Row1Col.Width = new GridLength(0);
            }

            // Each button takes its bus name or its output name from the same index; for example,
            // Ch3 reads "Bus 3" in bus view and "X1" in output view.
            Ch1.Text = type == BusesViewType.Bus ? "Bus 1" : "L Out";
            Ch2.Text = type == BusesViewType.Bus ? "Bus 2" : "R Out";
            Ch3.Text = type == BusesViewType.Bus ? "Bus 3" : "X1";
            Ch4.Text = type == BusesViewType.Bus ? "Bus 4" : "X2";
            Ch5.Text = type == BusesViewType.Bus ? "Bus 5" : "X3";
            Ch6.Text = type == BusesViewType.Bus ? "Bus 6" : "X4";
            Ch7.Text = type == BusesViewType.Bus ? "Bus 7" : "X5";
            Ch8.Text = type == BusesViewType.Bus ? "Bus 8" : "X6";
            Ch9.Text = type == BusesViewType.Bus ? "Bus 9" : "X7";
            Ch10.Text = type == BusesViewType.Bus ? "Bus 10" : "X8";
            Ch11.Text = type == BusesViewType.Bus ? "Bus 11" : "X9";
            Ch12.Text = type == BusesViewType.Bus ? "Bus 12" : "X10";
        }

        #endregion

        #region Fader

        /// <summary>
        /// Set while the user holds the fader, so UpdateFaderReading leaves the slider position
        /// alone.
        /// </summary>
        void FaderDragStarted(object sender, EventArgs e) => _draggingFader = true;

        internal void FaderDragCompleted(object sender, EventArgs e)
        {
            // Records the release time. UpdateFaderReading drops device fader values for 100 ms
            // after it, so a late echo of an older value cannot pull the slider back.
            _lastFaderDrag = DateTime.Now;
            _draggingFader = false;
        }

        void DelayDragStarted(object sender, EventArgs e) => _draggingDelay = true;

        internal void DelayDragCompleted(object sender, EventArgs e)
        {
            _lastDelayDrag = DateTime.Now;
            _draggingDelay = false;
        }

        #endregion

        #region Limiter

        void BusLimiterEnableChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            // A device-side limiter change is applied only when it concerns the channel on screen.
            // The Toggled handler is detached while IsToggled is set, because the programmatic
            // change would otherwise fire LimiterButtonToggled and send a toggle back to the
            // device.
            if (_viewModel.CurrentChannel == e.Channel)
            {
                LimiterToggle.Toggled -= LimiterButtonToggled;
                ToggleLimiterButton(true, e.Value);
                LimiterToggle.Toggled += LimiterButtonToggled;
            }
        }

        #endregion

        #region Mute
        void MuteChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                // Uses the same detach, set, reattach order as the limiter, so showing the device
                // state does not issue a new mute request.
                MuteToggle.Toggled -= MuteButtonToggled;
                ToggleMuteButton(true, e.Value);
                MuteToggle.Toggled += MuteButtonToggled;
            }
        }
        #endregion

        #region Link
        void LinkChanged(object sender, ChannelEventArg e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                LinkToggle.Toggled -= LinkButtonToggled;
                ToggleLinkButton(true, e.Pressed);

                // Linked-state listeners are notified while LinkToggle is still detached, so
                // nothing they change on screen can trigger a link request from this toggle.
                _viewModel.LinkedStateManager.NotifyListeners();
                LinkToggle.Toggled += LinkButtonToggled;
            }
        }
        #endregion

        #region Solo
        void SoloChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                // Solo follows the same detach, set, reattach order.
                SoloToggle.Toggled -= SoloButtonToggled;
                ToggleSoloButton(true, e.Value);
                SoloToggle.Toggled += SoloButtonToggled;
            }
        }
        #endregion

        #region Outputs

        void OutputPlayMuteChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                // There is no detach here because TogglePlayMuteButton unhooks
                // PlayMuteButtonToggled itself when toSpecific is true.
                TogglePlayMuteButton(true, e.Value);
            }
        }

        void OutputStopMuteChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                // Stop mute and record mute below detach their handlers here, at the caller.
                StopMuteToggle.Toggled -= StopMuteButtonToggled;
                ToggleStopMuteButton(true, e.Value);
                StopMuteToggle.Toggled += StopMuteButtonToggled;
            }
        }

        void OutputRecMuteChanged(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                RecMuteToggle.Toggled -= RecMuteButtonToggled;
                ToggleRecMuteButton(true, e.Value);
                RecMuteToggle.Toggled += RecMuteButtonToggled;
            }
        }

        void OutputNameChanged(object sender, ChannelSettingsUpdateArg<string> e)
        {
            // A name is shown only when the panel's view type matches the kind of channel renamed,
            // so an output rename cannot overwrite a bus name on screen and vice versa.
            if (_viewModel.CurrentChannel == e.Channel && _currentViewType == BusesViewType.Output)
            {
                TrackNameEntry.Text = e.Value;
            }
        }

        void BusNameChanged(object sender, ChannelSettingsUpdateArg<string> e)
        {
            if (_viewModel.CurrentChannel == e.Channel && _currentViewType == BusesViewType.Bus)
            {
                TrackNameEntry.Text = e.Value;
            }
        }

        #endregion

        void ChannelNameChangedFromApp(object sender, EventArgs args)
        {
            if (_currentViewType == BusesViewType.Bus)
            {
                // The entry text is written back as a bus name or an output name depending on the
                // view type, always for the channel shown.
                _viewModel.UpdateBusName(_viewModel.CurrentChannel, TrackNameEntry.Text);
            }
            else
            {
                _viewModel.UpdateOutputName(_viewModel.CurrentChannel, TrackNameEntry.Text);
            }
        }

        #region Routing Changes
        /// <summary>
        /// Event from Buses that routing has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IsoRoutingChanged(object sender, BusRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            // Bus routing events are ignored in output view; the analog-output handlers below use
            // the reverse check.
            if (IsOutput) return;

            //ignore if signal updates are for a bus we aren't looking at, or if the element at that index is null
            if (_viewModel.CurrentBus == e.Destination && _isoElements[(byte)e.Source] != null)
            {
                _isoElements[(byte)e.Source].UpdateIsoRoutingValue(e.RouteValue);
            }
        }

        private void BusRoutingChanged(object sender, BusRoutingEventArgs<Bus, bool> e)
        {
            if (IsOutput) return;

            //ignore if signal updates are for a bus we aren't looking at, or if the element at that index is null
            if (_viewModel.CurrentBus == e.Destination && _busElements[(byte)e.Source] != null)
            {
                _busElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
            }
        }

        private void ComReturnRoutingChanged(object sender, BusRoutingEventArgs<ComReturn, bool> e)
        {
            if (IsOutput) return;

            //ignore if signal updates are for a bus we aren't looking at, or if the element at that index is null
            if (_viewModel.CurrentBus == e.Destination && _comReturnElements[(byte)e.Source] != null)
            {
                _comReturnElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
            }
        }

        private void IsoToAnalogOutputRoutingChange(object sender, AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            // Output routing events apply only in output view and only to the output currently
            // selected.
            if (!IsOutput) return;

            //ignore if signal updates are for an output we aren't looking at, or if the element at that index is null
            if (_viewModel.CurrentAnalogOutput == e.Output && _isoElements[(byte)e.Source] != null)
            {
                _isoElements[(byte)e.Source].UpdateIsoRoutingValue(e.RouteValue);
            }
        }

        private void BusToAnalogOutputRoutingChange(object sender, AnalogOutputRoutingEventArgs<Bus, bool> e)
        {
            if (!IsOutput) return;

            //ignore if signal updates are for an output we aren't looking at, or if the element at that index is null
            if (_viewModel.CurrentAnalogOutput == e.Output && _busElements[(byte)e.Source] != null)
            {
                _busElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
            }
        }

        private void ComReturnToAnalogOutputRoutingChange(object sender, AnalogOutputRoutingEventArgs<ComReturn, bool> e)
        {
            if (!IsOutput) return;

            //ignore if signal updates are for an output we aren't looking at, or if the element at that index is null
            if (_viewModel.CurrentAnalogOutput == e.Output && _comReturnElements[(byte)e.Source] != null)
            {
                _comReturnElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
            }
        }

        #endregion

        #region Toggles

        /// <summary>
        /// The switch has already flipped, so the arguments are ignored and ToggleMuteButton asks
        /// the view model to toggle mute. The _muteToggledFromApp flag is set after that call
        /// because ToggleMuteButton clears it on entry.
        /// </summary>
        void MuteButtonToggled(object sender, EventArgs args)
        {
            ToggleMuteButton(false, false);
            _muteToggledFromApp = true;
        }

        void OnUpdateFader(object sender, ChannelEventArg e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                UpdateFaderReading(e.FaderValue);
            }
        }

        void UpdateFaderReading(ushort value)
        {
            // Device values that arrive within 100 ms of the user releasing the fader are dropped
            // entirely, label included.
            if ((DateTime.Now - _lastFaderDrag).TotalMilliseconds < 100)
            {
                return;
            }

            // Output faders and channel/bus faders use different dB spans and different offsets
            // for the bottom of the scale.
            float range = _isOutputFader ? FaderRangeOutput : FaderRangeChannelBus;

            //fader value from code is (0-16383), map it into the fader's dB range
            float faderReadingDB = (value / 16383f * range) - (_isOutputFader ? FaderRangeOutput : FaderRange);

            //sometimes it's not a whole number, round just to show the dB
            faderReadingDB = (float)Math.Round(faderReadingDB);

            // The label gets the whole-dB value, while the slider below is driven from the raw
            // 0–16383 value.
            UpdateFaderText(faderReadingDB);

            //if we aren't dragging, update the interface slider. 
            if (!_draggingFader)
            {
                //map the value from 0-16383 to 0-1
                float faderValue = SpecialFunctions.MapValues(0, 16383, 0, 1, value);

                // The flag is raised before Value is set, so FaderMoved recognises the resulting
                // ValueChanged event as coming from code and does not send it to the device.
                _faderOriginIsCode = true;
                FaderSlider.Value = faderValue;
            }
        }

        void FaderMoved(object sender, ValueChangedEventArgs e)
        {
            //if the event came from the app updating the interface, just return
            if (_faderOriginIsCode)
            {
                // The flag is consumed by a single event, so the next user move is processed
                // normally.
                _faderOriginIsCode = false;
                return;
            }

            // The 0–1 slider position is turned into dB with the same span and offset as
            // UpdateFaderReading and then rounded, so the code sent below always stands for a
            // whole dB value.
            float range = _isOutputFader ? FaderRangeOutput : FaderRangeChannelBus;
            float valueAsDB = ((float)e.NewValue * range) - (_isOutputFader ? FaderRangeOutput : FaderRange);

            //clean up rounding error
            valueAsDB = (float)Math.Round(valueAsDB);

            // The top of the scale is 0 dB for outputs and +16 dB for channels and buses; the
            // bottom is the negated offset.
            var min = (_isOutputFader ? FaderRangeOutput : FaderRange) * -1;
            var max = _isOutputFader ? 0 : 16;

            //take the value, which has a range of [FaderMIN : FaderMAX], and intrapolate it within the range of [0, 127*127+127] (0-16383)
            var code = (ushort)(((valueAsDB - min) / (max - min)) * (0x7F * 0x80 + 0x7F));

            // At the ends, valueAsDB equal to max gives (max-min)/(max-min) * 16383 = 16383, and
            // equal to min gives 0. 0x7F * 0x80 + 0x7F is 127 * 128 + 127 = 16383, the largest
            // value two 7-bit bytes can carry.
            UpdateFaderText(valueAsDB);

            // The computed code is raised through ChannelFaderUpdated for the current channel; the
            // slider is not set again here, since the user is moving it.
            ChannelFaderUpdated(this, new ChannelEventArg(_viewModel.CurrentChannel, SignalType.BusOrOutput_asActual, false, 0, code, false, false));
        }

        internal void UpdateFaderText(float faderValue)
        {
            // This is the default text for the bottom of the scale.
            string faderStr = "-Inf";

            //bottom of the range shows "-Inf"; the threshold sits slightly above it because the value is a float
            var ceil = ((_isOutputFader ? FaderRangeOutput : FaderRange) - 0.1f) * -1;
            // For a bottom value of -R the threshold is -(R - 0.1), so -R itself stays "-Inf"
            // while -R + 1 is shown in dB. The format pads to five characters with one decimal:
            // -12 reads "-12.0 dB" and 3 reads "  3.0 dB".
            if (faderValue >= ceil)
            {
                faderStr = string.Format("{0,5:F1} dB", faderValue);
            }

            FaderLabel.Text = faderStr;
        }

        void DelaySliderMoved(object sender, ValueChangedEventArgs e)
        {
            // The cast truncates the slider's double to whole milliseconds, and every ValueChanged
            // sends a delay request for the current channel.
            var val = (uint)DelaySlider.Value;
            _viewModel.SetBusDelay(_viewModel.CurrentChannel, val);
        }

        void UpdateDelayReading(object sender, ChannelSettingsUpdateArg<uint> e)
        {
            // Delay updates for other channels are dropped before the label changes.
            if (e.Channel != _viewModel.CurrentChannel)
            {
                return;
            }

            DelayLabel.Text = string.Format("{0} ms", e.Value);

            // The slider handler is detached while the device value is applied; otherwise this
            // would send the same delay straight back.
            DelaySlider.ValueChanged -= DelaySliderMoved;
            DelaySlider.Value = e.Value;
            DelaySlider.ValueChanged += DelaySliderMoved;
        }

        void LimiterButtonToggled(object sender, ToggledEventArgs e)
        {
            //since toggle has already happened, provide same bool to negate function
            ToggleLimiterButton(false, false);
        }

        /// <summary>
        /// The negated solo state is passed, but ToggleSoloButton's non-specific path reads and
        /// negates the state itself, so the argument has no effect there.
        /// </summary>
        void SoloButtonToggled(object sender, ToggledEventArgs e) => ToggleSoloButton(false, !_viewModel.GetSolo(_viewModel.CurrentChannel));

        void RecMuteButtonToggled(object sender, ToggledEventArgs e)
        {
            //since toggle has already happened, provide same bool to negate function
            ToggleRecMuteButton(false, false);
        }

        void StopMuteButtonToggled(object sender, ToggledEventArgs e)
        {
            //since toggle has already happened, provide same bool to negate function
            ToggleStopMuteButton(false, false);
        }

        void PlayMuteButtonToggled(object sender, ToggledEventArgs e)
        {
            //since toggle has already happened, provide same bool to negate function
            TogglePlayMuteButton(false, false);
        }

        /// <summary>
        /// Device updates call this with toSpecific true, which sets the switch to isEnabled. Taps
        /// call it with toSpecific false, which ignores isEnabled, reads the view model's current
        /// limiter state and requests its inverse.
        /// </summary>
        void ToggleLimiterButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                LimiterToggle.IsToggled = isEnabled;
            }
            else
            {
                _viewModel.ToggleBusLimiter(_viewModel.CurrentChannel, !_viewModel.GetBusLimiterEnabled(_viewModel.CurrentChannel));
            }
        }

        void ToggleArmButton(object sender, EventArgs e)
        {
            // The arm target starts as the channel shown. X outputs leave at once, and when the
            // selected bus is L or R the stereo bus signal replaces the channel, so the recordable
            // check applies to the stereo bus.
            EightSeriesSignals src = _viewModel.CurrentChannel;
            //return early if we're trying to arm an x out
            if (src >= EightSeriesSignals.X1 && src <= EightSeriesSignals.X10) return;
           
            //get the bus so we can test if it's stereo or not
            if (_viewModel.CurrentBus == Bus.L) src = EightSeriesSignals.BusL;
            else if (_viewModel.CurrentBus == Bus.R) src = EightSeriesSignals.BusR;
            
            //check the target of arm switch; recordable start is stereo bus L
            if (!_viewModel.GetRecordable(src))
            {
                //show alert only for mono bus
                if (src < EightSeriesSignals.BusL)
                {
                    // The cannot-arm alert is raised only for signals ordered before BusL in the
                    // enum; a stereo bus that is not recordable returns silently.
                    ShowCantArmAlert?.Invoke(this, new EventArgs());
                }
                
                return;
            }

            // When IsLinkedAndEven_busout holds for the shown channel, the request names the
            // signal whose byte value is one lower (for example 4 becomes 3) instead of the
            // channel itself.
            if (_viewModel.LinkedStateManager.IsLinkedAndEven_busout(_viewModel.CurrentChannel))
            {
                _viewModel.ArmStatusChangeRequest(this, new ChannelEventArg((EightSeriesSignals)((byte)_viewModel.CurrentChannel - 1), SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
            }
            else
            {
                _viewModel.ArmStatusChangeRequest(this, new ChannelEventArg(_viewModel.CurrentChannel, SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
            }
        }

        /// <summary>
        /// Unlike the other toggles, the non-specific path passes isLinked through unchanged, so
        /// LinkButtonToggled must supply the negated current state.
        /// </summary>
        void ToggleLinkButton(bool toSpecific, bool isLinked)
        {
            if (toSpecific)
            {
                LinkToggle.IsToggled = isLinked;
            }
            else
            {
                _viewModel.ToggleBusLinked(_viewModel.CurrentChannel, isLinked);
            }
        }

        void LinkButtonToggled(object sender, ToggledEventArgs e) => ToggleLinkButton(false, !_viewModel.GetLinked(_viewModel.CurrentChannel));

        void ToggleMuteButton(bool toSpecific, bool isMuted)
        {
            // Every call clears _muteToggledFromApp, whether it comes from the device or from a
            // tap.
            if (_muteToggledFromApp)
            {
                _muteToggledFromApp = false;
            }

            if (toSpecific)
            {
                MuteToggle.IsToggled = isMuted;
            }
            else
            {
                // ToggleBusMute takes no target state, so the view model chooses the new mute
                // value.
                _viewModel.ToggleBusMute(_viewModel.CurrentChannel);
            }
        }

        void ToggleSoloButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                SoloToggle.IsToggled = isEnabled;
            }
            else
            {
                _viewModel.ToggleBusSolo(_viewModel.CurrentChannel, !_viewModel.GetSolo(_viewModel.CurrentChannel));
            }
        }

        void ToggleRecMuteButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                RecMuteToggle.IsToggled = isEnabled;
            }
            else
            {
                // Record mute, stop mute and play mute each read the current output state from the
                // view model and request its inverse.
                _viewModel.ToggleRecordMute(_viewModel.CurrentChannel, !_viewModel.GetOutputRecordMute(_viewModel.CurrentChannel));
            }
        }

        void ToggleStopMuteButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                StopMuteToggle.IsToggled = isEnabled;
            }
            else
            {
                _viewModel.ToggleStopMute(_viewModel.CurrentChannel, !_viewModel.GetOutputStopMute(_viewModel.CurrentChannel));
            }
        }

        void TogglePlayMuteButton(bool toSpecific, bool isEnabled)
        {
            // Unlike the other Toggle methods, this one detaches its own handler, so
            // OutputPlayMuteChanged does not need to.
            if (toSpecific)
            {
                PlayMuteToggle.Toggled -= PlayMuteButtonToggled;
                PlayMuteToggle.IsToggled = isEnabled;
                PlayMuteToggle.Toggled += PlayMuteButtonToggled;
            }
            else
            {
                _viewModel.TogglePlayMute(_viewModel.CurrentChannel, !_viewModel.GetOutputPlayMute(_viewModel.CurrentChannel));
            }
        }
        #endregion

        #region Meter Updating

        /// <summary>
        /// Set to update from decoded meter data
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            // Each assignment stores the args and redraws the meters at once, on the thread doing
            // the assignment.
            set
            {
                _meterData = value;
                UpdateMeters();
            }
        }

        void UpdateMeters()
        {
            // Empty channel data clears all three meters.
            if (_meterData.ChannelMeters.Length == 0)
            {
                LeftMeter.Clear();
                RightMeter.Clear();
                _meter.Clear();
                return;
            }

            // The left and right meters take the first two entries only when more than two are
            // present. With one or two entries they keep their last drawing while the channel
            // meter still updates.
            if (_meterData.ChannelMeters.Length > 2)
            {
                LeftMeter.Update(_meterData.ChannelMeters[0]);
                RightMeter.Update(_meterData.ChannelMeters[1]);
            }

            // The current channel's meter comes from the view model's ChannelMeters, indexed by
            // the enum's byte value, not from _meterData.
            var src_meter = _viewModel.ChannelMeters[(byte)_viewModel.CurrentChannel];
            _meter.Update(src_meter);
        }

        #endregion

        #region Bus/Analog Out Switching
        internal void SwitchSettings(object sender, EventArgs args)
        {
            // The sender must be a Button, or the cast throws.
            Button TappedButton = (Button)sender;
            string displayedText = TappedButton.Text; //a button marked Bus 3: 5-8 would be highlighted to Bus 3, but the underlying string is used to find the bus itself.

            //if this is the thing tapped, don't do the message because it would use this button's underlying string.
            if (TappedButton.TextColor == Art.BlackText)
            {
                // The highlighted button is recognised by its BlackText colour, set by
                // UpdateNavCurrent, so tapping the current bus closes the panel instead of
                // switching.
                HideSettings(sender, args);
                return;
            }

            // Only the part before the first ':' is used, so "Bus 3: 5-8" becomes "Bus 3"; text
            // without a colon is kept whole apart from trimming.
            displayedText = displayedText.Split(':')[0].Trim();
            ArmToggle.Text = displayedText;

            EightSeriesSignals busID = BusNameHelper.MapNameToBus(displayedText);//the underlying string is really based on the enum above
            // The arm button is relabelled, and the mapped signal is raised to ShowBusSettings
            // listeners together with the trimmed name.
            ShowBusSettings?.Invoke(this, new ChannelNameArgs(0, busID, SignalType.BusOrOutput_asActual, displayedText));
        }

        /// <summary>
        /// Provide highlight to currently selected nav. If parameter given, take on nav display
        /// </summary>
        private void UpdateNavCurrent(int newIndex)
        {
            // The previously highlighted index is reset to gray with white text first. Indices
            // 1–12 map to Ch1–Ch12 and 15/16 to BusL/BusR; any other value matches no case and
            // changes nothing.
            switch (_currentIndex)
            {
                case 1:
                    Ch1.BackgroundColor = Art.TakeEntryGray;
                    Ch1.TextColor = Art.White;
                    break;
                case 2:
                    Ch2.BackgroundColor = Art.TakeEntryGray;
                    Ch2.TextColor = Art.White;
                    break;
                case 3:
                    Ch3.BackgroundColor = Art.TakeEntryGray;
                    Ch3.TextColor = Art.White;
                    break;
                case 4:
                    Ch4.BackgroundColor = Art.TakeEntryGray;
                    Ch4.TextColor = Art.White;
                    break;
                case 5:
                    Ch5.BackgroundColor = Art.TakeEntryGray;
                    Ch5.TextColor = Art.White;
                    break;
                case 6:
                    Ch6.BackgroundColor = Art.TakeEntryGray;
                    Ch6.TextColor = Art.White;
                    break;
                case 7:
                    Ch7.BackgroundColor = Art.TakeEntryGray;
                    Ch7.TextColor = Art.White;
                    break;
                case 8:
                    Ch8.BackgroundColor = Art.TakeEntryGray;
                    Ch8.TextColor = Art.White;
                    break;
                case 9:
                    Ch9.BackgroundColor = Art.TakeEntryGray;
                    Ch9.TextColor = Art.White;
                    break;
                case 10:
                    Ch10.BackgroundColor = Art.TakeEntryGray;
                    Ch10.TextColor = Art.White;
                    break;
                case 11:
                    Ch11.BackgroundColor = Art.TakeEntryGray;
                    Ch11.TextColor = Art.White;
                    break;
                case 12:
                    Ch12.BackgroundColor = Art.TakeEntryGray;
                    Ch12.TextColor = Art.White;
                    break;
                case 15:
                    BusL.BackgroundColor = Art.TakeEntryGray;
                    BusL.TextColor = Art.White;
                    break;
                case 16:
                    BusR.BackgroundColor = Art.TakeEntryGray;
                    BusR.TextColor = Art.White;
                    break;
            }

            // The new index gets a white background and BlackText, the colour SwitchSettings
            // checks to detect the current button.
            switch (newIndex)
            {
                case 1:
                    Ch1.BackgroundColor = Art.White;
                    Ch1.TextColor = Art.BlackText;
                    break;
                case 2:
                    Ch2.BackgroundColor = Art.White;
                    Ch2.TextColor = Art.BlackText;
                    break;
                case 3:
                    Ch3.BackgroundColor = Art.White;
                    Ch3.TextColor = Art.BlackText;
                    break;
                case 4:
                    Ch4.BackgroundColor = Art.White;
                    Ch4.TextColor = Art.BlackText;
                    break;
                case 5:
                    Ch5.BackgroundColor = Art.White;
                    Ch5.TextColor = Art.BlackText;
                    break;
                case 6:
                    Ch6.BackgroundColor = Art.White;
                    Ch6.TextColor = Art.BlackText;
                    break;
                case 7:
                    Ch7.BackgroundColor = Art.White;
                    Ch7.TextColor = Art.BlackText;
                    break;
                case 8:
                    Ch8.BackgroundColor = Art.White;
                    Ch8.TextColor = Art.BlackText;
                    break;
                case 9:
                    Ch9.BackgroundColor = Art.White;
                    Ch9.TextColor = Art.BlackText;
                    break;
                case 10:
                    Ch10.BackgroundColor = Art.White;
                    Ch10.TextColor = Art.BlackText;
                    break;
                case 11:
                    Ch11.BackgroundColor = Art.White;
                    Ch11.TextColor = Art.BlackText;
                    break;
                case 12:
                    Ch12.BackgroundColor = Art.White;
                    Ch12.TextColor = Art.BlackText;
                    break;
                case 15:
                    BusL.BackgroundColor = Art.White;
                    BusL.TextColor = Art.BlackText;
                    break;
                case 16:
                    BusR.BackgroundColor = Art.White;
                    BusR.TextColor = Art.BlackText;
                    break;
            }

        }
        #endregion

        /// <summary>
        /// Tapping anywhere on the name row moves focus to the entry.
        /// </summary>
        private void TrackNameRowTapped(object sender, EventArgs e) => TrackNameEntry.Focus();
    }
}
