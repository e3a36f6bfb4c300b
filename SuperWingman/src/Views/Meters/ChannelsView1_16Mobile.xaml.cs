/*
 * Drives a mobile mixer page of eighteen strips: a left and a right bus meter followed by sixteen
 * channel strips, which show one bank of device channels at a time. The constructor wires every
 * strip's events, assigns bus and channel signals, and builds the ChannelStrips array, which
 * UpdateStrips registers with the view model's linked-state manager. SetCurrentBank relabels and
 * retargets the sixteen channel strips, and SetTrackNames later reads the stored bank to choose
 * matching take tracks. Device-side updates (mute, solo, arm, on/off, fader, names, recordability)
 * are matched to strips by signal and posted to the main thread. Strip gestures are re-raised as
 * this view's own events for the hosting page.
 */
using System;
using System.Threading.Tasks;
using SuperWingman.Graphics;
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Models.Buses;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelsView1_16Mobile : ContentView, IMeterUpdateSink
    {

        /// <summary>
        /// Stored from the constructor argument.
        /// </summary>
        IChannelSettingsModel channelSettingsModel;

        /// <summary>
        /// Fixed order: index 0 is the left bus meter, 1 the right, and 2 through 17 are Ch1View to
        /// Ch16View; UpdateStrips registers callbacks in this order.
        /// </summary>
        public ChannelStripView16Mobile[] ChannelStrips;
        /// <summary>
        /// Last value handed to MeterUpdates; UpdateMeters reads only its ChannelMeters length, to
        /// choose between clearing and updating.
        /// </summary>
        MeterUpdateArgs MeterData = new MeterUpdateArgs(16);
        /// <summary>
        /// Source of the linked-state manager and of the meter values that UpdateMeters shows.
        /// </summary>
        readonly ChannelsViewModel _ViewModel;
        /// <summary>
        /// Set by OnConnectionStatusChanged: true only for Connected, false for every other status.
        /// </summary>
        bool AllowTrackNameEditing;
        /// <summary>
        /// Bank stored by SetCurrentBank; SetTrackNames switches on it to pick take track indexes,
        /// so it must be set before names are loaded for a bank.
        /// </summary>
        EightSeriesChannelBanks _currentbank;
        /// <summary>
        /// Written by SetChannels, so after SetCurrentBank it holds the same bank as _currentbank.
        /// </summary>
        public EightSeriesChannelBanks bank;

        public static readonly BindableProperty MeterDataProperty = BindableProperty.Create("MeterData", typeof(MeterUpdateArgs), typeof(ChannelsView1_8Mobile), null, BindingMode.OneWay);

        /// <summary>
        /// Arm buttons are enabled first. The handlers are attached to each ChannelsGrid child, and
        /// a loop cast requires every child to be a ChannelStripView16Mobile. SetCurrentBank runs
        /// before ChannelStrips is built, so the UpdateStrips call inside SetChannels returns at
        /// its null check. The posted UpdateStrips below does the callback registration once the
        /// array exists.
        /// </summary>
        public ChannelsView1_16Mobile(ChannelsViewModel vm, ConnectionStatus status, IChannelSettingsModel channelSettingsModel)
        {
            InitializeComponent();
            _ViewModel = vm;
            UpdateArmEnables(true);

            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                ch.ArmStatusChangedFromApp += ChannelArmUpdatedFromChannelStrip;
                ch.FaderLevelChangedFromApp += FaderLevelUpdatedFromChannelStrip;
                ch.MuteStatusChangedFromApp += ChannelMuteUpdatedFromChannelStrip;
                ch.ChannelEditRequested += ChannelNameUpdatedFromChannelStrip;
                ch.ShowSettings += OnSettingsShow;
                ch.HideSettings += OnSettingsHide;
                ch.ShowCantArmAlert += OnShowCantArmAlert;
                ch.SwipedDown += MainStackLayout_SwipedDown;
                ch.SwipedUp += MainStackLayout_SwipedUp;
            }

            // Bank 1 labels the strips Ch 1 to Ch 16. The signal assignments that follow repeat
            // the bank 1 mapping.
            SetCurrentBank(EightSeriesChannelBanks._1);

            // The two bus strips show meters only. Their settings taps open bus settings rather
            // than the channel settings path that the grid loop wired.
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
            Ch9View.Channel = EightSeriesSignals._9;
            Ch10View.Channel = EightSeriesSignals._10;
            Ch11View.Channel = EightSeriesSignals._11;
            Ch12View.Channel = EightSeriesSignals._12;
            Ch13View.Channel = EightSeriesSignals._13;
            Ch14View.Channel = EightSeriesSignals._14;
            Ch15View.Channel = EightSeriesSignals._15;
            Ch16View.Channel = EightSeriesSignals._16;

            // Eighteen slots: the two bus meters, then the sixteen channel strips.
            ChannelStrips = new ChannelStripView16Mobile[18];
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
            ChannelStrips[10] = Ch9View;
            ChannelStrips[11] = Ch10View;
            ChannelStrips[12] = Ch11View;
            ChannelStrips[13] = Ch12View;
            ChannelStrips[14] = Ch13View;
            ChannelStrips[15] = Ch14View;
            ChannelStrips[16] = Ch15View;
            ChannelStrips[17] = Ch16View;

            this.channelSettingsModel = channelSettingsModel;

            // Posted, not called directly, so registration and the first notification run on the
            // main thread after construction finishes.
            Device.BeginInvokeOnMainThread(() => UpdateStrips());

            // Applies the starting connection state, which sets AllowTrackNameEditing and resets
            // the fader and readout on every strip.
            OnConnectionStatusChanged(status);
        }

        /// <summary>
        /// Clears all callbacks on the view model's LinkedStateManager and adds each strip's
        /// UpdateButtons in ChannelStrips order, so after this call only these eighteen strips are
        /// registered. The manager is then told to notify on the main thread, which lets every
        /// strip refresh its buttons for its current channel. SetChannels calls this after each
        /// bank change so the refresh reflects the new signals. It does nothing while ChannelStrips
        /// is still null during construction.
        /// </summary>
        public void UpdateStrips()
        {
            if (ChannelStrips == null) return;

            _ViewModel.LinkedStateManager.UpdateCallbacks.Clear();
            foreach (var strip in ChannelStrips)
            {
                _ViewModel.LinkedStateManager.UpdateCallbacks.Add(strip.UpdateButtons);
            }

            Device.BeginInvokeOnMainThread(() => _ViewModel.LinkedStateManager.NotifyListeners());
        }

        public event EventHandler ShowCantArmAlert;
        public event EventHandler<EventArgs> ShowBusSettings;

        /// <summary>
        /// Raises ShowBusSettings with take handle 0, the BusL signal, the BusOrOutput_asActual
        /// signal type and the name BusNameHelper returns for TelneMex.Bus.L. The sender is this
        /// view, not the tapped strip.
        /// </summary>
        public void OnLeftArmTapped(object sender, EventArgs args)
        {
            ShowBusSettings.Invoke(this, new ChannelNameArgs(0,
                                                             EightSeriesSignals.BusL,
                                                             SignalType.BusOrOutput_asActual,
                                                             BusNameHelper.GetBusName(TelneMex.Bus.L)));
        }

        /// <summary>
        /// Same as OnLeftArmTapped, but for BusR and TelneMex.Bus.R.
        /// </summary>
        public void OnRightArmTapped(object sender, EventArgs args)
        {
            ShowBusSettings.Invoke(this, new ChannelNameArgs(0,
                                                             EightSeriesSignals.BusR,
                                                             SignalType.BusOrOutput_asActual,
                                                             BusNameHelper.GetBusName(TelneMex.Bus.R)));
        }

        /// <summary>
        /// Re-raises a strip's alert with this view as the sender. The null-conditional call means
        /// nothing happens when there are no subscribers.
        /// </summary>
        void OnShowCantArmAlert(object sender, EventArgs e)
        {
            ShowCantArmAlert?.Invoke(this, e);
        }

        /// <summary>
        /// Records the bank in two places: _currentbank for SetTrackNames and the static
        /// MidiBankHelper.Bank. It then relabels and retargets the strips through SetChannels,
        /// which also re-registers the strips through UpdateStrips.
        /// </summary>
        public void SetCurrentBank(EightSeriesChannelBanks bank)
        {
            _currentbank = bank;
            MidiBankHelper.Bank = bank;
            SetChannels(bank);
        }

        /// <summary>
        /// Take track indexes are offset by the two bus tracks: index 0 goes to L, index 1 to R,
        /// and a strip showing channel n receives track n + 1. For example, in bank 2 Ch1View shows
        /// channel 17 and gets GetTrackName(18), and for Plugin888 Ch1View shows channel 5 and gets
        /// GetTrackName(6). The Channel assignments repeat the mapping that SetChannels uses for
        /// the same bank. A bank value outside the three cases leaves the sixteen channel strips
        /// untouched.
        /// </summary>
        public void SetTrackNames(Take nextTake)
        {
            LeftMeterView.SetTrackName(nextTake.GetTrackName(0));
            RightMeterView.SetTrackName(nextTake.GetTrackName(1));
            LeftMeterView.Channel = EightSeriesSignals.BusL;
            RightMeterView.Channel = EightSeriesSignals.BusR;

            switch (_currentbank)
            {
                case EightSeriesChannelBanks._1:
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
                    Ch13View.SetTrackName(nextTake.GetTrackName(14));
                    Ch14View.SetTrackName(nextTake.GetTrackName(15));
                    Ch15View.SetTrackName(nextTake.GetTrackName(16));
                    Ch16View.SetTrackName(nextTake.GetTrackName(17));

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
                    Ch13View.Channel = EightSeriesSignals._13;
                    Ch14View.Channel = EightSeriesSignals._14;
                    Ch15View.Channel = EightSeriesSignals._15;
                    Ch16View.Channel = EightSeriesSignals._16;

                    break;
                case EightSeriesChannelBanks._2:
                    Ch1View.SetTrackName(nextTake.GetTrackName(18));
                    Ch2View.SetTrackName(nextTake.GetTrackName(19));
                    Ch3View.SetTrackName(nextTake.GetTrackName(20));
                    Ch4View.SetTrackName(nextTake.GetTrackName(21));
                    Ch5View.SetTrackName(nextTake.GetTrackName(22));
                    Ch6View.SetTrackName(nextTake.GetTrackName(23));
                    Ch7View.SetTrackName(nextTake.GetTrackName(24));
                    Ch8View.SetTrackName(nextTake.GetTrackName(25));
                    Ch9View.SetTrackName(nextTake.GetTrackName(26));
                    Ch10View.SetTrackName(nextTake.GetTrackName(27));
                    Ch11View.SetTrackName(nextTake.GetTrackName(28));
                    Ch12View.SetTrackName(nextTake.GetTrackName(29));
                    Ch13View.SetTrackName(nextTake.GetTrackName(30));
                    Ch14View.SetTrackName(nextTake.GetTrackName(31));
                    Ch15View.SetTrackName(nextTake.GetTrackName(32));
                    Ch16View.SetTrackName(nextTake.GetTrackName(33));

                    Ch1View.Channel = EightSeriesSignals._17;
                    Ch2View.Channel = EightSeriesSignals._18;
                    Ch3View.Channel = EightSeriesSignals._19;
                    Ch4View.Channel = EightSeriesSignals._20;
                    Ch5View.Channel = EightSeriesSignals._21;
                    Ch6View.Channel = EightSeriesSignals._22;
                    Ch7View.Channel = EightSeriesSignals._23;
                    Ch8View.Channel = EightSeriesSignals._24;
                    Ch9View.Channel = EightSeriesSignals._25;
                    Ch10View.Channel = EightSeriesSignals._26;
                    Ch11View.Channel = EightSeriesSignals._27;
                    Ch12View.Channel = EightSeriesSignals._28;
                    Ch13View.Channel = EightSeriesSignals._29;
                    Ch14View.Channel = EightSeriesSignals._30;
                    Ch15View.Channel = EightSeriesSignals._31;
                    Ch16View.Channel = EightSeriesSignals._32;

                    break;
                case EightSeriesChannelBanks.Plugin888:
                    Ch1View.SetTrackName(nextTake.GetTrackName(6));
                    Ch2View.SetTrackName(nextTake.GetTrackName(7));
                    Ch3View.SetTrackName(nextTake.GetTrackName(8));
                    Ch4View.SetTrackName(nextTake.GetTrackName(9));
                    Ch5View.SetTrackName(nextTake.GetTrackName(10));
                    Ch6View.SetTrackName(nextTake.GetTrackName(11));
                    Ch7View.SetTrackName(nextTake.GetTrackName(12));
                    Ch8View.SetTrackName(nextTake.GetTrackName(13));
                    Ch9View.SetTrackName(nextTake.GetTrackName(14));
                    Ch10View.SetTrackName(nextTake.GetTrackName(15));
                    Ch11View.SetTrackName(nextTake.GetTrackName(16));
                    Ch12View.SetTrackName(nextTake.GetTrackName(17));
                    Ch13View.SetTrackName(nextTake.GetTrackName(18));
                    Ch14View.SetTrackName(nextTake.GetTrackName(19));
                    Ch15View.SetTrackName(nextTake.GetTrackName(20));
                    Ch16View.SetTrackName(nextTake.GetTrackName(21));

                    Ch1View.Channel = EightSeriesSignals._5;
                    Ch2View.Channel = EightSeriesSignals._6;
                    Ch3View.Channel = EightSeriesSignals._7;
                    Ch4View.Channel = EightSeriesSignals._8;
                    Ch5View.Channel = EightSeriesSignals._9;
                    Ch6View.Channel = EightSeriesSignals._10;
                    Ch7View.Channel = EightSeriesSignals._11;
                    Ch8View.Channel = EightSeriesSignals._12;
                    Ch9View.Channel = EightSeriesSignals._13;
                    Ch10View.Channel = EightSeriesSignals._14;
                    Ch11View.Channel = EightSeriesSignals._15;
                    Ch12View.Channel = EightSeriesSignals._16;
                    Ch13View.Channel = EightSeriesSignals._17;
                    Ch14View.Channel = EightSeriesSignals._18;
                    Ch15View.Channel = EightSeriesSignals._19;
                    Ch16View.Channel = EightSeriesSignals._20;

                    break;
            }
        }

        /// <summary>
        /// Sets display name, 1-based ChannelNumber and signal on each of the sixteen channel
        /// strips for the bank: bank 1 shows channels 1–16, bank 2 shows 17–32 and Plugin888 shows
        /// 5–20. The bus strips are reset to L/R every time. ChannelNumber must stay one above the
        /// device channel value, because UpdateChannelName matches on ChannelNumber minus 1. Any
        /// other bank value keeps the previous channel mapping, and UpdateStrips still runs.
        /// </summary>
        void SetChannels(EightSeriesChannelBanks bank)
        {
            this.bank = bank;
            LeftMeterView.ChannelName = "L";
            RightMeterView.ChannelName = "R";
            LeftMeterView.IsLeft = true;
            RightMeterView.IsRight = true;
            LeftMeterView.Channel = EightSeriesSignals.BusL;
            RightMeterView.Channel = EightSeriesSignals.BusR;

            switch (bank)
            {
                case EightSeriesChannelBanks._1:
                    Ch1View.ChannelName = "Ch 1"; Ch1View.ChannelNumber = 1;
                    Ch2View.ChannelName = "Ch 2"; Ch2View.ChannelNumber = 2;
                    Ch3View.ChannelName = "Ch 3"; Ch3View.ChannelNumber = 3;
                    Ch4View.ChannelName = "Ch 4"; Ch4View.ChannelNumber = 4;
                    Ch5View.ChannelName = "Ch 5"; Ch5View.ChannelNumber = 5;
                    Ch6View.ChannelName = "Ch 6"; Ch6View.ChannelNumber = 6;
                    Ch7View.ChannelName = "Ch 7"; Ch7View.ChannelNumber = 7;
                    Ch8View.ChannelName = "Ch 8"; Ch8View.ChannelNumber = 8;
                    Ch9View.ChannelName = "Ch 9"; Ch9View.ChannelNumber = 9;
                    Ch10View.ChannelName = "Ch 10"; Ch10View.ChannelNumber = 10;
                    Ch11View.ChannelName = "Ch 11"; Ch11View.ChannelNumber = 11;
                    Ch12View.ChannelName = "Ch 12"; Ch12View.ChannelNumber = 12;
                    Ch13View.ChannelName = "Ch 13"; Ch13View.ChannelNumber = 13;
                    Ch14View.ChannelName = "Ch 14"; Ch14View.ChannelNumber = 14;
                    Ch15View.ChannelName = "Ch 15"; Ch15View.ChannelNumber = 15;
                    Ch16View.ChannelName = "Ch 16"; Ch16View.ChannelNumber = 16;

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
                    Ch13View.Channel = EightSeriesSignals._13;
                    Ch14View.Channel = EightSeriesSignals._14;
                    Ch15View.Channel = EightSeriesSignals._15;
                    Ch16View.Channel = EightSeriesSignals._16;
                    break;

                case EightSeriesChannelBanks._2:
                    Ch1View.ChannelName = "Ch 17"; Ch1View.ChannelNumber = 17;
                    Ch2View.ChannelName = "Ch 18"; Ch2View.ChannelNumber = 18;
                    Ch3View.ChannelName = "Ch 19"; Ch3View.ChannelNumber = 19;
                    Ch4View.ChannelName = "Ch 20"; Ch4View.ChannelNumber = 20;
                    Ch5View.ChannelName = "Ch 21"; Ch5View.ChannelNumber = 21;
                    Ch6View.ChannelName = "Ch 22"; Ch6View.ChannelNumber = 22;
                    Ch7View.ChannelName = "Ch 23"; Ch7View.ChannelNumber = 23;
                    Ch8View.ChannelName = "Ch 24"; Ch8View.ChannelNumber = 24;
                    Ch9View.ChannelName = "Ch 25"; Ch9View.ChannelNumber = 25;
                    Ch10View.ChannelName = "Ch 26"; Ch10View.ChannelNumber = 26;
                    Ch11View.ChannelName = "Ch 27"; Ch11View.ChannelNumber = 27;
                    Ch12View.ChannelName = "Ch 28"; Ch12View.ChannelNumber = 28;
                    Ch13View.ChannelName = "Ch 29"; Ch13View.ChannelNumber = 29;
                    Ch14View.ChannelName = "Ch 30"; Ch14View.ChannelNumber = 30;
                    Ch15View.ChannelName = "Ch 31"; Ch15View.ChannelNumber = 31;
                    Ch16View.ChannelName = "Ch 32"; Ch16View.ChannelNumber = 32;

                    Ch1View.Channel = EightSeriesSignals._17;
                    Ch2View.Channel = EightSeriesSignals._18;
                    Ch3View.Channel = EightSeriesSignals._19;
                    Ch4View.Channel = EightSeriesSignals._20;
                    Ch5View.Channel = EightSeriesSignals._21;
                    Ch6View.Channel = EightSeriesSignals._22;
                    Ch7View.Channel = EightSeriesSignals._23;
                    Ch8View.Channel = EightSeriesSignals._24;
                    Ch9View.Channel = EightSeriesSignals._25;
                    Ch10View.Channel = EightSeriesSignals._26;
                    Ch11View.Channel = EightSeriesSignals._27;
                    Ch12View.Channel = EightSeriesSignals._28;
                    Ch13View.Channel = EightSeriesSignals._29;
                    Ch14View.Channel = EightSeriesSignals._30;
                    Ch15View.Channel = EightSeriesSignals._31;
                    Ch16View.Channel = EightSeriesSignals._32;
                    break;

                case EightSeriesChannelBanks.Plugin888:
                    Ch1View.ChannelName = "Ch 5"; Ch1View.ChannelNumber = 5;
                    Ch2View.ChannelName = "Ch 6"; Ch2View.ChannelNumber = 6;
                    Ch3View.ChannelName = "Ch 7"; Ch3View.ChannelNumber = 7;
                    Ch4View.ChannelName = "Ch 8"; Ch4View.ChannelNumber = 8;
                    Ch5View.ChannelName = "Ch 9"; Ch5View.ChannelNumber = 9;
                    Ch6View.ChannelName = "Ch 10"; Ch6View.ChannelNumber = 10;
                    Ch7View.ChannelName = "Ch 11"; Ch7View.ChannelNumber = 11;
                    Ch8View.ChannelName = "Ch 12"; Ch8View.ChannelNumber = 12;
                    Ch9View.ChannelName = "Ch 13"; Ch9View.ChannelNumber = 13;
                    Ch10View.ChannelName = "Ch 14"; Ch10View.ChannelNumber = 14;
                    Ch11View.ChannelName = "Ch 15"; Ch11View.ChannelNumber = 15;
                    Ch12View.ChannelName = "Ch 16"; Ch12View.ChannelNumber = 16;
                    Ch13View.ChannelName = "Ch 17"; Ch13View.ChannelNumber = 17;
                    Ch14View.ChannelName = "Ch 18"; Ch14View.ChannelNumber = 18;
                    Ch15View.ChannelName = "Ch 19"; Ch15View.ChannelNumber = 19;
                    Ch16View.ChannelName = "Ch 20"; Ch16View.ChannelNumber = 20;

                    Ch1View.Channel = EightSeriesSignals._5;
                    Ch2View.Channel = EightSeriesSignals._6;
                    Ch3View.Channel = EightSeriesSignals._7;
                    Ch4View.Channel = EightSeriesSignals._8;
                    Ch5View.Channel = EightSeriesSignals._9;
                    Ch6View.Channel = EightSeriesSignals._10;
                    Ch7View.Channel = EightSeriesSignals._11;
                    Ch8View.Channel = EightSeriesSignals._12;
                    Ch9View.Channel = EightSeriesSignals._13;
                    Ch10View.Channel = EightSeriesSignals._14;
                    Ch11View.Channel = EightSeriesSignals._15;
                    Ch12View.Channel = EightSeriesSignals._16;
                    Ch13View.Channel = EightSeriesSignals._17;
                    Ch14View.Channel = EightSeriesSignals._18;
                    Ch15View.Channel = EightSeriesSignals._19;
                    Ch16View.Channel = EightSeriesSignals._20;
                    break;
            }
            UpdateStrips();
        }

        /// <summary>
        /// Applies to Ch1View through Ch16View only. The two bus strips are left as they are, since
        /// their meters are built without faders.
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
            Ch13View.SetFaderUsable(enabled);
            Ch14View.SetFaderUsable(enabled);
            Ch15View.SetFaderUsable(enabled);
            Ch16View.SetFaderUsable(enabled);
        }

        /// <summary>
        /// MidiBankHelper is told of the new status before any strip changes. Connected zeroes each
        /// fader without marking it local, restores the fader readout and resets the track name to
        /// the channel name. Connecting only blocks track-name editing and leaves the strips as
        /// they are. Every other status zeroes the faders and puts the placeholder "Track Name" in
        /// the readout. Strip changes are posted to the main thread, whichever thread reports the
        /// status.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            MidiBankHelper.UpdateConnectionStatus(status);

            switch (status)
            {
                case ConnectionStatus.Connected:
                    AllowTrackNameEditing = true;
                    Device.BeginInvokeOnMainThread(() => {
                        foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
                        {
                            ch.FaderUpdated(0, false);
                            ch.RevertFaderReadout(null, null);
                            ch.TrackName = ch.ChannelName;
                        }
                    });
                    break;
                case ConnectionStatus.Connecting:
                    AllowTrackNameEditing = false;
                    break;
                case ConnectionStatus.NotConnected:
                case ConnectionStatus.NoMidiConnections:
                default:
                    AllowTrackNameEditing = false;
                    Device.BeginInvokeOnMainThread(() => {
                        foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
                        {
                            ch.FaderUpdated(0, false);
                            ch.ChangeFaderReadout(null, "Track Name");
                        }
                    });
                    break;
            }
        }

        public event EventHandler<EventArgs> ShowSettings;
        /// <summary>
        /// Passes the original strip through as sender, unlike the mute, arm and fader events,
        /// which use this view. The handler can therefore tell which strip was tapped.
        /// </summary>
        public void OnSettingsShow(object sender, EventArgs args)
        {
            ShowSettings.Invoke(sender, args);
        }

        public event EventHandler<EventArgs> HideSettings;
        /// <summary>
        /// Forwards with the original sender, mirroring OnSettingsShow.
        /// </summary>
        public void OnSettingsHide(object sender, EventArgs args)
        {
            HideSettings.Invoke(sender, args);
        }

        #region ArmEnables

        /// <summary>
        /// Sets ArmEnabled on every ChannelsGrid child. The cast requires each child to be a
        /// ChannelStripView16Mobile. The constructor calls this with true before any bank is set.
        /// </summary>
        public void UpdateArmEnables(bool enable)
        {
            int cnt = ChannelsGrid.Children.Count;
            for (int i = 0; i < cnt; i++)
            {
                (ChannelsGrid.Children[i] as ChannelStripView16Mobile).ArmEnabled = enable;
            }
        }

        /// <summary>
        /// Same walk as UpdateArmEnables, applied to MuteEnabled.
        /// </summary>
        public void UpdateMuteEnables(bool enable)
        {
            int cnt = ChannelsGrid.Children.Count;
            for (int i = 0; i < cnt; i++)
            {
                (ChannelsGrid.Children[i] as ChannelStripView16Mobile).MuteEnabled = enable;
            }
        }
        #endregion
        #region Mutes, Solos and Arms

        public event EventHandler<ChannelEventArg> ChannelMuteUpdated;
        public event EventHandler<ChannelEventArg> ChannelArmUpdated;
        public event EventHandler<ChannelEventArg> ChannelFaderUpdated;

        public void ChannelSoloUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
        }

        /// <summary>
        /// Re-raises the strip's event with this view as sender and the strip's argument unchanged,
        /// so the channel it names comes from the strip.
        /// </summary>
        public void ChannelMuteUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelMuteUpdated.Invoke(this, arg);
        }

        /// <summary>
        /// Forwards arm changes the same way as mutes.
        /// </summary>
        public void ChannelArmUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelArmUpdated.Invoke(this, arg);
        }

        /// <summary>
        /// Forwards fader moves the same way as mutes.
        /// </summary>
        public void FaderLevelUpdatedFromChannelStrip(object sender, ChannelEventArg arg)
        {
            ChannelFaderUpdated.Invoke(this, arg);
        }

        public void ChannelNameUpdatedFromChannelStrip(object sender, ChannelEventArg args)
        {
        }

        public void DismissEditor(object sender, EditValidArgs e)
        {
        }
        #endregion

        #region Meters

        /// <summary>
        /// An empty ChannelMeters array in the latest MeterData clears every strip's meter.
        /// Otherwise each strip reads its value from the view model's ChannelMeters at the index
        /// given by its Channel cast to int. The reading therefore follows the strip's current
        /// signal, and a bank change needs no remapping here. This runs on the thread that calls
        /// MeterUpdates.
        /// </summary>
        void UpdateMeters()
        {
            if (MeterData.ChannelMeters.Length == 0)
            {
                for (int i = 0; i < ChannelsGrid.Children.Count; i++)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        (ChannelsGrid.Children[i] as ChannelStripView16Mobile).Meter.Clear();
                    }
                }
                return;
            }


            for (int i = 0; i < ChannelsGrid.Children.Count; i++)
            {
                if (i < ChannelsGrid.Children.Count)
                {
                    var channel = (ChannelsGrid.Children[i] as ChannelStripView16Mobile);
                    var update = _ViewModel.ChannelMeters[(int)channel.Channel];
                    channel.Meter.Update(update);
                }
            }
        }

        /// <summary>
        /// Write-only. Each assignment replaces MeterData and refreshes all strip meters right
        /// away.
        /// </summary>
        public MeterUpdateArgs MeterUpdates
        {
            set
            {
                MeterData = value;
                UpdateMeters();
            }
        }
        #endregion

        /// <summary>
        /// Only the first strip whose Channel equals the update's channel is changed. A channel
        /// outside the current bank matches no strip and is ignored. The foreach variable is fresh
        /// on each pass, so the posted lambda updates the matched strip.
        /// </summary>
        internal void UpdateChannelMute(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                if (ch.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => ch.OnMuteUpdated(e.Value) );
                    break;
                }
            }
        }

        /// <summary>
        /// Same single-match lookup as UpdateChannelMute, applied to solo state.
        /// </summary>
        internal void UpdateChannelSolo(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                if (ch.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => ch.OnSoloUpdated(e.Value) );
                    break;
                }
            }
        }

        /// <summary>
        /// Same single-match lookup, applied to arm state.
        /// </summary>
        internal void UpdateChannelArm(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                if (ch.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => ch.OnArmUpdated(e.Value));
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the single-channel updates, every strip gets its own posted action, asking the
        /// recordable-tracks object whether that strip's current channel can record.
        /// </summary>
        internal void UpdateRecordable(object sender, EightSeriesRecordableTracks e)
        {
            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ch.UpdateRecordable(e.CanTrackRecord(ch.Channel));
                });
            }
        }

        /// <summary>
        /// Single-match lookup as for mutes, but OnOffUpdated receives the negation of e.Value.
        /// </summary>
        internal void UpdateChannelOnOff(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                if (ch.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => ch.OnOffUpdated(!e.Value));
                    break;
                }
            }
        }

        /// <summary>
        /// Passes the fader value and the IsLocalUpdate flag through unchanged to the first strip
        /// showing that channel.
        /// </summary>
        internal void UpdateFaderFromDevice(object sender, ChannelEventArg e)
        {
            foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            {
                if (ch.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() => ch.FaderUpdated(e.FaderValue, e.IsLocalUpdate));
                    break;
                }
            }
        }

        /// <summary>
        /// Only take handle 0 is handled; names for any other handle are ignored. Channel strips
        /// match when ChannelNumber minus 1 equals the channel's byte value, so a channel value of
        /// 16 reaches the strip numbered 17, which is Ch1View in bank 2. The bus strips are then
        /// checked separately by comparing their signal. More than one update can be posted for a
        /// single name.
        /// </summary>
        internal void UpdateChannelName(object sender, ChannelNameArgs args)
        {
            if (args.TakeHandle == 0)
            {
                foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
                {
                    if ((ch.ChannelNumber-1) == (byte)args.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() => ch.SetTrackName(args.Name));
                        break;
                    }
                }
                if (LeftMeterView.Channel == (EightSeriesSignals)args.Channel)
                    Device.BeginInvokeOnMainThread(() => LeftMeterView.SetTrackName(args.Name));
                if (RightMeterView.Channel == (EightSeriesSignals)args.Channel)
                    Device.BeginInvokeOnMainThread(() => RightMeterView.SetTrackName(args.Name));
            }
        }

        public event EventHandler<SwipedEventArgs> ChannelSwipedDown;
        /// <summary>
        /// A swipe that does not come from a strip (the layout itself) first stops fader-drag
        /// tracking on every grid strip. Swipes raised by a strip skip that step. Either way, the
        /// swipe is re-raised with this view as sender.
        /// </summary>
        void MainStackLayout_SwipedDown(object sender, SwipedEventArgs args)
        {
            if (!(sender is ChannelStripView16Mobile))
            {
            	foreach (ChannelStripView16Mobile ch in ChannelsGrid.Children)
            	{
                	ch.Meter.StopTrackingFaderDrag();
            	}
            }

            ChannelSwipedDown.Invoke(this, args);
        }

        public event EventHandler<SwipedEventArgs> ChannelSwipedUp;
        /// <summary>
        /// Re-raised with this view as sender; no drag tracking is stopped for upward swipes.
        /// </summary>
        void MainStackLayout_SwipedUp(object sender, SwipedEventArgs args)
        {
            ChannelSwipedUp.Invoke(this, args);
        }

        /// <summary>
        /// Animates the view coming in from above. It records the resting offset, hides the layout
        /// and moves it up by its own height, then slides it back. For example, with a height of
        /// 600 and a resting offset of 0, it starts at -600. The fade takes 180 ms and the slide
        /// 250 ms, so the view is fully opaque before it settles. The task completes when both
        /// animations end.
        /// </summary>
        internal async Task SwipedDown()
        {
            var orignalY = mainStackLayout.TranslationY;

            // set start position above screen and behind view
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                mainStackLayout.Opacity = 0;
                mainStackLayout.TranslationY = mainStackLayout.TranslationY - mainStackLayout.Height;
            });

            // A 10 ms pause separates the jump to the start position from the animation back.
            await Task.Delay(10);

            // shift back to position (in a bit more time) showing view
            await Task.WhenAll
            (
                mainStackLayout.TranslateTo(mainStackLayout.TranslationX, orignalY, 250, Easing.Linear),
                mainStackLayout.FadeTo(1.0, 180)
            );

        }

        /// <summary>
        /// Animates the view coming in from below. It moves the layout down by its height and
        /// slides it back over 250 ms. Opacity is not changed, so the view stays visible while it
        /// moves.
        /// </summary>
        internal async Task SwipedUp()
        {
            var orignalY = mainStackLayout.TranslationY;

            // shift down (and behind view)
            await MainThread.InvokeOnMainThreadAsync(() => mainStackLayout.TranslationY = mainStackLayout.TranslationY + mainStackLayout.Height);

            // Same 10 ms pause as SwipedDown before the slide begins.
            await Task.Delay(10);

            // shift back to position (in a bit more time) showing view
            await mainStackLayout.TranslateTo(mainStackLayout.TranslationX, orignalY, 250, Easing.Linear);
        }
    }
}
