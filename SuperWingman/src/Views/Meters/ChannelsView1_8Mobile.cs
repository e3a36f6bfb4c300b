/*
 * Shows a mobile mixer page of ten strips: left and right bus meters plus eight channel strips
 * whose channel, label and number follow the selected bank. The constructor wires each grid
 * strip's events to handlers that re-raise them as this view's own events, picks bank 1, fills
 * ChannelStrips and applies the starting connection status. Updates coming the other way, such as
 * mute, solo, arm, fader, on/off, recordable state and track names, are matched to a strip by its
 * signal or channel number and posted to the main thread. The bank is also written to
 * MidiBankHelper, and the linked-state manager's update callbacks are rebuilt from ChannelStrips
 * on every bank change. Meter data is pushed in through MeterUpdates, and SwipedDown and SwipedUp
 * slide the whole strip layout back into place with an animation.
 */
using SuperWingman.Graphics;
using SuperWingman.Meters;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.Buses;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelsView1_8Mobile : ContentView, SuperWingman.Meters.IMeterUpdateSink
    {

        IChannelSettingsModel channelSettingsModel;


        /// <summary>
        /// True while connected; OnConnectionStatusChanged clears it for every other status, and
        /// the track-name edit handler checks it together with the press flag.
        /// </summary>
        private bool AllowTrackNameEditing = true;
        /// <summary>
        /// Source of the linked-state manager used by UpdateStrips and of the per-signal meter
        /// values read by UpdateMeters.
        /// </summary>
        readonly ChannelsViewModel _ViewModel;
        /// <summary>
        /// Fixed order once the constructor finishes: index 0 is the left bus meter, 1 the right
        /// bus meter, and 2 to 9 are Ch1View to Ch8View; it stays null until then, which
        /// UpdateStrips uses as its guard.
        /// </summary>
        public ChannelStripViewMobile[] ChannelStrips;
        /// <summary>
        /// Replaced wholesale by the MeterUpdates setter; UpdateMeters only uses it to decide
        /// between clearing and redrawing the meters.
        /// </summary>
        MeterUpdateArgs MeterData = new MeterUpdateArgs(8);
        /// <summary>
        /// Bank that SetTrackNames switches on; SetCurrentBank writes it just before SetChannels
        /// writes the same value to bank.
        /// </summary>
        EightSeriesChannelBanks currentbank;
        /// <summary>
        /// Public copy written by SetChannels on every bank change.
        /// </summary>
        public EightSeriesChannelBanks bank;

        /// <summary>
        /// Strips are subscribed and the bank applied before ChannelStrips is built, and the
        /// connection status is applied last so it acts on strips that already carry their bank's
        /// labels and signals.
        /// </summary>
        public ChannelsView1_8Mobile(ChannelsViewModel vm, ConnectionStatus status, IChannelSettingsModel channelSettingsModel)
        {
            InitializeComponent();
            this.channelSettingsModel = channelSettingsModel;
            _ViewModel = vm;
            // Enables arming on every strip in the grid before any bank or connection state is
            // applied.
            UpdateArmEnables(true);

            // Every child of ChannelsGrid must be a ChannelStripViewMobile, since the foreach
            // casts each one.
            foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
            {
                strip.ArmStatusChangedFromApp += ChannelArmUpdatedFromChannelStrip;
                strip.FaderLevelChangedFromApp += FaderLevelUpdatedFromChannelStrip;
                strip.MuteStatusChangedFromApp += ChannelMuteUpdatedFromChannelStrip;
                strip.ChannelEditRequested += ChannelNameUpdatedFromChannelStrip;
                strip.ShowSettings += OnSettingsShow;
                strip.HideSettings += OnSettingsHide;
                strip.ShowCantArmAlert += OnShowCantArmAlert;
                strip.SwipedDown += MainStackLayout_SwipedDown;
                strip.SwipedUp += MainStackLayout_SwipedUp;
            }

            // Bank 1 is the starting bank; this also sets MidiBankHelper.Bank and the Ch1 to Ch8
            // labels, numbers and signals.
            SetCurrentBank(EightSeriesChannelBanks._1);

            // Bus meters have no fader, and their settings tap opens bus settings through
            // ShowBusSettings instead of the channel ShowSettings path.
            LeftMeterView.Meter.HasFader = false;
            LeftMeterView.ShowSettings += OnLeftArmTapped;

            RightMeterView.Meter.HasFader = false;
            RightMeterView.ShowSettings += OnRightArmTapped;

            LeftMeterView.Channel = EightSeriesSignals.BusL;
            RightMeterView.Channel = EightSeriesSignals.BusR;
            Ch1View.Channel = EightSeriesSignals._1;
            Ch2View.Channel = EightSeriesSignals._2;
            Ch3View.Channel = EightSeriesSignals._3;
            Ch4View.Channel = EightSeriesSignals._4;
            Ch5View.Channel = EightSeriesSignals._5;
            Ch6View.Channel = EightSeriesSignals._6;
            Ch7View.Channel = EightSeriesSignals._7;
            Ch8View.Channel = EightSeriesSignals._8;

            // Built here so UpdateStrips can register all ten strips with the linked-state manager
            // in one pass.
            ChannelStrips = new ChannelStripViewMobile[10];
            ChannelStrips[0] = LeftMeterView;
            ChannelStrips[1] = RightMeterView;
            ChannelStrips[2] = Ch1View;
            ChannelStrips[3] = Ch2View;
            ChannelStrips[4] = Ch3View;
            ChannelStrips[5] = Ch4View;
            ChannelStrips[6] = Ch5View;
            ChannelStrips[7] = Ch6View;
            ChannelStrips[8] = Ch7View;
            ChannelStrips[9] = Ch8View;
            UpdateStrips();

            // Brings every grid strip to the fader, readout and editing state of the starting
            // connection status.
            OnConnectionStatusChanged(status);
        }

        public void UpdateStrips()
        {
            // SetCurrentBank runs in the constructor before ChannelStrips is filled, so this first
            // call returns here; the constructor calls it again once the strips are in place.
            if (this.ChannelStrips == null) return;

            // Clearing first keeps the list at exactly ten entries however many times the bank
            // changes; it also drops any callback that was in the list before.
            _ViewModel.LinkedStateManager.UpdateCallbacks.Clear();
            foreach (var strip in ChannelStrips)
            {
                _ViewModel.LinkedStateManager.UpdateCallbacks.Add(strip.UpdateButtons);
            }
            // Posted to the main thread because the registered callbacks change views, which
            // Xamarin.Forms only allows there.
            Device.BeginInvokeOnMainThread(() => _ViewModel.LinkedStateManager.NotifyListeners());
        }

        /// <summary>
        /// Relayed from the strips through OnShowCantArmAlert; unlike the other events it is raised
        /// with a null check, so it may have no subscriber.
        /// </summary>
        public event EventHandler ShowCantArmAlert;
        public event EventHandler<EventArgs> ShowSettings;
        public event EventHandler<EventArgs> ShowBusSettings;

        /// <summary>
        /// Raised with take handle 0, the same handle UpdateChannelName acts on, and the left bus
        /// name from BusNameHelper; ShowBusSettings is invoked directly, so a subscriber must exist
        /// before the left meter's settings are shown.
        /// </summary>
        public void OnLeftArmTapped(object sender, EventArgs args)
        {
            ShowBusSettings(this, new ChannelNameArgs(0, EightSeriesSignals.BusL, SignalType.BusOrOutput_asActual, BusNameHelper.GetBusName(TelneMex.Bus.L)));
        }

        /// <summary>
        /// Same as OnLeftArmTapped but for the right bus signal and name.
        /// </summary>
        public void OnRightArmTapped(object sender, EventArgs args)
        {
            ShowBusSettings(this, new ChannelNameArgs(0, EightSeriesSignals.BusR, SignalType.BusOrOutput_asActual, BusNameHelper.GetBusName(TelneMex.Bus.R)));
        }

        /// <summary>
        /// Relays a strip's can't-arm notice with this view as sender.
        /// </summary>
        private void OnShowCantArmAlert(object sender, EventArgs e)
        {
            ShowCantArmAlert?.Invoke(this, e);
        }

        /// <summary>
        /// Single entry point for a bank change: it records the bank, sets the static
        /// MidiBankHelper.Bank, and SetChannels then relabels the strips and rebuilds the
        /// linked-state callbacks.
        /// </summary>
        public void SetCurrentBank(EightSeriesChannelBanks bank)
        {
            currentbank = bank;
            MidiBankHelper.Bank = bank;
            SetChannels(bank);
        }

        /// <summary>
        /// Track indices in the take are ChannelNumber + 1 for each channel strip, with 0 and 1 for
        /// the left and right buses; for example bank 3 puts channel 17 in Ch1View, so it reads
        /// index 18, and Plugin833 puts channel 5 in Ch1View, so it reads index 6.
        /// </summary>
        public void SetTrackNames(Take nextTake)
        {
            LeftMeterView.SetTrackName(nextTake.GetTrackName(0));
            RightMeterView.SetTrackName(nextTake.GetTrackName(1));
            LeftMeterView.Channel = EightSeriesSignals.BusL;
            RightMeterView.Channel = EightSeriesSignals.BusR;
            // Switches on currentbank rather than bank; an unlisted bank hits the default and
            // leaves Ch1View to Ch8View with their previous names.
            switch (currentbank)
            {
                // Banks 1 to 4 read eight consecutive indices starting at 8 × (bank − 1) + 2: bank
                // 1 reads 2..9, bank 4 reads 26..33.
                case EightSeriesChannelBanks._1:
                    Ch1View.SetTrackName(nextTake.GetTrackName(2));
                    Ch2View.SetTrackName(nextTake.GetTrackName(3));
                    Ch3View.SetTrackName(nextTake.GetTrackName(4));
                    Ch4View.SetTrackName(nextTake.GetTrackName(5));
                    Ch5View.SetTrackName(nextTake.GetTrackName(6));
                    Ch6View.SetTrackName(nextTake.GetTrackName(7));
                    Ch7View.SetTrackName(nextTake.GetTrackName(8));
                    Ch8View.SetTrackName(nextTake.GetTrackName(9));
                    break;
                case EightSeriesChannelBanks._2:
                    Ch1View.SetTrackName(nextTake.GetTrackName(10));
                    Ch2View.SetTrackName(nextTake.GetTrackName(11));
                    Ch3View.SetTrackName(nextTake.GetTrackName(12));
                    Ch4View.SetTrackName(nextTake.GetTrackName(13));
                    Ch5View.SetTrackName(nextTake.GetTrackName(14));
                    Ch6View.SetTrackName(nextTake.GetTrackName(15));
                    Ch7View.SetTrackName(nextTake.GetTrackName(16));
                    Ch8View.SetTrackName(nextTake.GetTrackName(17));
                    break;
                case EightSeriesChannelBanks._3:
                    Ch1View.SetTrackName(nextTake.GetTrackName(18));
                    Ch2View.SetTrackName(nextTake.GetTrackName(19));
                    Ch3View.SetTrackName(nextTake.GetTrackName(20));
                    Ch4View.SetTrackName(nextTake.GetTrackName(21));
                    Ch5View.SetTrackName(nextTake.GetTrackName(22));
                    Ch6View.SetTrackName(nextTake.GetTrackName(23));
                    Ch7View.SetTrackName(nextTake.GetTrackName(24));
                    Ch8View.SetTrackName(nextTake.GetTrackName(25));
                    break;
                case EightSeriesChannelBanks._4:
                    Ch1View.SetTrackName(nextTake.GetTrackName(26));
                    Ch2View.SetTrackName(nextTake.GetTrackName(27));
                    Ch3View.SetTrackName(nextTake.GetTrackName(28));
                    Ch4View.SetTrackName(nextTake.GetTrackName(29));
                    Ch5View.SetTrackName(nextTake.GetTrackName(30));
                    Ch6View.SetTrackName(nextTake.GetTrackName(31));
                    Ch7View.SetTrackName(nextTake.GetTrackName(32));
                    Ch8View.SetTrackName(nextTake.GetTrackName(33));
                    break;
                // The plugin banks start at channel 5 and channel 13, so they read indices 6..13
                // and 14..21.
                case EightSeriesChannelBanks.Plugin833:
                    Ch1View.SetTrackName(nextTake.GetTrackName(6));
                    Ch2View.SetTrackName(nextTake.GetTrackName(7));
                    Ch3View.SetTrackName(nextTake.GetTrackName(8));
                    Ch4View.SetTrackName(nextTake.GetTrackName(9));
                    Ch5View.SetTrackName(nextTake.GetTrackName(10));
                    Ch6View.SetTrackName(nextTake.GetTrackName(11));
                    Ch7View.SetTrackName(nextTake.GetTrackName(12));
                    Ch8View.SetTrackName(nextTake.GetTrackName(13));
                    break;
                case EightSeriesChannelBanks.Plugin888:
                    Ch1View.SetTrackName(nextTake.GetTrackName(14));
                    Ch2View.SetTrackName(nextTake.GetTrackName(15));
                    Ch3View.SetTrackName(nextTake.GetTrackName(16));
                    Ch4View.SetTrackName(nextTake.GetTrackName(17));
                    Ch5View.SetTrackName(nextTake.GetTrackName(18));
                    Ch6View.SetTrackName(nextTake.GetTrackName(19));
                    Ch7View.SetTrackName(nextTake.GetTrackName(20));
                    Ch8View.SetTrackName(nextTake.GetTrackName(21));
                    break;
                default:
                    break;


            }
        }

        /// <summary>
        /// Each case keeps three values in step for every strip: the label, the 1-based
        /// ChannelNumber that UpdateChannelName matches against, and the Channel signal that meter,
        /// mute, solo, arm, fader and on/off updates match against.
        /// </summary>
        private void SetChannels(EightSeriesChannelBanks bank)
        {
            this.bank = bank;


            // The bus views are reset on every bank change, whatever the bank.
            LeftMeterView.ChannelName = "L";
            RightMeterView.ChannelName = "R";
            LeftMeterView.IsLeft = true;
            RightMeterView.IsRight = true;
            LeftMeterView.Channel = EightSeriesSignals.BusL;
            RightMeterView.Channel = EightSeriesSignals.BusR;
            // No default case: an unlisted bank keeps the previous labels, numbers and signals on
            // Ch1View to Ch8View, but UpdateStrips still runs.
            switch (bank)
            {
                case EightSeriesChannelBanks._1:
                    Ch1View.ChannelName = "1";
                    Ch2View.ChannelName = "2";
                    Ch3View.ChannelName = "3";
                    Ch4View.ChannelName = "4";
                    Ch5View.ChannelName = "5";
                    Ch6View.ChannelName = "6";
                    Ch7View.ChannelName = "7";
                    Ch8View.ChannelName = "8";

                    Ch1View.ChannelNumber = 1;
                    Ch2View.ChannelNumber = 2;
                    Ch3View.ChannelNumber = 3;
                    Ch4View.ChannelNumber = 4;
                    Ch5View.ChannelNumber = 5;
                    Ch6View.ChannelNumber = 6;
                    Ch7View.ChannelNumber = 7;
                    Ch8View.ChannelNumber = 8;

                    Ch1View.Channel = EightSeriesSignals._1;
                    Ch2View.Channel = EightSeriesSignals._2;
                    Ch3View.Channel = EightSeriesSignals._3;
                    Ch4View.Channel = EightSeriesSignals._4;
                    Ch5View.Channel = EightSeriesSignals._5;
                    Ch6View.Channel = EightSeriesSignals._6;
                    Ch7View.Channel = EightSeriesSignals._7;
                    Ch8View.Channel = EightSeriesSignals._8;

                    break;
                case EightSeriesChannelBanks._2:
                    Ch1View.ChannelName = "9";
                    Ch2View.ChannelName = "10";
                    Ch3View.ChannelName = "11";
                    Ch4View.ChannelName = "12";
                    Ch5View.ChannelName = "13";
                    Ch6View.ChannelName = "14";
                    Ch7View.ChannelName = "15";
                    Ch8View.ChannelName = "16";

                    Ch1View.ChannelNumber = 9;
                    Ch2View.ChannelNumber = 10;
                    Ch3View.ChannelNumber = 11;
                    Ch4View.ChannelNumber = 12;
                    Ch5View.ChannelNumber = 13;
                    Ch6View.ChannelNumber = 14;
                    Ch7View.ChannelNumber = 15;
                    Ch8View.ChannelNumber = 16;

                    Ch1View.Channel = EightSeriesSignals._9;
                    Ch2View.Channel = EightSeriesSignals._10;
                    Ch3View.Channel = EightSeriesSignals._11;
                    Ch4View.Channel = EightSeriesSignals._12;
                    Ch5View.Channel = EightSeriesSignals._13;
                    Ch6View.Channel = EightSeriesSignals._14;
                    Ch7View.Channel = EightSeriesSignals._15;
                    Ch8View.Channel = EightSeriesSignals._16;
                    break;
                case EightSeriesChannelBanks._3:
                    Ch1View.ChannelName = "17";
                    Ch2View.ChannelName = "18";
                    Ch3View.ChannelName = "19";
                    Ch4View.ChannelName = "20";
                    Ch5View.ChannelName = "21";
                    Ch6View.ChannelName = "22";
                    Ch7View.ChannelName = "23";
                    Ch8View.ChannelName = "24";

                    Ch1View.ChannelNumber = 17;
                    Ch2View.ChannelNumber = 18;
                    Ch3View.ChannelNumber = 19;
                    Ch4View.ChannelNumber = 20;
                    Ch5View.ChannelNumber = 21;
                    Ch6View.ChannelNumber = 22;
                    Ch7View.ChannelNumber = 23;
                    Ch8View.ChannelNumber = 24;

                    Ch1View.Channel = EightSeriesSignals._17;
                    Ch2View.Channel = EightSeriesSignals._18;
                    Ch3View.Channel = EightSeriesSignals._19;
                    Ch4View.Channel = EightSeriesSignals._20;
                    Ch5View.Channel = EightSeriesSignals._21;
                    Ch6View.Channel = EightSeriesSignals._22;
                    Ch7View.Channel = EightSeriesSignals._23;
                    Ch8View.Channel = EightSeriesSignals._24;
                    break;
                case EightSeriesChannelBanks._4:
                    Ch1View.ChannelName = "25";
                    Ch2View.ChannelName = "26";
                    Ch3View.ChannelName = "27";
                    Ch4View.ChannelName = "28";
                    Ch5View.ChannelName = "29";
                    Ch6View.ChannelName = "30";
                    Ch7View.ChannelName = "31";
                    Ch8View.ChannelName = "32";

                    Ch1View.ChannelNumber = 25;
                    Ch2View.ChannelNumber = 26;
                    Ch3View.ChannelNumber = 27;
                    Ch4View.ChannelNumber = 28;
                    Ch5View.ChannelNumber = 29;
                    Ch6View.ChannelNumber = 30;
                    Ch7View.ChannelNumber = 31;
                    Ch8View.ChannelNumber = 32;

                    Ch1View.Channel = EightSeriesSignals._25;
                    Ch2View.Channel = EightSeriesSignals._26;
                    Ch3View.Channel = EightSeriesSignals._27;
                    Ch4View.Channel = EightSeriesSignals._28;
                    Ch5View.Channel = EightSeriesSignals._29;
                    Ch6View.Channel = EightSeriesSignals._30;
                    Ch7View.Channel = EightSeriesSignals._31;
                    Ch8View.Channel = EightSeriesSignals._32;
                    break;

                // Plugin banks label with a "Ch " prefix and cover channels 5 to 12 and 13 to 20,
                // overlapping the numbered banks rather than following them.
                case EightSeriesChannelBanks.Plugin833:
                    Ch1View.ChannelName = "Ch 5";
                    Ch2View.ChannelName = "Ch 6";
                    Ch3View.ChannelName = "Ch 7";
                    Ch4View.ChannelName = "Ch 8";
                    Ch5View.ChannelName = "Ch 9";
                    Ch6View.ChannelName = "Ch 10";
                    Ch7View.ChannelName = "Ch 11";
                    Ch8View.ChannelName = "Ch 12";

                    Ch1View.ChannelNumber = 5;
                    Ch2View.ChannelNumber = 6;
                    Ch3View.ChannelNumber = 7;
                    Ch4View.ChannelNumber = 8;
                    Ch5View.ChannelNumber = 9;
                    Ch6View.ChannelNumber = 10;
                    Ch7View.ChannelNumber = 11;
                    Ch8View.ChannelNumber = 12;


                    Ch1View.Channel = EightSeriesSignals._5;
                    Ch2View.Channel = EightSeriesSignals._6;
                    Ch3View.Channel = EightSeriesSignals._7;
                    Ch4View.Channel = EightSeriesSignals._8;
                    Ch5View.Channel = EightSeriesSignals._9;
                    Ch6View.Channel = EightSeriesSignals._10;
                    Ch7View.Channel = EightSeriesSignals._11;
                    Ch8View.Channel = EightSeriesSignals._12;
                    break;
                case EightSeriesChannelBanks.Plugin888:
                    Ch1View.ChannelName = "Ch 13";
                    Ch2View.ChannelName = "Ch 14";
                    Ch3View.ChannelName = "Ch 15";
                    Ch4View.ChannelName = "Ch 16";
                    Ch5View.ChannelName = "Ch 17";
                    Ch6View.ChannelName = "Ch 18";
                    Ch7View.ChannelName = "Ch 19";
                    Ch8View.ChannelName = "Ch 20";

                    Ch1View.ChannelNumber = 13;
                    Ch2View.ChannelNumber = 14;
                    Ch3View.ChannelNumber = 15;
                    Ch4View.ChannelNumber = 16;
                    Ch5View.ChannelNumber = 17;
                    Ch6View.ChannelNumber = 18;
                    Ch7View.ChannelNumber = 19;
                    Ch8View.ChannelNumber = 20;

                    Ch1View.Channel = EightSeriesSignals._13;
                    Ch2View.Channel = EightSeriesSignals._14;
                    Ch3View.Channel = EightSeriesSignals._15;
                    Ch4View.Channel = EightSeriesSignals._16;
                    Ch5View.Channel = EightSeriesSignals._17;
                    Ch6View.Channel = EightSeriesSignals._18;
                    Ch7View.Channel = EightSeriesSignals._19;
                    Ch8View.Channel = EightSeriesSignals._20;
                    break;
            }

            // Re-registers the strips with the linked-state manager so their buttons reflect the
            // newly assigned channels.
            UpdateStrips();
        }

        /// <summary>
        /// The bus meters have no fader, so they are kept unusable whatever enabled says; only
        /// Ch1View to Ch8View follow it.
        /// </summary>
        public void SetFadersUsable(bool enabled)
        {
            LeftMeterView.SetFaderUsable(false);
            RightMeterView.SetFaderUsable(false);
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
        /// MidiBankHelper is told first, on the calling thread; the strip changes are posted to the
        /// main thread and run later.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            MidiBankHelper.UpdateConnectionStatus(status);
            switch (status)
            {
                // On connect each grid strip's fader goes to 0 as a non-local update, its readout
                // reverts, and its track name falls back to its channel label until names arrive
                // through UpdateChannelName or SetTrackNames.
                case ConnectionStatus.Connected:
                    AllowTrackNameEditing = true;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (ChannelStripViewMobile view in ChannelsGrid.Children)
                        {
                            view.FaderUpdated(0, false);
                            view.RevertFaderReadout(null, EventArgs.Empty);
                            view.TrackName = view.ChannelName;
                        }
                    });
                    break;
                // While connecting only editing is blocked; faders and readouts are left as they
                // were.
                case ConnectionStatus.Connecting:
                    AllowTrackNameEditing = false;
                    break;
                // Every other status, including any value not listed, zeroes the faders and shows
                // "Track Name" in each readout.
                case ConnectionStatus.NotConnected:
                case ConnectionStatus.NoMidiConnections:
                default:
                    AllowTrackNameEditing = false;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                        {
                            strip.FaderUpdated(0, false);
                            strip.ChangeFaderReadout(null, "Track Name");
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Forwards the originating strip as sender, not this view, so subscribers can tell which
        /// strip asked; ShowSettings is invoked without a null check, so it needs a subscriber.
        /// </summary>
        public void OnSettingsShow(object sender, EventArgs args)
        {
            ShowSettings(sender, args);
        }

        /// <summary>
        /// Raised through OnSettingsHide with the originating strip as sender, the same way as
        /// ShowSettings.
        /// </summary>
        public event EventHandler<EventArgs> HideSettings;
        public void OnSettingsHide(object sender, EventArgs args)
        {
            HideSettings(sender, args);
        }

        /// <summary>
        /// Indexes and casts ChannelsGrid children, so every child must be a
        /// ChannelStripViewMobile.
        /// </summary>
        public void UpdateArmEnables(bool enable)
        {
            for (int i = 0, count = ChannelsGrid.Children.Count; i < count; i++)
                ((ChannelStripViewMobile)ChannelsGrid.Children[i]).ArmEnabled = enable;
        }

        /// <summary>
        /// Same pattern as UpdateArmEnables, for the mute buttons.
        /// </summary>
        public void UpdateMuteEnables(bool enable)
        {
            for (int i = 0, count = ChannelsGrid.Children.Count; i < count; i++)
                ((ChannelStripViewMobile)ChannelsGrid.Children[i]).MuteEnabled = enable;
        }

        public event EventHandler<ChannelEventArg> ChannelMuteUpdated;
        public event EventHandler<ChannelEventArg> ChannelArmUpdated;
        public event EventHandler<ChannelEventArg> ChannelFaderUpdated;

        public void ChannelSoloUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            return;
        }

        /// <summary>
        /// This and the next two handlers re-raise the strip's event with this view as sender and
        /// the argument unchanged, so listeners see one source for all strips.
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

        public void ChannelNameUpdatedFromChannelStrip(object sender, ChannelEventArg args)
        {
            if (args.Pressed && AllowTrackNameEditing)
            {
            }
        }

        public void DismissEditor(object sender, EditValidArgs e)
        {
            if(e.EditIsValid)
            {
            }
        }

        /// <summary>
        /// MeterData only decides whether to clear; the values drawn come from the view model's
        /// ChannelMeters, indexed by each strip's signal cast to a byte, so that list must have an
        /// entry for every signal shown, buses included.
        /// </summary>
        private void UpdateMeters()
        {
            // An empty meter array blanks every strip's meter.
            if (MeterData.ChannelMeters.Length == 0)
            {
                for (int i = 0; i < ChannelsGrid.Children.Count; i++)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        ChannelStripViewMobile strip = (ChannelStripViewMobile)ChannelsGrid.Children[i];
                        strip.Meter.Clear();
                    }
                }
            }
            else
            {
                for (int i = 0; i < ChannelsGrid.Children.Count; i++)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        ChannelStripViewMobile strip = (ChannelStripViewMobile)ChannelsGrid.Children[i];
                        // A strip moved to another bank by SetChannels reads a different slot
                        // here; for example Ch1View reads the slot for signal _9 when bank 2 is
                        // selected.
                        int index = (byte)strip.Channel;
                        MeterUpdateInfo info = _ViewModel.ChannelMeters[index];
                        strip.Meter.Update(info);
                    }
                }
            }
        }

        /// <summary>
        /// Write-only: each assignment redraws the meters straight away on the caller's thread,
        /// with no main-thread dispatch here.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                MeterData = value;
                UpdateMeters();
            }
        }

        public static readonly BindableProperty MeterDataProperty = BindableProperty.Create("MeterData", typeof(MeterUpdateArgs), typeof(ChannelsView1_8Mobile), null, BindingMode.OneWay);

        /// <summary>
        /// Only the first strip whose Channel equals e.Channel is updated, and a channel not shown
        /// in the current bank is ignored; the closure captures that iteration's strip, and
        /// returning right after posting ends the search.
        /// </summary>
        internal void UpdateChannelMute(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    if (strip.Channel == e.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            strip.OnMuteUpdated(e.Value);
                        });

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as UpdateChannelMute, forwarding the solo value.
        /// </summary>
        internal void UpdateChannelSolo(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    if (strip.Channel == e.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            strip.OnSoloUpdated(e.Value);
                        });

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as UpdateChannelMute, forwarding the arm value.
        /// </summary>
        internal void UpdateChannelArm(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    if (strip.Channel == e.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            strip.OnArmUpdated(e.Value);
                        });

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the single-channel updates, this posts one main-thread action per grid strip, and
        /// CanTrackRecord is evaluated inside each action on the main thread, not in this loop; it
        /// uses Xamarin.Essentials MainThread rather than Device, and both post to the UI thread.
        /// </summary>
        internal void UpdateRecordable(object sender, EightSeriesRecordableTracks e)
        {
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        strip.UpdateRecordable(e.CanTrackRecord(strip.Channel));
                    });
                }
            }
        }

        /// <summary>
        /// Same lookup as UpdateChannelMute, but the strip receives the inverse of e.Value: true
        /// arrives at UpdateOnOff as false.
        /// </summary>
        internal void UpdateChannelOnOff(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    if (strip.Channel == e.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            strip.UpdateOnOff(!e.Value);
                        });
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as UpdateChannelMute, passing both the fader value and whether it was a
        /// local update.
        /// </summary>
        internal void UpdateFaderFromDevice(object sender, ChannelEventArg e)
        {
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    if (strip.Channel == e.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            strip.FaderUpdated(e.FaderValue, e.IsLocalUpdate);
                        });
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only take handle 0 is applied; names for any other take are ignored here.
        /// </summary>
        internal void UpdateChannelName(object sender, ChannelNameArgs args)
        {
            if (args.TakeHandle == 0)
            {
                {
                    // Channel strips match by number: a strip matches when ChannelNumber − 1
                    // equals the signal's byte value, so ChannelNumber 9 matches a signal whose
                    // byte value is 8; the break stops at the first match.
                    foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                    {
                        if (strip.ChannelNumber - 1 == (byte)args.Channel)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                strip.SetTrackName(args.Name);
                            });
                            break;
                        }
                    }
                }

                // The bus views are matched by signal instead and checked independently, so a name
                // can reach a bus view even when a channel strip already matched.
                if (LeftMeterView.Channel == args.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LeftMeterView.SetTrackName(args.Name);
                    });
                }

                if (RightMeterView.Channel == args.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RightMeterView.SetTrackName(args.Name);
                    });
                }
            }

        }

        private void UpdateChannelOnOffs()
        {
            foreach (var strip in ChannelStrips)
            {
                strip.UpdateOnOff(strip.ChannelOn);
            }
        }

        public event EventHandler<SwipedEventArgs> ChannelSwipedDown;
        /// <summary>
        /// Every grid strip raises this handler on a swipe down; when the sender is anything other
        /// than a strip, fader-drag tracking is stopped on all strips before the swipe is passed
        /// on, and ChannelSwipedDown needs a subscriber.
        /// </summary>
        private void MainStackLayout_SwipedDown(object sender, SwipedEventArgs args)
        {
            if (!(sender is ChannelStripViewMobile))
            {
                foreach (ChannelStripViewMobile strip in ChannelsGrid.Children)
                {
                    strip.Meter.StopTrackingFaderDrag();
                }
            }
            ChannelSwipedDown(this, args);
        }

        public event EventHandler<SwipedEventArgs> ChannelSwipedUp;
        /// <summary>
        /// Passes the swipe straight on with this view as sender; ChannelSwipedUp needs a
        /// subscriber.
        /// </summary>
        private void MainStackLayout_SwipedUp(object sender, SwipedEventArgs args)
        {
            ChannelSwipedUp(this, args);
        }

        /// <summary>
        /// Worked example: TranslationY 0 and Height 400 make the layout jump invisibly to −400,
        /// then after a 10 ms pause it slides back to 0 over 250 ms while fading in over 180 ms;
        /// the task ends when both animations finish.
        /// </summary>
        internal async Task SwipedDown()
        {
            // The starting offset is read before the jump so the animation returns to it rather
            // than to 0.
            double orignalY = mainStackLayout.TranslationY;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                mainStackLayout.Opacity = 0;
                mainStackLayout.TranslationY = mainStackLayout.TranslationY - mainStackLayout.Height;
            });
            await Task.Delay(10);
            await Task.WhenAll(mainStackLayout.TranslateTo(mainStackLayout.TranslationX, orignalY, 250, Easing.Linear), mainStackLayout.FadeTo(1, 180));
        }
        /// <summary>
        /// Mirror of SwipedDown: the layout jumps down by its height and slides back to its
        /// starting offset over 250 ms, without any opacity change.
        /// </summary>
        internal async Task SwipedUp()
        {
            double orignalY = mainStackLayout.TranslationY;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                mainStackLayout.TranslationY = mainStackLayout.TranslationY + mainStackLayout.Height;
            });
            await Task.Delay(10);
            await Task.WhenAll(mainStackLayout.TranslateTo(mainStackLayout.TranslationX, orignalY, 250, Easing.Linear));
        }
    }
}
