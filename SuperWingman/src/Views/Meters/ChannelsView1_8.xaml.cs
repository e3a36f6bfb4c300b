/*
 * Drives an eight-strip channel panel with two bus meters and their arm frames. It passes user
 * actions from the strips upward as its own events, and passes device changes from the view model
 * down to the matching strip on the main thread. SetCurrentBank maps the eight fixed strips onto
 * one of six signal groups, and SetTrackNames reads take track names using the same bank. The
 * constructor's order matters: XAML elements first, then strip subscriptions, bank and Channel
 * setup, the ChannelStrips list, linked-state callbacks, the stored trim preference, the initial
 * connection status, and finally the view-model subscriptions. Arm and recordable flags for the
 * two buses are kept here and combined to color LeftFrame and RightFrame.
 */
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SuperWingman.Meters;
using SuperWingman.Graphics;
using Xamarin.Essentials;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelsView1_8 : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Source of device-side change events, per-channel meter data (indexed by channel byte in
        /// UpdateMeters) and the linked-state manager whose callbacks UpdateStrips registers.
        /// </summary>
        private readonly ChannelsViewModel _viewModel;
        /// <summary>
        /// Bus arm flags set only from BusL/BusR arm events; UpdateLeftRightArm combines each with
        /// the matching recordable flag.
        /// </summary>
        private bool _isLeftArmed;
        private bool _isRightArmed;
        /// <summary>
        /// Bus recordable flags start true (set in the constructor), so an arm event colors a frame
        /// even before any recordable update has arrived.
        /// </summary>
        private bool _isLeftRecordable;
        private bool _isRightRecordable;


        public static readonly BindableProperty MeterDataProperty = BindableProperty.Create("MeterData", typeof(MeterUpdateArgs), typeof(ChannelsView1_8), default(MeterUpdateArgs));
        private IChannelSettingsModel channelSettingsModel;
        /// <summary>
        /// Gates ChannelNameUpdatedFromChannelStrip; OnConnectionStatusChanged sets it true only
        /// for Connected and false for every other status.
        /// </summary>
        private bool AllowTrackNameEditing = true;
        /// <summary>
        /// Replaced on every MeterUpdates assignment; UpdateMeters reads its ChannelMeters array to
        /// decide between clearing and updating.
        /// </summary>
        private MeterUpdateArgs MeterData = new MeterUpdateArgs(8);

        public ChannelsView1_8(ChannelsViewModel vm, ConnectionStatus status, IChannelSettingsModel channelSettingsModel)
        {
            // Must run first, because every named element used below (ChannelEdit, ChannelsGrid,
            // Ch1View to Ch8View, ConnectButton, the meters) is created by it.
            InitializeComponent();
            this.channelSettingsModel = channelSettingsModel;
            _viewModel = vm;
            // Arm buttons on all grid children are enabled before any recordable information
            // exists; UpdateRecordable later refines per channel.
            _isLeftRecordable = true;
            _isRightRecordable = true;
            UpdateArmEnables(true);

            // Both valid and cancelled edits come back through DismissEditor, which restores the
            // bus meters hidden when editing starts.
            ChannelEdit.EditorDismissed += DismissEditor;

            // The foreach casts every grid child to ChannelStripView, so the grid must hold only
            // strips or the loop throws InvalidCastException.
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                csv.ArmStatusChangedFromApp += this.ChannelArmUpdatedFromChannelStrip;
                csv.FaderLevelChangedFromApp += this.FaderLevelUpdatedFromChannelStrip;
                csv.TrimLevelChangedFromApp += this.TrimLevelUpdatedFromChannelStrip;
                csv.MuteStatusChangedFromApp += this.ChannelMuteUpdatedFromChannelStrip;
                csv.ChannelEditRequested += this.ChannelNameUpdatedFromChannelStrip;
                csv.ShowSettings += this.OnSettingsShow;
                csv.ShowCantArmAlert += this.OnShowCantArmAlert;
            }

            // The connect button is wired straight to the view model; this view only updates the
            // button image in OnConnectionStatusChanged.
            ConnectButton.ButtonReleased += _viewModel.OnConnectionButton;

            // ChannelStrips is still null here, so the UpdateStrips call at the end of
            // SetCurrentBank returns early; the explicit UpdateStrips below registers the
            // callbacks once the list exists.
            SetCurrentBank(EightSeriesChannelBanks._1);

            Ch1View.Channel = EightSeriesSignals._1;
            Ch2View.Channel = EightSeriesSignals._2;
            Ch3View.Channel = EightSeriesSignals._3;
            Ch4View.Channel = EightSeriesSignals._4;
            Ch5View.Channel = EightSeriesSignals._5;
            Ch6View.Channel = EightSeriesSignals._6;
            Ch7View.Channel = EightSeriesSignals._7;
            Ch8View.Channel = EightSeriesSignals._8;

            // List order Ch1 to Ch8 sets the order in which UpdateButtons callbacks are registered
            // with the linked-state manager.
            ChannelStrips = new List<ChannelStripView>() { Ch1View, Ch2View, Ch3View, Ch4View, Ch5View, Ch6View, Ch7View, Ch8View };
            UpdateStrips();

            // deal with each time of the view being created different than when trim slider is updated:
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey(PropertyKeys.HideTrims))
            {
                // The stored preference may not be a bool; a failed cast is swallowed and trims
                // keep their XAML default. A stored true hides trims, so SetTrimsUsable receives
                // false.
                try
                {
                    SetTrimsUsable(!(bool)Xamarin.Forms.Application.Current.Properties[PropertyKeys.HideTrims]);
                }
                catch (InvalidCastException)
                {
                }
            }
            // Applied before the view-model subscriptions, so the strips are in the state for the
            // given status before any device event can reach them.
            this.OnConnectionStatusChanged(status);

            // Each of these handlers finds its strip by comparing strip Channel with the event's
            // channel, so they depend on the Channel values set above.
            _viewModel.SoloChanged += this.UpdateChannelSolo;
            _viewModel.ArmChanged += this.UpdateChannelArm;
            _viewModel.RecordableChanged += this.UpdateRecordable;
            _viewModel.MuteChanged += this.UpdateChannelMute;
            _viewModel.OnOffChanged += this.UpdateChannelOnOff;
            _viewModel.FaderChanged += this.UpdateFaderFromDevice;
            _viewModel.TrimChanged += this.UpdateTrimFromDevice;
            _viewModel.TrimRangeChanged += this.UpdateTrimRangeFromDevice;
        }

        /// <summary>
        /// Rebuilds the linked-state callback list for the current strips; it runs after
        /// construction and again after every bank switch.
        /// </summary>
        public void UpdateStrips()
        {
            // Guards the call made from SetCurrentBank during construction, before ChannelStrips
            // has been assigned.
            if (ChannelStrips == null)
            {
                return;
            }

            // Add a callback for the view to update the button states
            // at the point where the linked state has been recalculated:
            _viewModel.LinkedStateManager.UpdateCallbacks.Clear();
            // The Clear above prevents repeated calls, one per bank change, from piling up
            // duplicate UpdateButtons callbacks.
            foreach (ChannelStripView csv in ChannelStrips)
            {
                _viewModel.LinkedStateManager.UpdateCallbacks.Add(csv.UpdateButtons);
            }

            // Force an update to calculate linked states immediately
            // (which then triggers the view to update button states):
            Device.BeginInvokeOnMainThread(() => { _viewModel.LinkedStateManager.NotifyListeners(); });
        }
        /// <summary>
        /// Re-raises a strip's alert with this view as sender; the null-conditional call makes a
        /// missing subscriber harmless.
        /// </summary>
        private void OnShowCantArmAlert(object sender, EventArgs e)
        {
            this.ShowCantArmAlert?.Invoke(this, e);
        }

        /// <summary>
        /// Set once in the constructor and read by UpdateStrips; the grid children are iterated
        /// separately by the other handlers.
        /// </summary>
        public List<ChannelStripView> ChannelStrips { get; private set; }

        /// <summary>
        /// Stores the bank both on this view and in the static MidiBankHelper, then reconfigures
        /// all eight strips for that bank's signals.
        /// </summary>
        public void SetCurrentBank(EightSeriesChannelBanks bank)
        {
            Bank = bank;
            MidiBankHelper.Bank = bank;

            // Numbered bank _n maps Ch1 to Ch8 onto signals 8(n-1)+1 to 8n; for bank _3, Ch1 gets
            // _17 and Ch8 gets _24. Plugin833 uses _5 to _12 and Plugin888 uses _13 to _20. Any
            // other value leaves the strips as they were.
            switch (bank)
            {
                case EightSeriesChannelBanks._1:
                    {
                        Ch1View.ConfigureChannel(EightSeriesSignals._1);
                        Ch2View.ConfigureChannel(EightSeriesSignals._2);
                        Ch3View.ConfigureChannel(EightSeriesSignals._3);
                        Ch4View.ConfigureChannel(EightSeriesSignals._4);
                        Ch5View.ConfigureChannel(EightSeriesSignals._5);
                        Ch6View.ConfigureChannel(EightSeriesSignals._6);
                        Ch7View.ConfigureChannel(EightSeriesSignals._7);
                        Ch8View.ConfigureChannel(EightSeriesSignals._8);
                        break;
                    }

                case EightSeriesChannelBanks._2:
                    {
                        Ch1View.ConfigureChannel(EightSeriesSignals._9);
                        Ch2View.ConfigureChannel(EightSeriesSignals._10);
                        Ch3View.ConfigureChannel(EightSeriesSignals._11);
                        Ch4View.ConfigureChannel(EightSeriesSignals._12);
                        Ch5View.ConfigureChannel(EightSeriesSignals._13);
                        Ch6View.ConfigureChannel(EightSeriesSignals._14);
                        Ch7View.ConfigureChannel(EightSeriesSignals._15);
                        Ch8View.ConfigureChannel(EightSeriesSignals._16);
                        break;
                    }

                case EightSeriesChannelBanks._3:
                    {
                        Ch1View.ConfigureChannel(EightSeriesSignals._17);
                        Ch2View.ConfigureChannel(EightSeriesSignals._18);
                        Ch3View.ConfigureChannel(EightSeriesSignals._19);
                        Ch4View.ConfigureChannel(EightSeriesSignals._20);
                        Ch5View.ConfigureChannel(EightSeriesSignals._21);
                        Ch6View.ConfigureChannel(EightSeriesSignals._22);
                        Ch7View.ConfigureChannel(EightSeriesSignals._23);
                        Ch8View.ConfigureChannel(EightSeriesSignals._24);
                        break;
                    }

                case EightSeriesChannelBanks._4:
                    {
                        Ch1View.ConfigureChannel(EightSeriesSignals._25);
                        Ch2View.ConfigureChannel(EightSeriesSignals._26);
                        Ch3View.ConfigureChannel(EightSeriesSignals._27);
                        Ch4View.ConfigureChannel(EightSeriesSignals._28);
                        Ch5View.ConfigureChannel(EightSeriesSignals._29);
                        Ch6View.ConfigureChannel(EightSeriesSignals._30);
                        Ch7View.ConfigureChannel(EightSeriesSignals._31);
                        Ch8View.ConfigureChannel(EightSeriesSignals._32);
                        break;
                    }

                case EightSeriesChannelBanks.Plugin833:
                    {
                        Ch1View.ConfigureChannel(EightSeriesSignals._5);
                        Ch2View.ConfigureChannel(EightSeriesSignals._6);
                        Ch3View.ConfigureChannel(EightSeriesSignals._7);
                        Ch4View.ConfigureChannel(EightSeriesSignals._8);
                        Ch5View.ConfigureChannel(EightSeriesSignals._9);
                        Ch6View.ConfigureChannel(EightSeriesSignals._10);
                        Ch7View.ConfigureChannel(EightSeriesSignals._11);
                        Ch8View.ConfigureChannel(EightSeriesSignals._12);
                        break;
                    }

                case EightSeriesChannelBanks.Plugin888:
                    {
                        Ch1View.ConfigureChannel(EightSeriesSignals._13);
                        Ch2View.ConfigureChannel(EightSeriesSignals._14);
                        Ch3View.ConfigureChannel(EightSeriesSignals._15);
                        Ch4View.ConfigureChannel(EightSeriesSignals._16);
                        Ch5View.ConfigureChannel(EightSeriesSignals._17);
                        Ch6View.ConfigureChannel(EightSeriesSignals._18);
                        Ch7View.ConfigureChannel(EightSeriesSignals._19);
                        Ch8View.ConfigureChannel(EightSeriesSignals._20);
                        break;
                    }
            }            

            // Re-registers the linked-state callbacks and forces a recalculation, so button states
            // reflect the newly configured signals.
            UpdateStrips();
        }

        /// <summary>
        /// Reads Bank, so the track indexes follow the last bank set. Each strip's track index is
        /// one above its signal label's number: in bank _2, Ch1 shows signal _9 and reads track 10.
        /// A Bank value outside the six cases leaves names unchanged.
        /// </summary>
        public void SetTrackNames(Take nextTake)
        {
            switch (Bank)
            {
                case EightSeriesChannelBanks._1:
                    {
                        Ch1View.SetTrackName(nextTake.GetTrackName(2));
                        Ch2View.SetTrackName(nextTake.GetTrackName(3));
                        Ch3View.SetTrackName(nextTake.GetTrackName(4));
                        Ch4View.SetTrackName(nextTake.GetTrackName(5));
                        Ch5View.SetTrackName(nextTake.GetTrackName(6));
                        Ch6View.SetTrackName(nextTake.GetTrackName(7));
                        Ch7View.SetTrackName(nextTake.GetTrackName(8));
                        Ch8View.SetTrackName(nextTake.GetTrackName(9));
                        break;
                    }

                case EightSeriesChannelBanks._2:
                    {
                        Ch1View.SetTrackName(nextTake.GetTrackName(10));
                        Ch2View.SetTrackName(nextTake.GetTrackName(11));
                        Ch3View.SetTrackName(nextTake.GetTrackName(12));
                        Ch4View.SetTrackName(nextTake.GetTrackName(13));
                        Ch5View.SetTrackName(nextTake.GetTrackName(14));
                        Ch6View.SetTrackName(nextTake.GetTrackName(15));
                        Ch7View.SetTrackName(nextTake.GetTrackName(16));
                        Ch8View.SetTrackName(nextTake.GetTrackName(17));
                        break;
                    }

                case EightSeriesChannelBanks._3:
                    {
                        Ch1View.SetTrackName(nextTake.GetTrackName(18));
                        Ch2View.SetTrackName(nextTake.GetTrackName(19));
                        Ch3View.SetTrackName(nextTake.GetTrackName(20));
                        Ch4View.SetTrackName(nextTake.GetTrackName(21));
                        Ch5View.SetTrackName(nextTake.GetTrackName(22));
                        Ch6View.SetTrackName(nextTake.GetTrackName(23));
                        Ch7View.SetTrackName(nextTake.GetTrackName(24));
                        Ch8View.SetTrackName(nextTake.GetTrackName(25));
                        break;
                    }

                case EightSeriesChannelBanks._4:
                    {
                        Ch1View.SetTrackName(nextTake.GetTrackName(26));
                        Ch2View.SetTrackName(nextTake.GetTrackName(27));
                        Ch3View.SetTrackName(nextTake.GetTrackName(28));
                        Ch4View.SetTrackName(nextTake.GetTrackName(29));
                        Ch5View.SetTrackName(nextTake.GetTrackName(30));
                        Ch6View.SetTrackName(nextTake.GetTrackName(31));
                        Ch7View.SetTrackName(nextTake.GetTrackName(32));
                        Ch8View.SetTrackName(nextTake.GetTrackName(33));
                        break;
                    }

                // The plugin banks keep the same plus-one offset: Plugin833 Ch1 (signal _5) reads
                // track 6, and Plugin888 Ch8 (signal _20) reads track 21.
                case EightSeriesChannelBanks.Plugin833:
                    {
                        Ch1View.SetTrackName(nextTake.GetTrackName(6));
                        Ch2View.SetTrackName(nextTake.GetTrackName(7));
                        Ch3View.SetTrackName(nextTake.GetTrackName(8));
                        Ch4View.SetTrackName(nextTake.GetTrackName(9));
                        Ch5View.SetTrackName(nextTake.GetTrackName(10));
                        Ch6View.SetTrackName(nextTake.GetTrackName(11));
                        Ch7View.SetTrackName(nextTake.GetTrackName(12));
                        Ch8View.SetTrackName(nextTake.GetTrackName(13));
                        break;
                    }

                case EightSeriesChannelBanks.Plugin888:
                    {
                        Ch1View.SetTrackName(nextTake.GetTrackName(14));
                        Ch2View.SetTrackName(nextTake.GetTrackName(15));
                        Ch3View.SetTrackName(nextTake.GetTrackName(16));
                        Ch4View.SetTrackName(nextTake.GetTrackName(17));
                        Ch5View.SetTrackName(nextTake.GetTrackName(18));
                        Ch6View.SetTrackName(nextTake.GetTrackName(19));
                        Ch7View.SetTrackName(nextTake.GetTrackName(20));
                        Ch8View.SetTrackName(nextTake.GetTrackName(21));
                        break;
                    }
            }
        }

        /// <summary>
        /// Public setter; setting it directly changes only what SetTrackNames reads, without
        /// reconfiguring strips or MidiBankHelper the way SetCurrentBank does.
        /// </summary>
        public EightSeriesChannelBanks Bank { get; set; }


        /// <summary>
        /// Applies one fader-usable flag to all eight strips; per-strip differences are not
        /// supported here.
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
        }

        /// <summary>
        /// The argument means hidden, not enabled, unlike the neighboring Set…Usable methods.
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
        }

        /// <summary>
        /// Also called from the constructor with the inverse of the stored HideTrims preference.
        /// </summary>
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
        }

        /// <summary>
        /// Every status first updates MidiBankHelper and the connect button image, then each branch
        /// sets AllowTrackNameEditing and adjusts the strips.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            MidiBankHelper.UpdateConnectionStatus(status);
            ConnectButton.SelectImage(status);

            switch (status)
            {
                // On connect, strip faders reset to 0 with the local flag false, readouts revert,
                // and each TrackName is reset to its ChannelName, all on the main thread.
                case ConnectionStatus.Connected:
                    {
                        AllowTrackNameEditing = true;
                        Device.BeginInvokeOnMainThread(() => 
                        {
                            foreach (ChannelStripView csv in ChannelsGrid.Children)
                            {
                                csv.FaderUpdated(0.0f, false);
                                csv.RevertFaderReadout(null, null);
                                csv.TrackName = csv.ChannelName;
                            }
                        });
                        break;
                    }

                // While connecting, editing is blocked and an open editor is cancelled, but faders
                // and names are left as they are.
                case ConnectionStatus.Connecting:
                    {
                        AllowTrackNameEditing = false;
                        if (ChannelEdit.IsVisible)
                        {
                            ChannelEdit.CancelEdit();
                        }
                        break;
                    }

                // Any status other than Connected or Connecting, including future enum values,
                // lands here: it blocks editing, cancels the editor, zeroes faders and shows the
                // "Track Name" placeholder in each readout.
                case ConnectionStatus.NotConnected:
                case ConnectionStatus.NoMidiConnections:
                default:
                    {
                        AllowTrackNameEditing = false;
                        if (ChannelEdit.IsVisible)
                        {
                            ChannelEdit.CancelEdit();
                        }
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            foreach (ChannelStripView csv in ChannelsGrid.Children)
                            {
                                csv.FaderUpdated(0.0f, false);
                                csv.ChangeFaderReadout(null, "Track Name");
                            }
                        });
                        break;
                    }
            }
        }

        public event EventHandler ShowCantArmAlert;
        public event EventHandler<EventArgs> ShowSettings;
        /// <summary>
        /// Invokes ShowSettings without a null check, so a subscriber must be attached before any
        /// strip raises ShowSettings, or a NullReferenceException follows.
        /// </summary>
        public void OnSettingsShow(object sender, EventArgs args)
        {
            ShowSettings(sender, args);
        }

        /// <summary>
        /// Uses the as cast, so a grid child that is not a ChannelStripView becomes null and the
        /// assignment throws.
        /// </summary>
        public void UpdateArmEnables(bool enable)
        {
            for (int i = 0; i < ChannelsGrid.Children.Count; i++)
            {
                ChannelStripView csv = ChannelsGrid.Children[i] as ChannelStripView;
                csv.ArmEnabled = enable;
            }
        }

        public void UpdateMuteEnables(bool enable)
        {
            for (int i = 0; i < ChannelsGrid.Children.Count; i++)
            {
                ChannelStripView csv = ChannelsGrid.Children[i] as ChannelStripView;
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
            return;
        }

        /// <summary>
        /// These four forwarders re-raise strip events with this view as sender, leaving the
        /// channel identity in the arg. Each invokes its event without a null check, so a
        /// subscriber is required.
        /// </summary>
        public void ChannelMuteUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelMuteUpdated(this, arg);
        }

        public void ChannelArmUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelArmUpdated(this, arg);
        }

        public void FaderLevelUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelFaderUpdated(this, arg);
        }

        public void TrimLevelUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelTrimUpdated(this, arg);
        }

        /// <summary>
        /// Acts only on the pressed edge and only while editing is allowed, which
        /// OnConnectionStatusChanged limits to the Connected state.
        /// </summary>
        public async void ChannelNameUpdatedFromChannelStrip(object sender, ChannelEventArg args)
        {
            if (!args.Pressed || this.AllowTrackNameEditing == false)
            {
                return;
            }

            // The direct cast throws for a non-strip sender, so the null check only covers a null
            // sender.
            ChannelStripView csv = (ChannelStripView)sender;
            if (csv == null)
            {
                return;
            }

            ChannelEdit.SetChannelText(csv.TrackName);
            ChannelEdit.IsVisible = true;
            // The editor takes the place of both bus meters while open; DismissEditor makes them
            // visible again.
            LeftMeter.IsVisible = false;
            RightMeter.IsVisible = false;
            // Remembered so that DismissEditor can report which channel the new name belongs to.
            ChannelEdit.CurrentlyEditing = csv.Channel;
            // Focus is requested 100 ms after the editor becomes visible. As an async void
            // handler, an exception after the await does not return to the event raiser.
            await Task.Delay(100);
            ChannelEdit.SetEntryFocus();
        }

        /// <summary>
        /// Restores the meters on every dismissal, but raises ChannelNameUpdated only for a valid
        /// edit.
        /// </summary>
        public void DismissEditor(object sender, EditValidArgs e)
        {

            ChannelEdit.IsVisible = false;
            LeftMeter.IsVisible = true;
            RightMeter.IsVisible = true;

            if (!e.EditIsValid)
            {
                return;
            }

            // Take handle 0 is the same value UpdateChannelName treats as the currently loaded
            // take.
            ChannelNameUpdated(this, 
                new ChannelNameArgs(0, ChannelEdit.CurrentlyEditing, SignalType.Channel_asActual, ChannelEdit.NewChannelName));
        }

        /// <summary>
        /// An empty ChannelMeters array clears the bus meters and every strip meter; otherwise
        /// meters are updated in place.
        /// </summary>
        private void UpdateMeters()
        {
            if (MeterData.ChannelMeters.Length == 0)
            {
                LeftMeter.Clear();
                RightMeter.Clear();

                for (int i = 0; i < ChannelsGrid.Children.Count; i++)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        (ChannelsGrid.Children[i] as ChannelStripView).Meter.Clear();
                    }
                }

                return;
            }

            // The bus meters need more than two entries, taking index 0 for left and 1 for right;
            // with one or two entries they keep their last reading while the strips still update.
            if (MeterData.ChannelMeters.Length > 2)
            {
                LeftMeter.Update(MeterData.ChannelMeters[0]);
                RightMeter.Update(MeterData.ChannelMeters[1]);
            }

            for (int i = 0; i < ChannelsGrid.Children.Count; i++)
            {
                if (i < ChannelsGrid.Children.Count)
                {
                    ChannelStripView csv = ChannelsGrid.Children[i] as ChannelStripView;
                    // Strip meters are read from the view model's table indexed by the strip's
                    // channel byte, not from MeterData, so they follow the bank configured by
                    // SetCurrentBank.
                    MeterUpdateInfo info = _viewModel.ChannelMeters[(byte)csv.Channel];
                    csv.Meter.Update(info);
                }
            }
        }

        /// <summary>
        /// Write-only; each assignment replaces MeterData and redraws at once on the caller's
        /// thread, with no main-thread dispatch here.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                this.MeterData = value;
                UpdateMeters();
            }
        }

        /// <summary>
        /// Updates the given strip with the mute state
        /// </summary>
        /// <param name="sender">Object that called the update</param>
        /// <param name="e">Channel Settings update arg struct to send data</param>
        internal void UpdateChannelMute(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            // The lookup runs on the caller's thread and stops at the first strip whose Channel
            // matches; an event for a channel not shown in the current bank is ignored.
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.OnMuteUpdated(e.Value);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Updates the given strip with the solo state
        /// </summary>
        /// <param name="sender">Object that called the update</param>
        /// <param name="e">Channel Settings update arg struct to send data</param>
        internal void UpdateChannelSolo(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            // Same lookup as for mute; only the strip update itself is posted to the main thread.
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.OnSoloUpdated(e.Value);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Updates the given strip with the arm state
        /// </summary>
        /// <param name="sender">Object that called the update</param>
        /// <param name="e">Channel Settings update arg struct to send data</param>
        internal void UpdateChannelArm(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            // Bus arm changes update the frame flags and colors on the main thread. The event then
            // still goes through the strip search, which matches only if a strip carries that
            // channel.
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
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.OnArmUpdated(e.Value);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// A frame shows the arm color only when its bus is both armed and recordable; for example,
        /// left armed but not recordable stays on the general background.
        /// </summary>
        private void UpdateLeftRightArm()
        {
            LeftFrame.BackgroundColor = _isLeftArmed && _isLeftRecordable
                ? Art.TrackArmButtonColor
                : Art.GeneralButtonBackgroundColor;
            RightFrame.BackgroundColor = _isRightArmed && _isRightRecordable
                ? Art.TrackArmButtonColor
                : Art.GeneralButtonBackgroundColor;
        }

        /// <summary>
        /// The flags are stored on the caller's thread before the post, so the queued
        /// UpdateLeftRightArm sees the new values. Every strip then gets its own channel's
        /// recordability.
        /// </summary>
        internal void UpdateRecordable(object sender, EightSeriesRecordableTracks e)
        {
            _isLeftRecordable = e.CanTrackRecord(EightSeriesSignals.BusL);
            _isRightRecordable = e.CanTrackRecord(EightSeriesSignals.BusR);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateLeftRightArm();
                foreach (ChannelStripView csv in ChannelsGrid.Children)
                {
                    csv.UpdateRecordable(e.CanTrackRecord(csv.Channel));
                }
            });
        }

        /// <summary>
        /// The value is inverted before reaching the strip: an event value of true calls
        /// UpdateOnOff(false).
        /// </summary>
        internal void UpdateChannelOnOff(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.UpdateOnOff(e.Value == false);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// IsLocalUpdate is passed through, so the strip can tell an echo of its own change from an
        /// update that came from elsewhere.
        /// </summary>
        internal void UpdateFaderFromDevice(object sender, ChannelEventArg e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.FaderUpdated(e.FaderValue, e.IsLocalUpdate);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// The trim level travels in the arg's FaderValue field, the same field fader events use.
        /// </summary>
        internal void UpdateTrimFromDevice(object sender, ChannelEventArg e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.TrimUpdated(e.FaderValue, e.IsLocalUpdate);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Min and Max are passed unchanged to the first strip whose channel matches.
        /// </summary>
        internal void UpdateTrimRangeFromDevice(object sender, TrimRangeEventArgs e)
        {
            foreach (ChannelStripView csv in ChannelsGrid.Children)
            {
                if (csv.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        csv.TrimRangeUpdated(e.Min, e.Max);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Only handle 0, the loaded take, updates the display; names for other takes are ignored
        /// here.
        /// </summary>
        internal void UpdateChannelName(object sender, ChannelNameArgs args)
        {
            if (args.TakeHandle == 0)
            {
                // The target take is the currently loaded take:
                foreach (ChannelStripView csv in ChannelsGrid.Children)
                {
                    // Unlike the other handlers, this one matches by ChannelNumber minus one
                    // against the channel byte; for example, a strip numbered 3 matches channel
                    // byte 2.
                    if (csv.ChannelNumber - 1 == (byte)args.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            csv.SetTrackName(args.Name);
                        });
                        return;
                    }
                }
            }// else the target take was not loaded - nothing further to do
        }
    }
}
