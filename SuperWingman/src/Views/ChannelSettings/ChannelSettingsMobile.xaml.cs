/*
 * Mobile settings panel that shows and edits one mixer channel or bus at a time. SetCurrentChannel
 * selects the target: it pushes the name, number, bank and signal into the view model, refreshes
 * every parameter, and rebuilds the grid so live channels (16 or lower) show delay, phase and
 * stereo-link rows and buses hide them. After that, the Update* handlers receive change
 * notifications, drop most that are for another channel, and write the new value into a control.
 * While they do, the control's own user handler is detached so the programmatic change is not sent
 * back out. Helper methods turn raw values into dB, pan and millisecond labels, and meter data
 * arrives through the MeterUpdates setter.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using SuperWingman.Utilities;
using SuperWingman.Models;
using SuperWingman.Meters;
using SuperWingman.Graphics;

using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Views.Meters;
using SuperWingman.Views.Buses;

namespace SuperWingman.Views.ChannelSettings
{
    public partial class ChannelSettingsMobile : ContentView, IMeterUpdateSink
    {
        public void SetCurrentChannel(string name, int chNum, EightSeriesChannelBanks bank, EightSeriesSignals chan)
        {
            // Sets the shared MidiBankHelper flags to single-view mode with no bus or output view
            // before the view model is loaded, because these are static and other views may have
            // changed them.
            MidiBankHelper.BusesOrOuts = BusesViewType.None;
            MidiBankHelper.SingleViewMode = true;

            ArmToggle.Text = name;

            _viewModel.SetChannelParameters(name, chNum, bank, chan);
            _viewModel.RefreshFader();
            _viewModel.RefreshTrim();
            _viewModel.RefreshPan();
            _viewModel.RefreshMute();
            _viewModel.RefreshArm();
            _viewModel.RefreshLimiter();
            _viewModel.RefreshOnOff();
            _viewModel.RefreshPhase();
            _viewModel.RefreshDelay();
            _viewModel.RefreshLowcutEnable();
            _viewModel.RefreshLowcutFrequency();
            _viewModel.RefreshSource();
            _viewModel.RefreshIsoPre();
            _viewModel.RefreshPhantom();

            RefreshListeners();

            // The solo handler is detached while IsToggled is set from the model, so showing the
            // current state is not treated as a user press that would send a solo change.
            SoloToggle.Toggled -= SoloButtonToggled;
            SoloToggle.IsToggled = _viewModel.Soloing;
            SoloToggle.Toggled += SoloButtonToggled;

            // Any chNum of 16 or less takes the live-channel layout; anything higher is treated as
            // a bus.
            if (chNum <= 16) //Editing a live channel
            {
                ParentGrid.RowDefinitions = rows_1;

                DelayRow.IsVisible = true;
                DelayRowBorder.IsVisible = true;
                PhaseRow.IsVisible = true;
                PhaseRowBorder.IsVisible = true;

                // Limiter and link rows move to rows 25-28 to leave room for the delay and phase
                // rows; the bus branch packs them into 21-24 instead.
                Grid.SetRow(LimiterRow, 25);
                Grid.SetRow(LimiterRowBorder, 26);

                Grid.SetRow(LinkRow, 27);
                Grid.SetRow(LinkRowBorder, 28);

                // Children are cleared and re-added so the grid holds exactly the rows for this
                // layout; the delay and phase rows are only added back in this branch.
                ParentGrid.Children.Clear();
                ParentGrid.Children.Add(ArmToggleRow);
                ParentGrid.Children.Add(TrackNameEntryRow);
                ParentGrid.Children.Add(TrackNameEntryRowBorder);
                ParentGrid.Children.Add(TrimRow);
                ParentGrid.Children.Add(TrimRowBorder);
                ParentGrid.Children.Add(FaderRow);
                ParentGrid.Children.Add(FaderRowBorder);
                ParentGrid.Children.Add(PanRow);
                ParentGrid.Children.Add(PanRowBorder);
                ParentGrid.Children.Add(MuteRow);
                ParentGrid.Children.Add(MuteRowBorder);
                ParentGrid.Children.Add(SoloRow);
                ParentGrid.Children.Add(SoloRowBorder);
                ParentGrid.Children.Add(SourceRow);
                ParentGrid.Children.Add(SourceRowBorder);
                ParentGrid.Children.Add(HPFRow);
                ParentGrid.Children.Add(HPFRowBorder);
                ParentGrid.Children.Add(IsoToggleRow);
                ParentGrid.Children.Add(IsoToggleRowBorder);

                ParentGrid.Children.Add(DelayRow);
                ParentGrid.Children.Add(DelayRowBorder);
                ParentGrid.Children.Add(PhaseRow);
                ParentGrid.Children.Add(PhaseRowBorder);

                ParentGrid.Children.Add(LimiterRow);
                ParentGrid.Children.Add(LimiterRowBorder);
                ParentGrid.Children.Add(LinkRow);
                ParentGrid.Children.Add(LinkRowBorder);

                UpdateLinkTypeState(chan);

                // Channels pair as odd with the next even: chNum 10 gives mate 9 and the label
                // "Link 9-10:", while chNum 3 gives mate 4 and "Link 3-4:".
                int count = chNum;
                int mate = (chNum % 2 == 0) ? chNum - 1 : chNum + 1;

                int lowestOfPair = Math.Min(count, mate);
                int highestOfPair = Math.Max(count, mate);

                LinkRowLabel.Text = $@"Link {lowestOfPair}-{highestOfPair}:";

                // The label column widens for two-digit numbers: 3-4 keeps 62, 9-10 (only the
                // higher number has two digits) gets 80, and 11-12 gets 82.
                double amt = 62;

                if (highestOfPair >= 10 && lowestOfPair >= 10)
                {
                    amt = 82;
                }
                else if (highestOfPair >= 10)
                {
                    amt = 80;
                }

                LinkRow.ColumnDefinitions[0].Width = amt;

                LinkRow.SetValue(Grid.RowProperty, 27);
                LinkRowBorder.SetValue(Grid.RowProperty, 28);

                LinkRow.IsVisible = true;
                LinkRowBorder.IsVisible = true;

            }
            else //Editing a bus
            {

                ParentGrid.RowDefinitions = rows_2;

                DelayRow.IsVisible = false;
                DelayRowBorder.IsVisible = false;
                PhaseRow.IsVisible = false;
                PhaseRowBorder.IsVisible = false;

                Grid.SetRow(LimiterRow, 21);
                Grid.SetRow(LimiterRowBorder, 22);

                Grid.SetRow(LinkRow, 23);
                Grid.SetRow(LinkRowBorder, 24);

                ParentGrid.Children.Clear();
                ParentGrid.Children.Add(ArmToggleRow);
                ParentGrid.Children.Add(TrackNameEntryRow);
                ParentGrid.Children.Add(TrackNameEntryRowBorder);
                ParentGrid.Children.Add(TrimRow);
                ParentGrid.Children.Add(TrimRowBorder);
                ParentGrid.Children.Add(FaderRow);
                ParentGrid.Children.Add(FaderRowBorder);
                ParentGrid.Children.Add(PanRow);
                ParentGrid.Children.Add(PanRowBorder);
                ParentGrid.Children.Add(MuteRow);
                ParentGrid.Children.Add(MuteRowBorder);
                ParentGrid.Children.Add(SoloRow);
                ParentGrid.Children.Add(SoloRowBorder);
                ParentGrid.Children.Add(SourceRow);
                ParentGrid.Children.Add(SourceRowBorder);
                ParentGrid.Children.Add(HPFRow);
                ParentGrid.Children.Add(HPFRowBorder);
                ParentGrid.Children.Add(IsoToggleRow);
                ParentGrid.Children.Add(IsoToggleRowBorder);

                ParentGrid.Children.Add(LimiterRow);
                ParentGrid.Children.Add(LimiterRowBorder);
                ParentGrid.Children.Add(LinkRow);
                ParentGrid.Children.Add(LinkRowBorder);

                // Buses have no link row, so the linked-state listeners are notified directly and
                // the link row is parked at row 0 and hidden.
                _viewModel.LinkedStateManager.NotifyListeners();

                LinkRow.SetValue(Grid.RowProperty, 0);
                LinkRowBorder.SetValue(Grid.RowProperty, 0);

                LinkRow.IsVisible = false;
                LinkRowBorder.IsVisible = false;


            }

            // Focus is moved off the track-name entry so the on-screen keyboard is not left up
            // from the previous channel.
            TrackNameEntry.Unfocus();
            TrimRow.Focus();
        }

        /// <summary>
        /// Copies mute, arm and arm-enable state from a channel strip. If the linked-state manager
        /// reports this channel as linked and one that must be muted, mute and arm are disabled
        /// whatever the strip says; otherwise both follow the strip's ChannelOn. The arm button
        /// shows as armed only when the strip is both armed and recordable.
        /// </summary>
        public void UpdateSettings(ChannelStripViewMobile csv)
        {
            if (_viewModel.LinkedStateManager.IsLinked_unknown(Channel, out bool iMustBeMuted))
            {
                if (iMustBeMuted)
                {
                    MuteToggle.IsEnabled = false;
                    ArmToggle.IsEnabled = false;
                }
                else
                {
                    MuteToggle.IsEnabled = csv.ChannelOn;
                    ArmToggle.IsEnabled = csv.ChannelOn;
                }
            }
            else
            {
                MuteToggle.IsEnabled = csv.ChannelOn;
                ArmToggle.IsEnabled = csv.ChannelOn;
            }

            // Handlers are detached around the programmatic toggles so that copying strip state
            // does not fire mute or arm commands.
            MuteToggle.Toggled -= MuteButtonToggled;
            ToggleMuteButton(true, csv.Muted);
            MuteToggle.Toggled += MuteButtonToggled;

            ArmToggle.Pressed -= ArmButtonToggled;
            ToggleArmButton(true, csv.Armed && csv.Recordable);
            ArmToggle.Pressed += ArmButtonToggled;

            ArmEnabled = csv.ArmEnabled;
        }

        /// <summary>
        /// Same rules as the overload above, applied to the 16-channel strip view type.
        /// </summary>
        public void UpdateSettings(ChannelStripView16Mobile csv)
        {
            if (_viewModel.LinkedStateManager.IsLinked_unknown(Channel, out bool iMustBeMuted))
            {
                if (iMustBeMuted)
                {
                    MuteToggle.IsEnabled = false;
                    ArmToggle.IsEnabled = false;
                }
                else
                {
                    MuteToggle.IsEnabled = csv.ChannelOn;
                    ArmToggle.IsEnabled = csv.ChannelOn;
                }
            }
            else
            {
                MuteToggle.IsEnabled = csv.ChannelOn;
                ArmToggle.IsEnabled = csv.ChannelOn;
            }

            MuteToggle.Toggled -= MuteButtonToggled;
            ToggleMuteButton(true, csv.Muted);
            MuteToggle.Toggled += MuteButtonToggled;

            ArmToggle.Pressed -= ArmButtonToggled;
            ToggleArmButton(true, csv.Armed && csv.Recordable);
            ArmToggle.Pressed += ArmButtonToggled;

            ArmEnabled = csv.ArmEnabled;
        }

        /// <summary>
        /// Storing the new meter data and redrawing happen together, so every assignment updates
        /// the meter immediately.
        /// </summary>
        public MeterUpdateArgs MeterUpdates { set { MeterData = value; UpdateMeters(); } }

        private void UpdateMeters()
        {
            // An empty ChannelMeters array clears the meter. Otherwise the reading comes from the
            // view model's ChannelMeters table, indexed by this channel's value cast to byte.
            if (MeterData.ChannelMeters.Length == 0)
            {
                _meter.Clear();
                return;
            }

            MeterUpdateInfo update = _viewModel.ChannelMeters[(byte)Channel];

            _meter.Update( update);
        }

        internal void UpdateChannelArm(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.Channel == EightSeriesSignals.BusL) return;
            });

            // Only this panel's channel is updated. Arm shows as set only when the event value is
            // true and the channel is recordable, and UpdateButtons then re-evaluates the
            // dependent buttons.
            if (Channel == e.Channel)
            {
                ArmToggle.Pressed -= ArmButtonToggled;
                ToggleArmButton(true, (e.Value) && Recordable);
                ArmToggle.Pressed += ArmButtonToggled;
                UpdateButtons();
            }
        }

        internal void UpdateRecordableChanged(object sender, EightSeriesRecordableTracks e)
        {
            // The event argument is not read; the button is recomputed from the current Recordable
            // and Armed properties, so it shows armed only when both are true.
            ToggleArmButton(true, Recordable && Armed);
        }

        internal void UpdateFader(object sender, ChannelEventArg e)
        {
            // Updates for other channels are ignored, and so are updates within 100 ms of
            // _lastFaderDrag. The label still updates while dragging, but the slider is only moved
            // when no drag is in progress.
            if (Channel != e.Channel) return;

            if ((DateTime.Now - _lastFaderDrag).TotalMilliseconds < 100) return;

            UpdateFaderText(e.FaderValue);

            if (!_draggingFader)
            {
                // The fader value is rescaled from 0..maxGain to the slider's 0..1 range.
                // FaderOriginIsCode is raised before the assignment so it is already set when the
                // slider's value changes.
                float reMap = SpecialFunctions.MapValues(0, maxGain, 0, 1, e.FaderValue);

                FaderOriginIsCode = true;
                FaderSlider.Value = reMap;

            }
        }

        void UpdateLimiter(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            // Limiter, phase and the handlers below compare against _viewModel.Channel rather than
            // the Channel property used elsewhere.
            if (_viewModel.Channel != e.Channel) return;

            LimiterToggle.Toggled -= LimiterButtonToggled;
            ToggleLimiterButton(true, e.Value);
            LimiterToggle.Toggled += LimiterButtonToggled;
        }

        void UpdatePhase(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.Channel != e.Channel) return;

            PhaseToggle.Toggled -= PhaseButtonToggled;
            TogglePhaseButton(true, e.Value);
            PhaseToggle.Toggled += PhaseButtonToggled;
        }

        internal void UpdateTrim(object sender, ChannelEventArg e)
        {
            if (e.Channel != Channel) return;

            // Uses the same 100 ms and drag rules as UpdateFader, applied to the trim slider.
            if ((DateTime.Now - _lastTrimDrag).TotalMilliseconds < 100) return;

            UpdateTrimText(e.FaderValue);

            if (!_draggingTrim)
            {
                TrimOriginIsCode = true;
                // Trim arrives as 0..16383 and the slider runs 0..1, so 8192 puts the slider at
                // about 0.5.
                TrimSlider.Value = (double)e.FaderValue / 16383.0;
            }
        }

        internal void UpdatePanText(float val)
        {
            // The raw pan value (0..127) is scaled to 0..1, and count becomes the number of 0.05
            // steps needed to reach it. For example, raw 32 gives about 0.252 and count 6, because
            // five steps give only 0.25.
            val = SpecialFunctions.MapValues(0, 127, 0, 1, val);

            float distOff = 0.05f;
            float offset = 0.0f;
            int count = 0;

            while (val > offset)
            {
                offset += distOff;
                count++;
            }

            string L = "L";
            string R = "R";

            // Channels linked as mid-side use M and S in place of L and R.
            if (_model.GetLinkType(Channel) == LinkType.MidSide)
            {
                L = "M";// (M)id-channel
                R = "S";// (S)ide-channel
            }

            // Count 10 is centre. Below 10 the label is L plus (10 - count) × 10, so count 6 shows
            // "L40" and count 0 shows just "L". Above 10 it is R plus (count - 10) × 10, with
            // count 20 shown as just "R".
            if (count < 10)
            {
                if (count == 0)
                {
                    PanLabel.Text = $"{L}"; //Left Full
                }
                else
                {
                    PanLabel.Text = $"{L}{(10 - count) * 10}";
                }
            }
            else if (count > 10)
            {
                if (count == 20)
                {
                    PanLabel.Text = $"{R}"; //Right Full
                }
                else
                {
                    PanLabel.Text = $"{R}{(count - 10) * 10}";
                }
            }
            else
            {
                PanLabel.Text = "C";
            }
        }

        internal void UpdateTrimText(float val)
        {
            string dispVal = "-Inf";

            // The raw value is clamped to 0..maxGain; 0 stays "-Inf".
            int ui = (int)val;
            ui = Math.Max(ui, 0);
            ui = Math.Min(ui, maxGain);

            if (ui > 0)
            {
                //Map 0-16383 to min-max values
                int minTrim = _model.GetTrimMin(Channel);
                int maxTrim = _model.GetTrimMax(Channel) - minTrim;
                // Raw 1..16383 maps linearly onto the channel's trim range from GetTrimMin to
                // GetTrimMax, in tenths of a dB. maxTrim here holds the span of the range, not the
                // top of it.
                int current = (int)((((float)(ui - 1)) / 16382) * maxTrim) + minTrim;

                //Round to nearest 0.5

                bool neg = current < 0;
                int mag = neg ? -current : current;
                // The last digit picks the rounding: 0-2 rounds down, 3-6 goes to 5, and 7-9 goes
                // up. So 237 becomes 240 ("24.0dB") and -134 becomes -135 ("-13.5dB"); the sign is
                // removed first so negatives round the same way.
                int lsd = mag % 10;

                mag -= lsd;

                if (lsd >= 3 && lsd < 7)
                {
                    mag += 5;
                }
                else if (lsd >= 7)
                {
                    mag += 10;
                }

                current = neg ? -mag : mag;
                float spec = (float)current / 10.0f;

                // The alignment of 5 right-pads short values so the label width stays steady.
                dispVal = $"{spec,5:F1}dB";
            }

            TrimLabel.Text = dispVal;
        }

        internal void UpdateFaderText(float val)
        {
            string dispVal = "-Inf";

            if (val > 0)
            {
                // Values above zero are scaled to 0..112, floored, and halved, which gives 0..56
                // in 0.5 steps. Subtracting 40 then gives -40.0 to +16.0 dB. For example, a scaled
                // value of 80.7 becomes 80, then 40, then "0.0dB".
                val = SpecialFunctions.MapValues(0, maxGain, 0, 112, val);
                val = (float)Math.Floor(val) / 2.0f;

                val -= 40;

                dispVal = $"{val,5:F1}dB";
            }

            FaderLabel.Text = dispVal;
        }

        internal void UpdatePan(object sender, ChannelEventArg e)
        {
            if (Channel != e.Channel) return;

            // Unlike fader and trim, the 100 ms window only blocks updates while a drag is in
            // progress. The slider takes the raw pan value directly, with no rescaling.
            if ((DateTime.Now - _lastPanDrag).TotalMilliseconds < 100 && _draggingPan) return;

            UpdatePanText(e.FaderValue);

            if (!_draggingPan)
            {
                PanOriginIsCode = true;
                PanSlider.Value = e.FaderValue;

            }
        }

        internal void UpdateChannelMute(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (Channel == e.Channel)
            {
                MuteToggle.Toggled -= MuteButtonToggled;
                ToggleMuteButton(true, e.Value);
                MuteToggle.Toggled += MuteButtonToggled;
            }
        }

        internal void UpdateLinkType(object sender, LinkTypeEventArgs e)
        {
            // Link-type changes for this channel re-run the same layout update that
            // SetCurrentChannel applies.
            if (Channel == e.Channel) UpdateLinkTypeState(e.Channel);
        }

        void UpdateDelay(object sender, ChannelSettingsUpdateArg<uint> e)
        {
            if (_viewModel.Channel == e.Channel)
            {
                // Delay is held in tenths of a millisecond, so 125 shows as "12.5 ms". The slider
                // takes the raw value, with its move handler detached.
                DelayLabel.Text = $"{Math.Round(((double)e.Value) / 10.0, 1)} ms";

                DelaySlider.ValueChanged -= DelaySliderMoved;
                DelaySlider.Value = e.Value;
                DelaySlider.ValueChanged += DelaySliderMoved;
            }
        }

        void UpdateISOPre(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.Channel == e.Channel)
            {
                // True means post-fade, shown with the post-fade colour; false shows "Pre" with
                // the pre-fade colour.
                IsoToggle.Text = e.Value ? "Post" : "Pre";

                IsoToggle.BackgroundColor = e.Value ? Art.PostFadeColor : Art.PreFadeColor;
            }
        }

        void UpdateLowcutEnable(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.Channel == e.Channel)
            {
                HPFToggle.Toggled -= LowCutEnableToggle;
                HPFToggle.IsToggled = e.Value;
                HPFToggle.Toggled += LowCutEnableToggle;

                // The frequency control can only be tapped while low cut is enabled.
                HPFTapped.IsEnabled = e.Value;
            }
        }

        void UpdateLowcutFrequency(object sender, ChannelSettingsUpdateArg<uint> e)
        {
            if (_viewModel.Channel == e.Channel)
            {
                HPFTapped.Text = $"{e.Value} Hz";
                // The frequency is also written back to the view model's HPFDisplay so the picker
                // opens on the current value.
                _viewModel.HPFDisplay = e.Value;
            }
        }

        void UpdateSource(object sender, ChannelSettingsUpdateArg<InputSource> e)
        {
            // The update runs on the main thread because it changes bound and visible controls.
            MainThread.BeginInvokeOnMainThread((() =>
            {

                if (_viewModel.Channel != e.Channel) return;

                // Finds the display entry for the new source. It looks first among selectable
                // sources, then among all sources, then falls back to the None entry. If none of
                // these exist, the display is left unchanged.
                var src = _viewModel.SelectableSourceValues.FirstOrDefault(x => x.Source == e.Value);

                if (src == null)
                {
                    src = _viewModel.SourceValues.FirstOrDefault(x => x.Source == e.Value);
                }
                if (src == null)
                {
                    src = _viewModel.SourceValues.FirstOrDefault(x => x.Source == InputSource.None);
                }

                if (src == null) return;

                _viewModel.SourceDisplay = src;

                // Phantom power controls are shown only for source values 1 through 32 inclusive.
                if (_viewModel.SourceDisplay.Source >= (InputSource)1 && _viewModel.SourceDisplay.Source <= (InputSource)32)
                {
                    PhantomToggle.IsVisible = true;
                    PhantomVoltageLabel.IsVisible = true;
                }
                else
                {
                    PhantomToggle.IsVisible = false;
                    PhantomVoltageLabel.IsVisible = false;
                }
            }));
        }

        private void OnNotifyChannelSourceRestricted(object sender, OnChannelSourceRestricted e)
        {
            // After a restriction, the view model's current source is re-applied to the display
            // through UpdateSource, and the event is then passed on to this panel's own
            // subscribers.
            UpdateSource(this, new ChannelSettingsUpdateArg<InputSource>(_viewModel.Channel, SignalType.Channel_asActual, _viewModel.Source));

            NotifyChannelSourceRestricted?.Invoke(this, e);
        }

        void UpdatePhantom(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (_viewModel.Channel == e.Channel)
            {
                PhantomToggle.Toggled -= OnPhantomToggled;
                PhantomToggle.IsToggled = e.Value;
                PhantomToggle.Toggled += OnPhantomToggled;
            }
        }

        internal void UpdateChannelSolo(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (e.Channel == Channel)
            {
                SoloToggle.Toggled -= SoloButtonToggled;

                SoloToggle.IsToggled = e.Value;
                SoloToggle.Toggled += SoloButtonToggled;
            }
        }

        /// <summary>
        /// Lets callers set the solo display without a channel event; detaching the handler keeps
        /// this from sending a solo command.
        /// </summary>
        internal void SynchronizeSoloButton(bool isSolo)
        {
            SoloToggle.Toggled -= SoloButtonToggled;
            SoloToggle.IsToggled = isSolo;
            SoloToggle.Toggled += SoloButtonToggled;
        }

        internal void UpdateChannelOnOff(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            if (Channel == e.Channel)
            {
                // A true on/off value disables arm and mute, matching ChannelOn, which is the
                // negation of GetOnOff.
                ArmToggle.IsEnabled = !e.Value; //Since On/off affects both, no need to re-enable channel after this current action
                MuteToggle.IsEnabled = !e.Value;

                UpdateButtons();
            }
        }

        public string TrackName
        {
            // Backed by the bindable TrackNameProperty, so bindings to the name entry see changes.
            get => (string)GetValue(TrackNameProperty);
            set => SetValue(TrackNameProperty, value);
        }

        internal void UpdateChannelName(object sender, ChannelNameArgs args)
        {
            // Only name events with TakeHandle 0 that are for this channel change the displayed
            // name.
            if (args.TakeHandle == 0 && args.Channel == Channel)
            {
                TrackName = args.Name;
            }
        }

        public event EventHandler ShowCantArmAlert;
        public event EventHandler<OnChannelSourceRestricted> NotifyChannelSourceRestricted;

        /// <summary>
        /// These read through the LinkedStateManager singleton instead of _viewModel. ChannelOn
        /// inverts GetOnOff, so a true on/off flag means the channel is off.
        /// </summary>
        public bool Soloing => LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetSolo(Channel);
        public bool Armed => LinkedStateManager.Instance.GetArmed(Channel);
        public bool Muted => LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetMute(Channel);
        public bool ChannelOn => !LinkedStateManager.Instance.ChannelsViewModel.ChannelSettingsModel.GetOnOff(Channel);
        public bool Recordable => LinkedStateManager.Instance.ChannelsViewModel.GetRecordable(Channel);
        public bool Limiter { get; set; }
        public bool Phase { get; set; }
    }
}
