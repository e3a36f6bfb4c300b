/*
 * Shows and edits the settings of one mixer bus or analog output in a Xamarin.Forms view: name,
 * fader, limiter or delay, mute, solo, link, the three transport mutes and a routing matrix.
 * SetCurrentChannel must run first. It stores the channel in the view model, lays the grid rows
 * out for the view type, and then pushes the model's current values through the same handlers that
 * react to model change events. After that, user actions call view-model toggles and setters, and
 * model events come back filtered by CurrentChannel and view type. Guard flags, and detaching a
 * control's handler while code sets it, keep model-driven updates from being sent back as user
 * actions.
 */
using System;
using System.Linq;
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Models.AnalogOutputs;
using SuperWingman.Models.Buses;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.MidiCommunication;
using static SuperWingman.MidiCommunication.TelneMex;
using SuperWingman.Utilities;
using Xamarin.Forms;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Buses
{
    public partial class BusSettingsMobile : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Selects the channel to show and rebuilds the whole view for it. channelName only labels
        /// ArmToggle, and chan drives every model lookup.
        /// </summary>
        public void SetCurrentChannel(string channelName, EightSeriesSignals chan, BusesViewType busViewType)
        {
            //Config options
            MidiBankHelper.BusesOrOuts = busViewType;
            MidiBankHelper.SingleViewMode = true;

            // Stored before anything else, because the bus and output mapping calls below read
            // _viewModel.CurrentChannel rather than chan.
            _viewModel.CurrentChannel = chan;

            // Width of the link label column. 60 is kept only for the bus pair 32-33 and for
            // single-digit bus pairs; the other cases below widen it.
            double limitLinkWidth = 60;

            if (busViewType == BusesViewType.Bus)
            {
                _viewModel.CurrentBus = BusNameHelper.GetBusMappingForChannel(_viewModel.CurrentChannel);
                _viewModel.CurrentChannel_isOutput = false;

                // Channel values 32 and 33 form the L-R pair. Every other bus value is turned into
                // a pair of numbers below.
                if ((byte)chan >= 32 && (byte)chan <= 33)
                {
                    LinkLabel.Text = "Link L-R:";
                }
                else {
                    // Pairs each bus with its neighbour. For chan 35: chanIndex 3 is odd, so the
                    // other becomes 2, then 1, and outputNumber is 2, giving "Link 1-2:". For chan
                    // 34: 2 is even, so the other becomes 3, then 2, and outputNumber is 1, giving
                    // the same label. Both members of a pair therefore show one label.
                    byte chanIndex = (byte)((byte)chan - 32);
                    int otherChanNumber = chanIndex;
                    if(otherChanNumber %2 == 1)
                    {
                        otherChanNumber --;
                    }
                    else
                    {
                        otherChanNumber ++;
                    }
                    otherChanNumber -= 1;
                    int outputNumber = chanIndex - 1;
                    int maxChan = Math.Max(outputNumber, otherChanNumber);
                    int minChan = Math.Min(outputNumber, otherChanNumber);

                    LinkLabel.Text = $"Link {minChan}-{maxChan}:";


                    // A two-digit pair number needs a wider column. For chan 43 the label is "Link
                    // 9-10:", and the width becomes 75.
                    if(maxChan >=10)
                    {
                        limitLinkWidth = 75;
                    }

                }
            }
            else if (busViewType == BusesViewType.Output)
            {
                // For outputs, the mapping call fills left and right with the names of the pair,
                // and those names form the label. A right name starting with "X" gets the widest
                // column, 86.
                _viewModel.CurrentAnalogOutput = AnalogOutputNameHelper.GetOutputMappingForMidiBankChannel(MidiBankHelper.ToMidiBankChannel_busesAndOutputs(_viewModel.CurrentChannel), _viewModel.DeviceModel, out string left,out string right);
                _viewModel.CurrentChannel_isOutput = true;
                LinkLabel.Text = $"Link {left}-{right}:";

                if(right.StartsWith("X"))
                {
                    limitLinkWidth = 86;
                }
                else
                {
                    limitLinkWidth = 75;
                }
            }

            //Configure GUI elements
            _currentViewType = busViewType;

            //Store these
            _isOutputFader = busViewType == BusesViewType.Output;

            DelayRow.IsVisible = busViewType == BusesViewType.Output;
            LimiterRow.IsVisible = busViewType == BusesViewType.Bus;

            // Places every row element on a grid row for the view type. Hidden elements are parked
            // on row 0, so the visible ones fill the rows from 1 upward in order. The indices used
            // here, up to 15 for buses and 19 for outputs, must exist in rows_buses and
            // rows_outputs.
            switch (busViewType)
            {

                case BusesViewType.Bus:
                    ParentGrid.RowDefinitions = rows_buses;
                    // The double converts implicitly to a GridLength in absolute units.
                    LinkRow.ColumnDefinitions[0].Width = limitLinkWidth;

                    TopRow.SetValue(Grid.RowProperty, 1);
                    TopRowBorder.SetValue(Grid.RowProperty, 2);
                    NameRow.SetValue(Grid.RowProperty, 3);
                    NameRowBorder.SetValue(Grid.RowProperty, 4);
                    FaderRow.SetValue(Grid.RowProperty, 5);
                    FaderRowBorder.SetValue(Grid.RowProperty, 6);

                    //These are enabled
                    LimiterRow.IsVisible = true;
                    LimiterRow.SetValue(Grid.RowProperty, 7);
                    DelayRow.IsVisible = false;
                    DelayRow.SetValue(Grid.RowProperty, 0);

                    LimiterDelayRowBorder.SetValue(Grid.RowProperty, 8);
                    MuteRow.SetValue(Grid.RowProperty, 9);
                    MuteRowBorder.SetValue(Grid.RowProperty, 10);

                    SoloRow.IsVisible = true;
                    SoloRowBorder.IsVisible = true;
                    SoloRow.SetValue(Grid.RowProperty, 11);
                    SoloRowBorder.SetValue(Grid.RowProperty, 12);

                    LinkRow.SetValue(Grid.RowProperty, 13);
                    LinkRowBorder.SetValue(Grid.RowProperty, 14);

                    // The transport mute rows are only repositioned here. Their heights and
                    // visibility are set in ConfigureView.
                    RecordMuteRow.SetValue(Grid.RowProperty, 0);
                    RecordMuteRowBorder.SetValue(Grid.RowProperty, 0);
                    StopMuteRow.SetValue(Grid.RowProperty, 0);
                    StopMuteRowBorder.SetValue(Grid.RowProperty, 0);
                    PlayMuteRow.SetValue(Grid.RowProperty, 0);
                    PlayMuteRowBorder.SetValue(Grid.RowProperty, 0);

                    MatrixRow.SetValue(Grid.RowProperty, 15);
                    break;

                case BusesViewType.Output:
                    ParentGrid.RowDefinitions = rows_outputs;
                    LinkRow.ColumnDefinitions[0].Width = limitLinkWidth;

                    TopRow.SetValue(Grid.RowProperty, 1);
                    TopRowBorder.SetValue(Grid.RowProperty, 2);
                    NameRow.SetValue(Grid.RowProperty, 3);
                    NameRowBorder.SetValue(Grid.RowProperty, 4);
                    FaderRow.SetValue(Grid.RowProperty, 5);
                    FaderRowBorder.SetValue(Grid.RowProperty, 6);


                    LimiterRow.IsVisible = false;
                    LimiterRow.SetValue(Grid.RowProperty, 0);

                    DelayRow.IsVisible = true;
                    DelayRow.SetValue(Grid.RowProperty, 7);
                    LimiterDelayRowBorder.SetValue(Grid.RowProperty, 8);
                    MuteRow.SetValue(Grid.RowProperty, 9);
                    MuteRowBorder.SetValue(Grid.RowProperty, 10);

                    //These are disabled
                    SoloRow.IsVisible = false;
                    SoloRowBorder.IsVisible = false;
                    SoloRow.SetValue(Grid.RowProperty, 0);
                    SoloRowBorder.SetValue(Grid.RowProperty, 0);

                    // In output view, link takes rows 11-12, the rows that solo uses for buses.
                    // The three transport mutes follow in rows 13-18 and the matrix in row 19.
                    LinkRow.SetValue(Grid.RowProperty, 11);
                    LinkRowBorder.SetValue(Grid.RowProperty, 12);

                    RecordMuteRow.SetValue(Grid.RowProperty, 13);
                    RecordMuteRowBorder.SetValue(Grid.RowProperty, 14);
                    StopMuteRow.SetValue(Grid.RowProperty, 15);
                    StopMuteRowBorder.SetValue(Grid.RowProperty, 16);
                    PlayMuteRow.SetValue(Grid.RowProperty, 17);
                    PlayMuteRowBorder.SetValue(Grid.RowProperty, 18);

                    MatrixRow.SetValue(Grid.RowProperty, 19);
                    break;
            }

            // Runs after the rows are placed and after CurrentBus or CurrentAnalogOutput has been
            // set for the new channel.
            RenderRoutingMatrix();

            //Update GUI elements and attach handlers
            ArmToggle.Text = channelName;
            // The same channel value reads either the bus name or the output name, depending on
            // the view type.
            TrackNameEntry.Text = busViewType == BusesViewType.Bus ? _viewModel.GetBusName(chan) : _viewModel.GetOutputName(chan);

            // Each change handler is called directly with an argument built from the model's
            // current value. Its channel equals chan, which now equals CurrentChannel, so the
            // channel filter in each handler passes. The toggles therefore reach their initial
            // state through the same path as model events, with their Toggled handlers detached.
            // The transport mute toggles are filled in bus view too.
            BusLimiterEnableChanged(this, new ChannelSettingsModel.ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetBusLimiterEnabled(chan)));
            MuteChanged(this, new ChannelSettingsModel.ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetBusMute(chan)));
            // LinkChanged reads the linked state from the ChannelEventArg Pressed flag, so the
            // remaining arguments are left at zero and false.
            LinkChanged(this, new ChannelSettingsModel.ChannelEventArg(chan, SignalType.BusOrOutput_asActual, _viewModel.GetLinked(chan), 0, 0, false, false));
            OutputRecordMuteChanged(this, new ChannelSettingsModel.ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputRecordMute(chan)));
            OutputStopMuteChanged(this, new ChannelSettingsModel.ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputStopMute(chan)));
            OutputPlayMuteChanged(this, new ChannelSettingsModel.ChannelSettingsUpdateArg<bool>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputPlayMute(chan)));
            // This call is skipped inside UpdateFaderReading if a fader drag ended less than 100
            // ms ago.
            UpdateFaderReading(_viewModel.GetFader(chan));
            UpdateDelayReading(this, new ChannelSettingsModel.ChannelSettingsUpdateArg<uint>(chan, SignalType.BusOrOutput_asActual, _viewModel.GetOutputDelay(chan)));


            // These run last, once every control holds the state of the new channel.
            UpdateBusArms();

            RefreshListeners();
        }
        /// <summary>
        /// Configure the view for Bus or Output
        /// </summary>
        public void ConfigureView(BusesViewType type)
        {
            //Kill matrix
            HideRoutingMatrix(this, null);

            //Configure GUI elements
            RecordMute.Height = _currentViewType == BusesViewType.Output ? 50 : 0;
            // With RecordMute above, each transport mute row gets a height of 50 and its line a
            // height of 1 when _currentViewType is Output, and 0 otherwise. On a bus these rows
            // collapse as well as being hidden. The choice follows _currentViewType as set by
            // SetCurrentChannel.
            RecordMuteLine.Height = _currentViewType == BusesViewType.Output ? 1 : 0;
            RecordMuteRow.IsVisible = _currentViewType == BusesViewType.Output;
            StopMute.Height = _currentViewType == BusesViewType.Output ? 50 : 0;
            StopMuteLine.Height = _currentViewType == BusesViewType.Output ? 1 : 0;
            StopMuteRow.IsVisible = _currentViewType == BusesViewType.Output;
            PlayMute.Height = _currentViewType == BusesViewType.Output ? 50 : 0;
            PlayMuteLine.Height = _currentViewType == BusesViewType.Output ? 1 : 0;
            PlayMuteRow.IsVisible = _currentViewType == BusesViewType.Output;

        }

        /// <summary>
        /// A write-only entry point for meter data. Each assignment stores the arguments and
        /// redraws the meter at once.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                _meterData = value;
                UpdateMeters();
            }
        }

        private void UpdateMeters()
        {
            // An update with no channel meters clears the meter display rather than indexing into
            // it.
            if(_meterData.ChannelMeters.Length == 0)
            {
                _meter.Clear();
                return;
            }

            // The level shown is read from the view model's ChannelMeters, indexed by the numeric
            // value of CurrentChannel. _meterData only decides whether to clear.
            var bus = _viewModel.ChannelMeters[(int)_viewModel.CurrentChannel];
            _meter.Update( bus);

        }

        /// <summary>
        /// Bus and output names arrive on separate events for the same channel values. Matching the
        /// view type keeps a bus rename from overwriting the entry while an output is shown, and
        /// the reverse.
        /// </summary>
        private void OutputNameChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<string> e)
        {
            if (_viewModel.CurrentChannel == e.Channel && _currentViewType == BusesViewType.Output)
            {
                TrackNameEntry.Text = e.Value;
            }
        }
        private void BusNameChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<string> e)
        {
            if (_viewModel.CurrentChannel == e.Channel && _currentViewType == BusesViewType.Bus)
            {
                TrackNameEntry.Text = e.Value;
            }
        }
        /// <summary>
        /// Writes the entry's text to the model as a bus or output name, according to the current
        /// view type.
        /// </summary>
        private void ChannelNameChangedFromApp(object sender, EventArgs args)
        {

            if (_currentViewType == BusesViewType.Bus)
            {
                _viewModel.UpdateBusName(_viewModel.CurrentChannel, TrackNameEntry.Text);
            }
            else
            {
                _viewModel.UpdateOutputName(_viewModel.CurrentChannel, TrackNameEntry.Text);
            }
        }

        private void FaderDragStarted(object sender, EventArgs e)
        {
            _draggingFader = true;
        }
        /// <summary>
        /// The release time is recorded so that UpdateFaderReading can drop values arriving in the
        /// next 100 ms.
        /// </summary>
        internal void FaderDragCompleted(object sender, EventArgs e)
        {
            _lastFaderDrag = DateTime.Now;
            _draggingFader = false;
        }
        private void DelayDragStarted(object sender, EventArgs e)
        {
            _draggingDelay = true;
        }
        /// <summary>
        /// Records the release time of the delay slider. _draggingDelay and _lastDelayDrag are only
        /// written here and in DelayDragStarted.
        /// </summary>
        internal void DelayDragCompleted(object sender, EventArgs e)
        {
            _lastDelayDrag = DateTime.Now;
            _draggingDelay = false;
        }
        private void OnUpdateFader(object sender, ChannelEventArg e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                UpdateFaderReading(e.FaderValue);
            }
        }
        /// <summary>
        /// Converts a 14-bit fader value (0 to 16383) to whole dB for the label, and to 0 to 1 for
        /// the slider. For an output, 16383 gives FaderRangeOutput minus FaderRangeOutput, which is
        /// 0 dB, and 0 gives -FaderRangeOutput.
        /// </summary>
        private void UpdateFaderReading(ushort value)
        {

            // Values that arrive within 100 ms after a drag ends are dropped. Neither the label
            // nor the slider changes for them.
            if ((DateTime.Now - _lastFaderDrag).TotalMilliseconds < 100.0D)
            {
                return;
            }
            float range = _isOutputFader ? FaderRangeOutput : FaderRangeChannelBus;
            float shiftedValue = value / 16383f * range - (_isOutputFader ? FaderRangeOutput : FaderRange);
            // Rounded to whole dB, so the label's single decimal always shows .0.
            shiftedValue = (float)Math.Round(shiftedValue);
            UpdateFaderText(shiftedValue);
            // While the user is dragging, only the label follows incoming values. Moving the
            // slider would fight the drag.
            if (!_draggingFader)
            {
                float faderScaledForControl = SpecialFunctions.MapValues(0, 16383, 0, 1, value); ;
                // Set just before assigning Value, so FaderMoved treats the resulting ValueChanged
                // as coming from code and returns without sending.
                _faderOriginIsCode = true;
                FaderSlider.Value = faderScaledForControl;
            }


        }
        /// <summary>
        /// Maps the slider's 0 to 1 position to whole dB, and then to the 14-bit value the model
        /// uses. For an output, position 1 gives 0 dB, then (0 - min) / diff = 1, which is 16383.
        /// Position 0 gives -FaderRangeOutput, which maps to 0.
        /// </summary>
        private void FaderMoved(object sender, ValueChangedEventArgs e)
        {
            //In this case, don't do anything
            if (_faderOriginIsCode)
            {
                _faderOriginIsCode = false;
                return;
            }

            float range = _isOutputFader ? FaderRangeOutput : FaderRangeChannelBus;
            float shiftedValue = (float)e.NewValue * range - (_isOutputFader ? FaderRangeOutput : FaderRange);
            shiftedValue = (float)Math.Round(shiftedValue);

            //From the scaled positive -x -> +x, get this converted to some other range of positive numbers

            float min = (_isOutputFader ? FaderRangeOutput : FaderRange) * -1;
            // The dB scale tops out at 0 for outputs and at +16 for buses. This maximum and min
            // set the span that maps onto 0 to 16383.
            float max = _isOutputFader ? 0 : 16;
            float diff = max - min;

            // The cast truncates, so a fraction just under a step rounds down to the lower 14-bit
            // value.
            ushort shiftedValueAsPositive = (ushort)(((shiftedValue - min) / diff) * 16383);

            UpdateFaderText(shiftedValue);
            // The model receives the 14-bit value for the current channel. The label is updated
            // first from the same rounded dB value.
            ChannelFaderUpdated(this, new ChannelEventArg(_viewModel.CurrentChannel, SignalType.BusOrOutput_asActual, false, 0, shiftedValueAsPositive, false, false));
        }


        /// <summary>
        /// Shows "-Inf" at the bottom of the scale. The threshold is -(offset - 0.1), so the lowest
        /// value, -offset, falls below it, while one dB above it already shows a number. The number
        /// is right-aligned in five characters with one decimal.
        /// </summary>
        internal void UpdateFaderText(float faderValue)
        {
            string reportText = "-Inf";
            float minValue = ((_isOutputFader ? FaderRangeOutput : FaderRange) - 0.1f) * -1;
            if (faderValue >= minValue)
            {
                reportText = $"{faderValue,5:F1} dB";
            }
            FaderLabel.Text = reportText;
        }


        /// <summary>
        /// Every ValueChanged sends the slider value, truncated to whole milliseconds, as the delay
        /// of the current channel.
        /// </summary>
        private void DelaySliderMoved(object sender, ValueChangedEventArgs e)
        {
            uint val = (uint)DelaySlider.Value;
            _viewModel.SetBusDelay(_viewModel.CurrentChannel, val);
        }
        /// <summary>
        /// Updates for other channels are ignored. The handler is detached while the slider is set,
        /// so a model-driven value is not sent straight back through DelaySliderMoved.
        /// </summary>
        private void UpdateDelayReading(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<uint> e)
        {

            if (e.Channel != _viewModel.CurrentChannel) return;
            DelayLabel.Text = $"{e.Value} ms";
            DelaySlider.ValueChanged -= DelaySliderMoved;
            DelaySlider.Value = e.Value;
            DelaySlider.ValueChanged += DelaySliderMoved;
        }



        /// <summary>
        /// Sets the limiter toggle from the model with its Toggled handler detached, so the change
        /// is not treated as a user tap.
        /// </summary>
        private void BusLimiterEnableChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                LimiterToggle.Toggled -= LimiterButtonToggled;
                ToggleLimiterButton(true, e.Value);
                LimiterToggle.Toggled += LimiterButtonToggled;
            }
        }
        /// <summary>
        /// The toggle's new position is ignored. ToggleLimiterButton asks the model to invert its
        /// own stored limiter state.
        /// </summary>
        private void LimiterButtonToggled(object sender, ToggledEventArgs e)
        {
            ToggleLimiterButton(false, false);
        }
        private void ToggleLimiterButton(bool toSpecific, bool isEnabled)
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
        private void MuteChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                MuteToggle.Toggled -= MuteButtonToggled;
                ToggleMuteButton(true, e.Value);
                MuteToggle.Toggled += MuteButtonToggled;
            }
        }
        /// <summary>
        /// _muteToggledFromApp is set after the model call. It is cleared at the start of the next
        /// ToggleMuteButton call, whichever path that call takes.
        /// </summary>
        private void MuteButtonToggled(object sender, EventArgs args)
        {
            ToggleMuteButton(false, false);
            _muteToggledFromApp = true;
        }
        /// <summary>
        /// Besides setting the toggle, a link change notifies the LinkedStateManager listeners,
        /// still with the toggle's handler detached.
        /// </summary>
        private void LinkChanged(object sender, ChannelEventArg e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                LinkToggle.Toggled -= LinkButtonToggled;
                ToggleLinkButton(true, e.Pressed);
                _viewModel.LinkedStateManager.NotifyListeners();
                LinkToggle.Toggled += LinkButtonToggled;
            }
        }
        /// <summary>
        /// Sends the inverse of the model's linked state, not the toggle's new position.
        /// </summary>
        private void LinkButtonToggled(object sender, ToggledEventArgs e)
        {
            ToggleLinkButton(false, !_viewModel.GetLinked(_viewModel.CurrentChannel));
        }
        private void ToggleLinkButton(bool toSpecific, bool isLinked)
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

        /// <summary>
        /// On the user path no value is passed: ToggleBusMute takes only the channel.
        /// </summary>
        private void ToggleMuteButton(bool toSpecific, bool isMuted)
        {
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
                _viewModel.ToggleBusMute(_viewModel.CurrentChannel);
            }
        }

        /// <summary>
        /// Solo follows the same detach-set-reattach pattern as limiter and mute.
        /// </summary>
        private void SoloChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                SoloToggle.Toggled -= SoloButtonToggled;
                ToggleSoloButton(true, e.Value);
                SoloToggle.Toggled += SoloButtonToggled;
            }
        }
        private void SoloButtonToggled(object sender, ToggledEventArgs e)
        {
            ToggleSoloButton(false, !_viewModel.GetSolo(_viewModel.CurrentChannel));
        }
        private void ToggleSoloButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                SoloToggle.IsToggled = isEnabled;
            }
            else
            {
                // On this path the isEnabled argument is not used. The new solo state is
                // recomputed from the model.
                _viewModel.ToggleBusSolo(_viewModel.CurrentChannel, !_viewModel.GetSolo(_viewModel.CurrentChannel));
            }
        }


        private void OutputRecordMuteChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                ToggleRecMuteButton(true, e.Value);
            }
        }
        private void RecordMuteButtonToggled(object sender, ToggledEventArgs e)
        {
            ToggleRecMuteButton(false, false);
        }
        /// <summary>
        /// Unlike limiter and mute, the three transport mutes detach and reattach their handler
        /// inside the Toggle method, on the toSpecific path.
        /// </summary>
        private void ToggleRecMuteButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                RecordMuteToggle.Toggled -= RecordMuteButtonToggled;
                RecordMuteToggle.IsToggled = isEnabled;
                RecordMuteToggle.Toggled += RecordMuteButtonToggled;
            }
            else
            {
                // Inverts the model's stored record mute. The argument from
                // RecordMuteButtonToggled is unused here.
                _viewModel.ToggleRecordMute(_viewModel.CurrentChannel, !_viewModel.GetOutputRecordMute(_viewModel.CurrentChannel));
            }
        }

        private void OutputStopMuteChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                ToggleStopMuteButton(true, e.Value);
            }
        }
        private void StopMuteButtonToggled(object sender, ToggledEventArgs e)
        {
            ToggleStopMuteButton(false, false);
        }
        /// <summary>
        /// Same pattern as record mute. The user path inverts the model's stop mute state.
        /// </summary>
        private void ToggleStopMuteButton(bool toSpecific, bool isEnabled)
        {
            if (toSpecific)
            {
                StopMuteToggle.Toggled -= StopMuteButtonToggled;
                StopMuteToggle.IsToggled = isEnabled;
                StopMuteToggle.Toggled += StopMuteButtonToggled;
            }
            else
            {
                _viewModel.ToggleStopMute(_viewModel.CurrentChannel, !_viewModel.GetOutputStopMute(_viewModel.CurrentChannel));
            }
        }

        private void OutputPlayMuteChanged(object sender, ChannelSettingsModel.ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.CurrentChannel == e.Channel)
            {
                TogglePlayMuteButton(true, e.Value);
            }
        }
        private void PlayMuteButtonToggled(object sender, ToggledEventArgs e)
        {
            TogglePlayMuteButton(false, false);
        }
        /// <summary>
        /// Same pattern again for play mute. The user path inverts the model's stored value.
        /// </summary>
        private void TogglePlayMuteButton(bool toSpecific, bool isEnabled)
        {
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



        /// <summary>
        /// Applies an input-to-bus routing change only while a bus is shown and the event targets
        /// that bus. The matrix element is found by the source's byte value, and empty slots are
        /// skipped.
        /// </summary>
        private void IsoRoutingChanged(object sender, BusRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            //Check if we're viewing the item that was updated
            //This may be called redundantly!
            if (_currentViewType == BusesViewType.Bus && _viewModel.CurrentBus == e.Destination)
            {
                if (_isoElements[(byte)e.Source] != null)
                {
                    _isoElements[(byte)e.Source].UpdateIsoRoutingValue(e.RouteValue);
                }
            }
        }
        /// <summary>
        /// Bus-to-bus routing is applied under the same bus-view and destination checks. The
        /// element is looked up in _busElements by source.
        /// </summary>
        private void BusRoutingChanged(object sender, BusRoutingEventArgs<Bus, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus && _viewModel.CurrentBus == e.Destination)
            {
                if (_busElements[(byte)e.Source] != null)
                {
                    _busElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
                }
            }
        }

        /// <summary>
        /// Return routing is applied under the same checks, with the element looked up in
        /// _comReturnElements.
        /// </summary>
        private void ComReturnRoutingChanged(object sender, BusRoutingEventArgs<ComReturn, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus && _viewModel.CurrentBus == e.Destination)
            {
                if (_comReturnElements[(byte)e.Source] != null)
                {
                    _comReturnElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
                }
            }
        }

        /// <summary>
        /// The output-view counterpart of IsoRoutingChanged. It applies only while an output is
        /// shown and the event's Output is the current analog output.
        /// </summary>
        private void IsoToAnalogOutputRoutingChange(object sender, AnalogOutputRoutingEventArgs<EightSeriesSignals, ChannelToBusRoute> e)
        {
            //Check if we're viewing the item that was updated
            //This may be called redundantly!
            if (_currentViewType == BusesViewType.Output && _viewModel.CurrentAnalogOutput == e.Output)
            {
                if (_isoElements[(byte)e.Source] != null)
                {
                    _isoElements[(byte)e.Source].UpdateIsoRoutingValue(e.RouteValue);
                }
            }
        }
        /// <summary>
        /// Bus-to-output routing is applied only in output view, for the current analog output.
        /// </summary>
        private void BusToAnalogOutputRoutingChange(object sender, AnalogOutputRoutingEventArgs<Bus, bool> e)
        {
            if (_currentViewType == BusesViewType.Output && _viewModel.CurrentAnalogOutput == e.Output)
            {
                if (_busElements[(byte)e.Source] != null)
                {
                    _busElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
                }
            }
        }

        /// <summary>
        /// Return-to-output routing is applied under the same output-view and current-output
        /// checks.
        /// </summary>
        private void ComReturnToAnalogOutputRoutingChange(object sender, AnalogOutputRoutingEventArgs<ComReturn, bool> e)
        {
            if (_currentViewType == BusesViewType.Output && _viewModel.CurrentAnalogOutput == e.Output)
            {
                if (_comReturnElements[(byte)e.Source] != null)
                {
                    _comReturnElements[(byte)e.Source].UpdateBusOrComReturnRoutingValue(e.RouteValue);
                }
            }
        }


        /// <summary>
        /// A matrix tap toggles the route from the source to the shown bus or analog output, chosen
        /// by view type. The event's RouteValue is not read, because the model flips its own state.
        /// </summary>
        private void IsoRoutingRequested(object sender, BusRoutingEventArgs<EightSeriesSignals, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus) { 
                _viewModel.ToggleIsoToBusRouting(_viewModel.CurrentBus, e.Source);
            }
            else
            {
                _viewModel.ToggleIsoToAnalogOutputRouting(_viewModel.CurrentAnalogOutput, e.Source);
            }
        }
        /// <summary>
        /// The bus source is routed to the current bus in bus view, or to the current analog output
        /// otherwise.
        /// </summary>
        private void BusRoutingRequested(object sender, BusRoutingEventArgs<Bus, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus) { 
                _viewModel.ToggleBustoBusRouting(_viewModel.CurrentBus, e.Source);
            }
            else
            {
                _viewModel.ToggleBusToAnalogOutputRouting(_viewModel.CurrentAnalogOutput, e.Source);
            }
        }

        /// <summary>
        /// The return source is toggled to the current bus in bus view, or to the current analog
        /// output otherwise.
        /// </summary>
        private void ComReturnRoutingRequested(object sender, BusRoutingEventArgs<ComReturn, bool> e)
        {
            if (_currentViewType == BusesViewType.Bus) { 
                _viewModel.ToggleComReturnToBusRouting(_viewModel.CurrentBus, e.Source);
            }
            else
            {
                _viewModel.ToggleComReturnToAnalogOutputRouting(_viewModel.CurrentAnalogOutput, e.Source);
            }
        }
    }
}
