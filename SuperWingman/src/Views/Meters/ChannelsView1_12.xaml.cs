/*
 * Hosts twelve channel strips, a left and a right bus meter, a connect button and a channel-name
 * editor, and sits between the strips and the channels view model in both directions. User actions
 * on a strip (arm, mute, fader, trim, name edit) are re-raised as this view's own events with the
 * view as sender, while changes reported by the view model are posted to the main thread and
 * applied to the strip whose Channel matches. The constructor must call InitializeComponent before
 * it touches named elements, and it fills ChannelStrips before calling UpdateStrips, because
 * UpdateStrips does nothing while that list is null. The two arm flags and the two recordable
 * flags decide the colour of the left and right frames, and AllowTrackNameEditing, set from the
 * connection status, decides whether a name edit may open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Essentials;

using SuperWingman.ViewModels;
using SuperWingman.Meters;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Utilities;

namespace SuperWingman.Views.Meters
{
    public partial class ChannelsView1_12 : ContentView, IMeterUpdateSink
    {

        /// <summary>
        /// Raised when any strip raises its own ShowCantArmAlert; the strip's args are passed on,
        /// but this view becomes the sender.
        /// </summary>
        public event EventHandler ShowCantArmAlert;

        /// <summary>
        /// Stays null until the constructor has listed all twelve strips; UpdateStrips checks for
        /// null so that earlier calls return without effect.
        /// </summary>
        public List<ChannelStripView> ChannelStrips { get; private set; }
        private readonly ViewModels.ChannelsViewModel _viewModel;

        /// <summary>
        /// Starts true, then OnConnectionStatusChanged sets it to true only for Connected and to
        /// false for every other status; ChannelNameUpdatedFromChannelStrip will not open the
        /// editor while it is false.
        /// </summary>
        private bool AllowTrackNameEditing = true;
        /// <summary>
        /// Replaced as a whole through the MeterUpdates setter; UpdateMeters reads only its
        /// ChannelMeters array.
        /// </summary>
        private MeterUpdateArgs MeterData = new MeterUpdateArgs(8);
        /// <summary>
        /// A bus frame shows the arm colour only when both its armed flag and its recordable flag
        /// are true; the armed flags come from BusL and BusR arm events, and the recordable flags
        /// come from UpdateRecordable.
        /// </summary>
        private bool _isLeftArmed, _isRightArmed, _isLeftRecordable, _isRightRecordable;
        private IChannelSettingsModel channelSettingsModel;

        public ChannelsView1_12(ChannelsViewModel vm, ConnectionStatus status, IChannelSettingsModel channelSettingsModel)
        {
            // Must come first, because every named element used below (ChannelEdit, ChannelsGrid,
            // the ChNView strips, the meters) is created here.
            InitializeComponent();
            this.channelSettingsModel = channelSettingsModel;
            _viewModel = vm;
            // Both buses start as recordable, so a bus arm event that arrives before any
            // recordability report lights the frame straight away.
            _isLeftRecordable = true;
            _isRightRecordable = true;
            UpdateArmEnables(true); // Until we know recordability, enable the arm buttons if armable.
            ChannelEdit.EditorDismissed += DismissEditor;

            // The foreach casts each grid child to ChannelStripView, so a child of any other type
            // would throw InvalidCastException here.
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                csv.ArmStatusChangedFromApp += ChannelArmUpdatedFromChannelStrip;
                csv.FaderLevelChangedFromApp += FaderLevelUpdatedFromChannelStrip;
                csv.TrimLevelChangedFromApp += TrimLevelUpdatedFromChannelStrip;
                csv.MuteStatusChangedFromApp += ChannelMuteUpdatedFromChannelStrip;
                csv.ChannelEditRequested += ChannelNameUpdatedFromChannelStrip;
                csv.ShowSettings += OnSettingsShow;
                csv.ShowCantArmAlert += OnShowCantArmAlert;

                // These channel strips are PT12 view, so disable the On/Off feature, for now.
                csv.In12ChannelView = true;

            }

            // A button release goes directly to the view model's handler, without passing through
            // this view.
            ConnectButton.ButtonReleased   += _viewModel.OnConnectionButton;

            // ChannelStrips is still null at this point, so the UpdateStrips call inside
            // SetCurrentBank returns early; it is called again once the strips are listed.
            SetCurrentBank(EightSeriesChannelBanks._1);
            // Each strip gets its fixed channel here, after SetCurrentBank has already configured
            // the strips for bank 1.
            Ch1View.Channel = EightSeriesSignals._1;
            Ch2View.Channel = EightSeriesSignals._2;
            Ch3View.Channel = EightSeriesSignals._3;
            Ch4View.Channel = EightSeriesSignals._4;
            Ch5View.Channel = EightSeriesSignals._5;
            Ch6View.Channel = EightSeriesSignals._6;
            Ch7View.Channel = EightSeriesSignals._7;
            Ch8View.Channel = EightSeriesSignals._8;
            Ch9View.Channel = EightSeriesSignals._9;
            Ch10View.Channel = EightSeriesSignals._10;
            Ch11View.Channel = EightSeriesSignals._11;
            Ch12View.Channel = EightSeriesSignals._12;
            // The order of this list sets the order in which UpdateStrips registers the strips'
            // UpdateButtons callbacks.
            ChannelStrips = new List<ChannelStripView> {
                Ch1View, Ch2View, Ch3View, Ch4View, Ch5View, Ch6View, Ch7View, Ch8View,
                Ch9View, Ch10View, Ch11View, Ch12View
            };
            // ChannelStrips is now set, so this call registers the callbacks and notifies the
            // strips.
            UpdateStrips();

            // See if the settings file requires the trim views to be visible at start.
            if (Application.Current.Properties.ContainsKey(PropertyKeys.HideTrims))
            {
                try
                {
                    // The stored flag means hide, so it is negated to get usable; if the stored
                    // value is not a bool, the cast throws InvalidCastException, which is caught,
                    // and the trims keep their current state.
                    SetTrimsUsable( ! (bool) Application.Current.Properties[PropertyKeys.HideTrims] );
                }
                catch (InvalidCastException){ }
            }

            // Applies the starting status before the view model subscriptions below, which resets
            // the faders and sets editing permission to match.
            OnConnectionStatusChanged(status);

            // These subscriptions are made last, so view model events raised before this point do
            // not reach this view.
            _viewModel.SoloChanged += UpdateChannelSolo;
            _viewModel.ArmChanged += UpdateChannelArm;
            _viewModel.RecordableChanged += UpdateRecordable;
            _viewModel.MuteChanged += UpdateChannelMute;
            _viewModel.OnOffChanged += UpdateChannelOnOff;

            _viewModel.FaderChanged += UpdateFaderFromDevice;
            _viewModel.TrimChanged += UpdateTrimFromDevice;
            _viewModel.TrimRangeChanged += UpdateTrimRangeFromDevice;
        }

        public void UpdateStrips()
        {
            // This function is only called by each view after it gets an updated GlobalStateLink or MidiChannelBank, so it can notify all the
            // ChannelStripView components to update their buttons, knowing that the global state and the bank state have been updated.
            
            // If this function is called before all views are set up, abort.
            if (ChannelStrips == null) return;

            // The list is cleared first, so that calling this again (every SetCurrentBank call
            // does) does not register each strip's callback twice.
            _viewModel.LinkedStateManager.UpdateCallbacks.Clear();
            foreach (var strip in ChannelStrips)
            {
                // The ChannelStripViews all add their single update the list of callbacks to make.
                _viewModel.LinkedStateManager.UpdateCallbacks.Add(strip.UpdateButtons);
            }
            // Then notify all the ChannelStripViews.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Posted to the main thread, so the strips' button updates run on the UI thread
                // whichever thread called UpdateStrips.
                _viewModel.LinkedStateManager.NotifyListeners();
            });
        }

        void OnShowCantArmAlert(object sender, EventArgs e)
        {
            ShowCantArmAlert?.Invoke(this, e);
        }

        /// <summary>
        /// Stores the bank both on this view and on the static MidiBankHelper, then refreshes the
        /// strips.
        /// </summary>
        public void SetCurrentBank(EightSeriesChannelBanks bank)
        {
            Bank = bank;
            MidiBankHelper.Bank = bank;

            // Only bank 1 reconfigures the strips; for any other bank the strips keep their
            // current configuration, but UpdateStrips still runs.
            if (bank == EightSeriesChannelBanks._1)
            {
                // Config strips with enable &channel bank.
                Ch1View.ConfigureChannel(EightSeriesSignals._1);
                Ch2View.ConfigureChannel(EightSeriesSignals._2);
                Ch3View.ConfigureChannel(EightSeriesSignals._3);
                Ch4View.ConfigureChannel(EightSeriesSignals._4);
                Ch5View.ConfigureChannel(EightSeriesSignals._5);
                Ch6View.ConfigureChannel(EightSeriesSignals._6);
                Ch7View.ConfigureChannel(EightSeriesSignals._7);
                Ch8View.ConfigureChannel(EightSeriesSignals._8);
                Ch9View.ConfigureChannel(EightSeriesSignals._9);
                Ch10View.ConfigureChannel(EightSeriesSignals._10);
                Ch11View.ConfigureChannel(EightSeriesSignals._11);
                Ch12View.ConfigureChannel(EightSeriesSignals._12);
            }
            UpdateStrips();
        }

        public void SetTrackNames(Take nextTake)
        {
            // 12 chan PT button names are tracks, not channels. They are disabled, anyway.
            if (Bank == EightSeriesChannelBanks._1)
            {
                // Track numbers are shifted one above strip numbers: Ch1View gets GetTrackName(2)
                // and Ch12View gets GetTrackName(13); for any bank other than 1, no names change.
                Ch1View.SetTrackName(nextTake.GetTrackName(2));
                Ch2View.SetTrackName(nextTake.GetTrackName(3));
                Ch3View.SetTrackName(nextTake.GetTrackName(4));
                Ch4View.SetTrackName(nextTake.GetTrackName(5));
                Ch5View.SetTrackName(nextTake.GetTrackName(6));
                Ch6View.SetTrackName(nextTake.GetTrackName(7));
                Ch7View.SetTrackName(nextTake.GetTrackName(8));
                Ch8View.SetTrackName(nextTake.GetTrackName(9));
                Ch9View.SetTrackName(nextTake.GetTrackName(10));
                Ch10View.SetTrackName(nextTake.GetTrackName(11));
                Ch11View.SetTrackName(nextTake.GetTrackName(12));
                Ch12View.SetTrackName(nextTake.GetTrackName(13));
            }
        }

        /// <summary>
        /// Set by SetCurrentBank; setting it directly does not update MidiBankHelper.Bank or the
        /// strips.
        /// </summary>
        public EightSeriesChannelBanks Bank { get;  set; }

        /// <summary>
        /// Applies the same fader usability to all twelve strips.
        /// </summary>
        public void SetFadersUsable(bool enabled)
        {
            Ch1View.SetFaderUsable(enabled);
            Ch2View.SetFaderUsable(enabled);
            Ch3View.SetFaderUsable(enabled);
            Ch4View.SetFaderUsable(enabled);
            Ch5View.SetFaderUsable(enabled);
            Ch6View.SetFaderUsable(enabled);
            Ch7View.SetFaderUsable(enabled);
            Ch8View.SetFaderUsable(enabled);
            Ch9View.SetFaderUsable(enabled);
            Ch10View.SetFaderUsable(enabled);
            Ch11View.SetFaderUsable(enabled);
            Ch12View.SetFaderUsable(enabled);
        }

        /// <summary>
        /// Passes the same hidden flag to every strip's mute button.
        /// </summary>
        public void SetChannelMuteButtons(bool hidden)
        {
            Ch1View.SetChannelMuteHidden(hidden);
            Ch2View.SetChannelMuteHidden(hidden);
            Ch3View.SetChannelMuteHidden(hidden);
            Ch4View.SetChannelMuteHidden(hidden);
            Ch5View.SetChannelMuteHidden(hidden);
            Ch6View.SetChannelMuteHidden(hidden);
            Ch7View.SetChannelMuteHidden(hidden);
            Ch8View.SetChannelMuteHidden(hidden);
            Ch9View.SetChannelMuteHidden(hidden);
            Ch10View.SetChannelMuteHidden(hidden);
            Ch11View.SetChannelMuteHidden(hidden);
            Ch12View.SetChannelMuteHidden(hidden);
        }


        public void SetTrimsUsable(bool enabled)
        {
            Ch1View.SetTrimUsable(enabled);
            Ch2View.SetTrimUsable(enabled);
            Ch3View.SetTrimUsable(enabled);
            Ch4View.SetTrimUsable(enabled);
            Ch5View.SetTrimUsable(enabled);
            Ch6View.SetTrimUsable(enabled);
            Ch7View.SetTrimUsable(enabled);
            Ch8View.SetTrimUsable(enabled);
            Ch9View.SetTrimUsable(enabled);
            Ch10View.SetTrimUsable(enabled);
            Ch11View.SetTrimUsable(enabled);
            Ch12View.SetTrimUsable(enabled);
        }

        // ---------- External Event Handlers ----------

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // The helper and the button image are updated before the status-specific handling
            // below.
            MidiBankHelper.UpdateConnectionStatus(status);
            ConnectButton.SelectImage(status);

            switch (status)
            {
                case ConnectionStatus.Connected:
                    // A new connection allows name editing again, and on the main thread it zeroes
                    // each fader (not a local update), reverts the readout and resets the track
                    // name to the channel name.
                    AllowTrackNameEditing = true;

                    // Clear out old faders
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (ChannelStripView view in ChannelsGrid.Children)
                        {
                            view.FaderUpdated(0f, false);
                            view.RevertFaderReadout(null, null);
                            view.TrackName = view.ChannelName;
                        }
                    });
                    break;
                case ConnectionStatus.Connecting:
                    // Editing is blocked while connecting, and an edit that is open is cancelled
                    // rather than committed.
                    AllowTrackNameEditing = false;
                    if (ChannelEdit.IsVisible)
                    {
                        ChannelEdit.CancelEdit();
                    }
                    break;
                case ConnectionStatus.NotConnected:
                case ConnectionStatus.NoMidiConnections:
                // Any status other than Connected or Connecting ends up here: editing is blocked,
                // an open edit is cancelled, faders are zeroed and the readout is set to the
                // "Track Name" text.
                default:
                    AllowTrackNameEditing = false;
                    if (ChannelEdit.IsVisible)
                    {
                        ChannelEdit.CancelEdit();
                    }
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (ChannelStripView view in ChannelsGrid.Children)
                        {
                            view.FaderUpdated(0f, false);
                            view.ChangeFaderReadout(null, "Track Name");
                        }
                    });
                    break;
            }
        }

        // ----------------------- Events --------------------
        public event EventHandler<EventArgs> ShowSettings; 

        public void OnSettingsShow(object sender, EventArgs args)
        {
            // Forwards the strip's own sender, unlike OnShowCantArmAlert, which replaces the
            // sender with this view.
            ShowSettings(sender, args);
        }
        public void UpdateArmEnables(bool enable)
        {
            // Sets ArmEnabled on every child of the grid, not only on the strips in ChannelStrips.
            for (int i = 0, count = ChannelsGrid.Children.Count; i < count; ++i)
            {
                var csv = ChannelsGrid.Children[i] as ChannelStripView;
                csv.ArmEnabled = enable;
            }
        }


        /// <summary>
        /// Sets MuteEnabled on every child of the grid, in the same way as UpdateArmEnables.
        /// </summary>
        public void UpdateMuteEnables(bool enable)
        {
            for (int i = 0, count = ChannelsGrid.Children.Count; i < count; ++i)
            {
                var csv = ChannelsGrid.Children[i] as ChannelStripView;
                csv.MuteEnabled = enable;
            }
        }

        public event EventHandler<ChannelEventArg> ChannelMuteUpdated;
        public event EventHandler<ChannelEventArg> ChannelArmUpdated;
        public event EventHandler<ChannelNameArgs> ChannelNameUpdated;

        public event EventHandler<ChannelEventArg> ChannelFaderUpdated;
        public event EventHandler<ChannelEventArg> ChannelTrimUpdated;

        public void ChannelSoloUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
        }

        public void ChannelMuteUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            // Re-raised with this view as sender; arg still identifies the channel.
            ChannelMuteUpdated(this, arg);
        }

        public void ChannelArmUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            // Re-raised with this view as sender, so subscribers see the arm request coming from
            // the view rather than from one strip.
            ChannelArmUpdated(this, arg);
        }

        public void FaderLevelUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            // Fader moves from a strip go out through ChannelFaderUpdated with the strip's arg
            // unchanged.
            ChannelFaderUpdated(this, arg);
        }

        public void TrimLevelUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            // Trim moves from a strip go out through ChannelTrimUpdated with the strip's arg
            // unchanged.
            ChannelTrimUpdated(this, arg);
        }

        public async void ChannelNameUpdatedFromChannelStrip(object sender, ChannelEventArg args)
        {
            // Only press events open the editor, and only while connected, because
            // AllowTrackNameEditing is true only in the Connected state.
            if (!args.Pressed || !AllowTrackNameEditing)
            {
                return;
            }

            // A direct cast is used, so a sender that is not a strip throws here; csv is null only
            // when sender is null.
            var csv = (ChannelStripView)sender;
            if (csv == null)
                return;
            ChannelEdit.SetChannelText(csv.TrackName);
            ChannelEdit.IsVisible = true;
            // The editor takes the place of the two bus meters while it is open; DismissEditor
            // brings them back.
            LeftMeter.IsVisible = false;
            RightMeter.IsVisible = false;
            // Records the channel being edited, so DismissEditor reports the name against this
            // strip's channel.
            ChannelEdit.CurrentlyEditing = csv.Channel;
            // Focus is requested 100 ms after the editor is made visible, not in the same step.
            await Task.Delay(100);
            ChannelEdit.SetEntryFocus();
        }

        public void DismissEditor(object sender, EditValidArgs e)
        {
            // The meters come back whether or not the edit is valid.
            ChannelEdit.IsVisible = false;
            LeftMeter.IsVisible = true;
            RightMeter.IsVisible = true;

            if (e.EditIsValid) // Only update and report if the edit is valid
            {
                // Reported with handle 0 and Channel_asActual, the same handle that
                // UpdateChannelName treats as the actual track.
                ChannelNameUpdated(this, new ChannelNameArgs(0, ChannelEdit.CurrentlyEditing, SignalType.Channel_asActual, ChannelEdit.NewChannelName));
            }
        }

        // ----------------------- Methods --------------------

        private void UpdateMeters()
        {
            // An empty meter array clears both bus meters and every strip meter.
            if (MeterData.ChannelMeters.Length == 0)
            {
                LeftMeter.Clear();
                RightMeter.Clear();
                for (int i = 0; i < ChannelsGrid.Children.Count; ++i)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        var view = ChannelsGrid.Children[i] as ChannelStripView;
                        view.Meter.Clear();
                    }
                }
            }
            else
            {
                // Bus meters are updated only when there are more than two entries, taking index 0
                // for left and 1 for right; with one or two entries, the bus meters keep their
                // last value while the strips are still updated.
                if (MeterData.ChannelMeters.Length > 2)
                {
                    LeftMeter.Update(MeterData.ChannelMeters[0]);
                    RightMeter.Update(MeterData.ChannelMeters[1]);
                }

                for (int i = 0; i < ChannelsGrid.Children.Count; ++i)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        var view = ChannelsGrid.Children[i] as ChannelStripView;
                        // Strip levels come from the view model's ChannelMeters, indexed by the
                        // byte value of the strip's Channel, and not from MeterData.
                        var meterInfo = _viewModel.ChannelMeters[(byte)view.Channel];
                        view.Meter.Update(meterInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Write-only; each assignment replaces the data and redraws all meters at once.
        /// </summary>
        public MeterUpdateArgs MeterUpdates { set { MeterData = value; UpdateMeters(); } }

        /// <summary>
        /// Registers a one-way bindable property named "MeterData" with a null default.
        /// </summary>
        public static readonly BindableProperty MeterDataProperty = BindableProperty.Create(
                                propertyName: "MeterData",
                                returnType: typeof(MeterUpdateArgs),
                                declaringType: typeof(ChannelsView1_8),
                                defaultValue: null,
                                defaultBindingMode: BindingMode.OneWay);

        // ---------- UpdateChannelStrip ----------
        internal void UpdateChannelMute(object sender, ChannelSettingsUpdateArg<Boolean> e)
        {
            // Only the first strip whose Channel matches is updated, because of the break; a
            // channel with no matching strip changes nothing.
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    // The lambda captures the per-iteration csv, so the queued call updates the
                    // matching strip even though it runs later.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.OnMuteUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        internal void UpdateChannelSolo(object sender, ChannelSettingsUpdateArg<Boolean> e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.OnSoloUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        internal void UpdateChannelArm(object sender, ChannelSettingsUpdateArg<Boolean> e)
        {
            // Bus arm state is read and changed on the main thread together with the frame colours
            // that depend on it.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.Channel == EightSeriesSignals.BusL)
                {
                    _isLeftArmed = e.Value;
                    UpdateLeftRightArm();
                }
                else if (e.Channel == EightSeriesSignals.BusR)
                {
                    _isRightArmed = e.Value;
                    UpdateLeftRightArm();
                }
            });

            // Strips are matched separately from the bus check, so one event can update a bus
            // frame, a strip, or neither.
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.OnArmUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        void UpdateLeftRightArm()
        {
            // For example, a left bus that is armed but reported as not recordable keeps the
            // general background, not the arm colour.
            LeftFrame.BackgroundColor = (_isLeftArmed && _isLeftRecordable) ? Graphics.Art.TrackArmButtonColor : Graphics.Art.GeneralButtonBackgroundColor;
            RightFrame.BackgroundColor = (_isRightArmed && _isRightRecordable) ? Graphics.Art.TrackArmButtonColor : Graphics.Art.GeneralButtonBackgroundColor;

        }

        internal void UpdateRecordable(object sender, EightSeriesRecordableTracks e)
        {
            // The flags are set on the calling thread, and the frames are recoloured later in the
            // main-thread call below.
            _isLeftRecordable = e.CanTrackRecord(EightSeriesSignals.BusL);
            _isRightRecordable = e.CanTrackRecord(EightSeriesSignals.BusR);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateLeftRightArm();
                foreach (ChannelStripView csv in ChannelsGrid.Children)
                {
                    // Each strip gets the recordability of its own channel from the same report.
                    csv.UpdateRecordable(e.CanTrackRecord(csv.Channel));
                }
            });
        }

        internal void UpdateChannelOnOff(object sender, ChannelSettingsUpdateArg<Boolean> e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The value is inverted before it is passed on: e.Value true becomes
                        // UpdateOnOff(false).
                        csv.UpdateOnOff(!e.Value);
                    });
                    break;
                }
            }
        }

        internal void UpdateFaderFromDevice(object sender, ChannelEventArg e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // IsLocalUpdate is passed through, so the strip can tell whether the
                        // change came from this app.
                        csv.FaderUpdated(e.FaderValue, e.IsLocalUpdate);
                    });
                    break;
                }
            }
        }
        internal void UpdateTrimFromDevice(object sender, ChannelEventArg e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The trim level is carried in the FaderValue field of the event args.
                        csv.TrimUpdated(e.FaderValue, e.IsLocalUpdate);
                    });
                    break;
                }
            }
        }
        internal void UpdateTrimRangeFromDevice(object sender, TrimRangeEventArgs e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Passes the device's minimum and maximum trim to the matching strip.
                        csv.TrimRangeUpdated(e.Min, e.Max);
                    });
                    break;
                }
            }
        }

        internal void UpdateChannelName(object sender, ChannelNameArgs args)
        {
            // Names for any other take handle are ignored.
            if (args.TakeHandle == 0) // Only update track names (0 is actual track)
            {
                foreach (ChannelStripView csv in ChannelsGrid.Children)
                {
                    // ChannelNumber is one-based and the channel byte is zero-based, so a strip
                    // with ChannelNumber 5 matches (byte)args.Channel == 4.
                    if ((csv.ChannelNumber - 1) == (byte)args.Channel) // Change index (CSV)->index(C)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            csv.SetTrackName(args.Name);
                        });
                        break;
                    }
                }
            }
        }

    }

}
