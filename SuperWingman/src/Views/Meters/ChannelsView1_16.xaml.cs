/*
 * Drives a sixteen-strip mixer page that shows one bank of channels at a time and relays strip
 * actions and device state between the strips and a ChannelsViewModel. The constructor wires every
 * strip in ChannelsGrid to forwarding handlers, picks bank 1, links the strips to the view model's
 * LinkedStateManager and subscribes to the view model's solo, arm, recordable, mute, on/off and
 * fader events. Changes coming from the device are matched to a strip by its Channel and applied
 * on the main thread. User actions on a strip are re-raised as this view's own events with this
 * view as sender. Bank selection, connection status and meter updates each rewrite strip labels,
 * numbers, faders or meters in place.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Graphics;
using SuperWingman.Meters;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelsView1_16 : ContentView, IMeterUpdateSink
    {
        /// <summary>
        /// Bindable property holding the meter update data; registered with ChannelsView1_8 as its
        /// owner type.
        /// </summary>
        public static readonly BindableProperty MeterDataProperty =
            BindableProperty.Create("MeterData", typeof(MeterUpdateArgs), typeof(ChannelsView1_8));

        /// <summary>
        /// Model passed into the constructor and kept here; no other member in this class reads it.
        /// </summary>
        private IChannelSettingsModel channelSettingsModel;
        private readonly ChannelsViewModel _ViewModel;
        /// <summary>
        /// The sixteen strips in left-to-right order, filled in the constructor; it stays null
        /// until then, which UpdateStrips checks for.
        /// </summary>
        public ChannelStripView16[] ChannelStrips;

        /// <summary>
        /// Latest meter snapshot, sized for 16 channels until MeterUpdates replaces it;
        /// UpdateMeters reads it to decide whether to clear the meters.
        /// </summary>
        private MeterUpdateArgs MeterData = new MeterUpdateArgs(16);

        /// <summary>
        /// Set only by OnConnectionStatusChanged and true only while Connected;
        /// ChannelNameUpdatedFromChannelStrip ignores edit requests while it is false.
        /// </summary>
        private bool AllowTrackNameEditing = false;

        /// <summary>
        /// Bank used by SetTrackNames to pick which take tracks and signals map onto the strips;
        /// set only through SetCurrentBank.
        /// </summary>
        private EightSeriesChannelBanks currentbank;
        /// <summary>
        /// Public copy of the bank, written by SetChannels; after SetCurrentBank it holds the same
        /// value as currentbank.
        /// </summary>
        public EightSeriesChannelBanks bank;

        /// <summary>
        /// Arm and recordable flags for the two bus frames; UpdateLeftRightArm colours a frame as
        /// armed only when both of its flags are true.
        /// </summary>
        bool _isLeftArmed = false;
        bool _isRightArmed = false;
        bool _isLeftRecordable = false;
        bool _isRightRecordable = false;

        public ChannelsView1_16(ChannelsViewModel vm, ConnectionStatus status, IChannelSettingsModel channelSettingsModel)
        {
            // InitializeComponent must run first because every later step uses the XAML-created
            // strips, grid, editor and button.
            InitializeComponent();
            this.channelSettingsModel = channelSettingsModel;
            _ViewModel = vm;

            // Arm buttons start enabled on every grid child; this and the loop below assume every
            // child of ChannelsGrid is a ChannelStripView16.
            UpdateArmEnables(true);

            ChannelEdit.EditorDismissed += DismissEditor;

            // The explicit cast in this foreach throws InvalidCastException if ChannelsGrid holds
            // any other kind of child.
            foreach (ChannelStripView16 child in ChannelsGrid.Children)
            {
                child.ArmStatusChangedFromApp += ChannelArmUpdatedFromChannelStrip;
                child.FaderLevelChangedFromApp += FaderLevelUpdatedFromChannelStrip;
                child.MuteStatusChangedFromApp += ChannelMuteUpdatedFromChannelStrip;
                child.ChannelEditRequested += ChannelNameUpdatedFromChannelStrip;

                child.ShowSettings += OnSettingsShow;

                child.ShowCantArmAlert += OnShowCantArmAlert;
            }

            ConnectButton.ButtonReleased += _ViewModel.OnConnectionButton;
            
            // Runs before ChannelStrips is assigned, so the UpdateStrips call inside SetChannels
            // returns early here; the strips are linked and refreshed further down instead.
            SetCurrentBank(EightSeriesChannelBanks._1);

            ChannelStrips = new ChannelStripView16[]
            {
                Ch1View, Ch2View, Ch3View, Ch4View, Ch5View, Ch6View, Ch7View, Ch8View,
                Ch9View, Ch10View, Ch11View, Ch12View, Ch13View, Ch14View, Ch15View, Ch16View
            };

            // Each strip must get the shared LinkedStateManager before UpdateStrips registers the
            // strip callbacks and notifies listeners.
            foreach (var stripView in ChannelStrips)
            {
                stripView.LinkedStateManager = vm.LinkedStateManager;
            }
            UpdateStrips();

            // Applies the starting status once, so editing permission, button image and faders
            // match the connection before any events arrive.
            OnConnectionStatusChanged(status);

            // Subscriptions come last, after the strips have their channels and bank; these
            // handlers match strips by Channel.
            _ViewModel.SoloChanged += UpdateChannelSolo;
            _ViewModel.ArmChanged += UpdateChannelArm;
            _ViewModel.RecordableChanged += UpdateRecordable;
            _ViewModel.MuteChanged += UpdateChannelMute;
            _ViewModel.OnOffChanged += UpdateChannelOnOff;
            _ViewModel.FaderChanged += UpdateFaderFromDevice;
        }

        /// <summary>
        /// Re-registers every strip's UpdateButtons as a LinkedStateManager callback and then asks
        /// the manager to notify them.
        /// </summary>
        public void UpdateStrips()
        {
            if (ChannelStrips == null) return;

            // Clearing first keeps repeated calls, one per bank change, from piling up duplicate
            // callbacks; it also drops any callback other code added to this list.
            _ViewModel.LinkedStateManager.UpdateCallbacks.Clear();
            foreach (var stripView in ChannelStrips)
            {
                _ViewModel.LinkedStateManager.UpdateCallbacks.Add(stripView.UpdateButtons);
            }

            // Notification is queued on the main thread because the callbacks update strip
            // buttons.
            Device.BeginInvokeOnMainThread(() => 
            {
                _ViewModel.LinkedStateManager.NotifyListeners();
            });
        }

        public event EventHandler ShowCantArmAlert;
        /// <summary>
        /// Re-raises a strip's can't-arm request with this view as the sender.
        /// </summary>
        void OnShowCantArmAlert(object sender, EventArgs e)
        {
            ShowCantArmAlert?.Invoke(this, e);
        }

        /// <summary>
        /// Switching banks updates the shared MidiBankHelper before relabelling, then SetChannels
        /// relabels the strips and refreshes them.
        /// </summary>
        public void SetCurrentBank(EightSeriesChannelBanks bank)
        {
            currentbank = bank;
            MidiBankHelper.Bank = bank;
            SetChannels(bank);
        }

        /// <summary>
        /// Names each strip from the take and resets its Channel for the current bank. The track
        /// index is the channel number plus one: in bank 1, strip 1 uses track 2 and strip 16 uses
        /// track 17; in bank 2, strip 1 uses track 18 and strip 16 uses track 33. Any other bank,
        /// such as Plugin888, matches no case, so nothing changes.
        /// </summary>
        public void SetTrackNames(Take nextTake)
        {
            switch (currentbank)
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
            }
            
        }

        /// <summary>
        /// Gives each strip the label, number and signal for the chosen bank, then refreshes the
        /// linked button state.
        /// </summary>
        private void SetChannels(EightSeriesChannelBanks bank)
        {
            this.bank = bank;

            switch (bank)
            {
                // Bank 1 shows channels 1 to 16 on strips 1 to 16, with signals _1 to _16.
                case EightSeriesChannelBanks._1:

                    Ch1View.ChannelName = "Ch 1";
                    Ch2View.ChannelName = "Ch 2";
                    Ch3View.ChannelName = "Ch 3";
                    Ch4View.ChannelName = "Ch 4";
                    Ch5View.ChannelName = "Ch 5";
                    Ch6View.ChannelName = "Ch 6";
                    Ch7View.ChannelName = "Ch 7";
                    Ch8View.ChannelName = "Ch 8";
                    Ch9View.ChannelName = "Ch 9";
                    Ch10View.ChannelName = "Ch 10";
                    Ch11View.ChannelName = "Ch 11";
                    Ch12View.ChannelName = "Ch 12";
                    Ch13View.ChannelName = "Ch 13";
                    Ch14View.ChannelName = "Ch 14";
                    Ch15View.ChannelName = "Ch 15";
                    Ch16View.ChannelName = "Ch 16";


                    Ch1View.ChannelNumber = 1;
                    Ch2View.ChannelNumber = 2;
                    Ch3View.ChannelNumber = 3;
                    Ch4View.ChannelNumber = 4;
                    Ch5View.ChannelNumber = 5;
                    Ch6View.ChannelNumber = 6;
                    Ch7View.ChannelNumber = 7;
                    Ch8View.ChannelNumber = 8;
                    Ch9View.ChannelNumber = 9;
                    Ch10View.ChannelNumber = 10;
                    Ch11View.ChannelNumber = 11;
                    Ch12View.ChannelNumber = 12;
                    Ch13View.ChannelNumber = 13;
                    Ch14View.ChannelNumber = 14;
                    Ch15View.ChannelNumber = 15;
                    Ch16View.ChannelNumber = 16;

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
                // Bank 2 shows channels 17 to 32, so strip n gets number n + 16 and signal _(n +
                // 16).
                case EightSeriesChannelBanks._2:

                    Ch1View.ChannelName = "Ch 17";
                    Ch2View.ChannelName = "Ch 18";
                    Ch3View.ChannelName = "Ch 19";
                    Ch4View.ChannelName = "Ch 20";
                    Ch5View.ChannelName = "Ch 21";
                    Ch6View.ChannelName = "Ch 22";
                    Ch7View.ChannelName = "Ch 23";
                    Ch8View.ChannelName = "Ch 24";
                    Ch9View.ChannelName = "Ch 25";
                    Ch10View.ChannelName = "Ch 26";
                    Ch11View.ChannelName = "Ch 27";
                    Ch12View.ChannelName = "Ch 28";
                    Ch13View.ChannelName = "Ch 29";
                    Ch14View.ChannelName = "Ch 30";
                    Ch15View.ChannelName = "Ch 31";
                    Ch16View.ChannelName = "Ch 32";

                    Ch1View.ChannelNumber = 17;
                    Ch2View.ChannelNumber = 18;
                    Ch3View.ChannelNumber = 19;
                    Ch4View.ChannelNumber = 20;
                    Ch5View.ChannelNumber = 21;
                    Ch6View.ChannelNumber = 22;
                    Ch7View.ChannelNumber = 23;
                    Ch8View.ChannelNumber = 24;
                    Ch9View.ChannelNumber = 25;
                    Ch10View.ChannelNumber = 26;
                    Ch11View.ChannelNumber = 27;
                    Ch12View.ChannelNumber = 28;
                    Ch13View.ChannelNumber = 29;
                    Ch14View.ChannelNumber = 30;
                    Ch15View.ChannelNumber = 31;
                    Ch16View.ChannelNumber = 32;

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
                // Plugin888 shifts the labels and numbers by four, so strip 1 shows Ch 5 and strip
                // 16 shows Ch 20; this case sets no Channel, so each strip keeps the signal it
                // already had.
                case EightSeriesChannelBanks.Plugin888:
                    Ch1View.ChannelName = "Ch 5";
                    Ch2View.ChannelName = "Ch 6";
                    Ch3View.ChannelName = "Ch 7";
                    Ch4View.ChannelName = "Ch 8";
                    Ch5View.ChannelName = "Ch 9";
                    Ch6View.ChannelName = "Ch 10";
                    Ch7View.ChannelName = "Ch 11";
                    Ch8View.ChannelName = "Ch 12";
                    Ch9View.ChannelName = "Ch 13";
                    Ch10View.ChannelName = "Ch 14";
                    Ch11View.ChannelName = "Ch 15";
                    Ch12View.ChannelName = "Ch 16";
                    Ch13View.ChannelName = "Ch 17";
                    Ch14View.ChannelName = "Ch 18";
                    Ch15View.ChannelName = "Ch 19";
                    Ch16View.ChannelName = "Ch 20";

                    Ch1View.ChannelNumber = 5;
                    Ch2View.ChannelNumber = 6;
                    Ch3View.ChannelNumber = 7;
                    Ch4View.ChannelNumber = 8;
                    Ch5View.ChannelNumber = 9;
                    Ch6View.ChannelNumber = 10;
                    Ch7View.ChannelNumber = 11;
                    Ch8View.ChannelNumber = 12;
                    Ch9View.ChannelNumber = 13;
                    Ch10View.ChannelNumber = 14;
                    Ch11View.ChannelNumber = 15;
                    Ch12View.ChannelNumber = 16;
                    Ch13View.ChannelNumber = 17;
                    Ch14View.ChannelNumber = 18;
                    Ch15View.ChannelNumber = 19;
                    Ch16View.ChannelNumber = 20;
                    break;
            }

            // Runs on every bank change so the linked-state callbacks and button states follow the
            // strips' new settings.
            UpdateStrips();
        }

        /// <summary>
        /// Applies one enabled state to all sixteen named strips at once.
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
        /// Updates MidiBankHelper and the connect button image, then sets editing permission and
        /// strip state for the new status.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            MidiBankHelper.UpdateConnectionStatus(status);

            ConnectButton.SelectImage(status);

            switch (status)
            {
                // On connect, editing is allowed and every strip is reset on the main thread:
                // fader to 0 without the local-update flag, readout reverted, and track name set
                // back to the strip's channel label.
                case ConnectionStatus.Connected:
                    AllowTrackNameEditing = true;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (ChannelStripView16 child in ChannelsGrid.Children)
                        {
                            child.FaderUpdated(0f, false);
                            child.RevertFaderReadout(null, null);

                            child.TrackName = child.ChannelName;
                        }
                    });
                    break;
                // While connecting, editing is blocked and any open name edit is cancelled, but
                // faders and readouts are left untouched.
                case ConnectionStatus.Connecting:
                    AllowTrackNameEditing = false;
                    if (ChannelEdit.IsVisible == true)
                    {
                        ChannelEdit.CancelEdit();
                    }
                    break;
                // Every other status blocks editing, cancels an open edit, and on the main thread
                // zeroes each fader and sets its readout to the text "Track Name".
                default:
                    AllowTrackNameEditing = false;
                    if (ChannelEdit.IsVisible == true)
                    {
                        ChannelEdit.CancelEdit();
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (ChannelStripView16 child in ChannelsGrid.Children)
                        {
                            child.FaderUpdated(0f, false);
                            child.ChangeFaderReadout(null, "Track Name");
                        }
                    });
                    break;
            }
        }

        public event EventHandler<EventArgs> ShowSettings;

        /// <summary>
        /// Forwards a strip's settings request unchanged, keeping the strip as the sender.
        /// </summary>
        public void OnSettingsShow(Object sender, EventArgs args)
        {
            ShowSettings(sender, args);
        }

        /// <summary>
        /// Sets ArmEnabled on every grid child; a child that is not a ChannelStripView16 gives null
        /// from the cast and throws.
        /// </summary>
        public void UpdateArmEnables(bool enable)
        {
            var count = ChannelsGrid.Children.Count;
            for (int i = 0; i < count; i++)
            {
                (ChannelsGrid.Children[i] as ChannelStripView16).ArmEnabled = enable;
            }
        }

        /// <summary>
        /// Same as UpdateArmEnables but for the mute buttons.
        /// </summary>
        public void UpdateMuteEnables(bool enable)
        {
            var count = ChannelsGrid.Children.Count;
            for (int i = 0; i < count; i++)
            {
                (ChannelsGrid.Children[i] as ChannelStripView16).MuteEnabled = enable;
            }
        }

        /// <summary>
        /// Re-raised strip events; the forwarding handlers below pass the strip's argument through
        /// with this view as the sender.
        /// </summary>
        public event EventHandler<ChannelEventArg> ChannelMuteUpdated;
        public event EventHandler<ChannelEventArg> ChannelArmUpdated;
        public event EventHandler<ChannelNameArgs> ChannelNameUpdated;
        public event EventHandler<ChannelEventArg> ChannelFaderUpdated;

        public void ChannelSoloUpdatedFromChannelStrip(Object sender, ChannelEventArg arg)
        {

        }
        public void ChannelMuteUpdatedFromChannelStrip(Object sender, ChannelEventArg arg)
        {
            ChannelMuteUpdated(this, arg);
        }
        public void ChannelArmUpdatedFromChannelStrip(Object sender, ChannelEventArg arg)
        {
            ChannelArmUpdated(this, arg);
        }
        public void FaderLevelUpdatedFromChannelStrip(Object sender, ChannelEventArg arg)
        {
            ChannelFaderUpdated(this, arg);
        }
        /// <summary>
        /// Opens the name editor for a strip. It acts only on a press while connected and only if
        /// some strip currently has the requested Channel. The meters are hidden while the editor
        /// is shown, and the edited channel is stored on the editor so DismissEditor can report it.
        /// </summary>
        public async void ChannelNameUpdatedFromChannelStrip(Object sender, ChannelEventArg args)
        {
            if (args.Pressed == false || AllowTrackNameEditing == false)
            {
                return;
            }

            // Finds the strip by its current signal, so after a bank switch the same signal can
            // resolve to a different strip or to none.
            var ch = GetControlForChannel(args.Channel);
            if (ch == null)
            {
                return;
            }

            ChannelEdit.SetChannelText(ch.TrackName);
            ChannelEdit.IsVisible = true;
            LeftMeter.IsVisible = false;
            RightMeter.IsVisible = false;

            ChannelEdit.CurrentlyEditing = args.Channel;

            // Waits 100 ms after making the editor visible before asking it to focus its entry;
            // being async void, this handler returns to its caller at this await.
            await System.Threading.Tasks.Task.Delay(100);
            ChannelEdit.SetEntryFocus();
        }

        /// <summary>
        /// Hides the editor and shows the meters again for every dismissal; only a valid edit
        /// raises ChannelNameUpdated.
        /// </summary>
        public void DismissEditor(Object sender, EditValidArgs e)
        {
            ChannelEdit.IsVisible = false;
            LeftMeter.IsVisible = true;
            RightMeter.IsVisible = true;

            if (e.EditIsValid == false)
            {
                //noop
                return;
            }
            
            // Reports the new name with take handle 0 and SignalType.Channel_asActual, using the
            // channel stored when the edit began.
            ChannelNameUpdated(this, new ChannelNameArgs(0, ChannelEdit.CurrentlyEditing, SignalType.Channel_asActual, ChannelEdit.NewChannelName));
        }

        /// <summary>
        /// Redraws the meters from MeterData and the view model. An empty ChannelMeters array
        /// clears the bus meters and every strip meter and stops there.
        /// </summary>
        private void UpdateMeters()
        {
            if (MeterData.ChannelMeters.Length == 0)
            {
                LeftMeter.Clear();
                RightMeter.Clear();
                for (int i = 0;
                    i < ChannelsGrid.Children.Count;
                    i++)
                {
                    if (i < ChannelsGrid.Children.Count)
                    {
                        (ChannelsGrid.Children[i] as ChannelStripView16).Meter.Clear();
                    }
                }
                return;
            }
            
            // The bus meters take entries 0 and 1, and only when the array has more than two
            // entries; with exactly one or two entries they keep their last values.
            if (MeterData.ChannelMeters.Length > 2)
            {
                LeftMeter.Update(MeterData.ChannelMeters[0]);
                RightMeter.Update(MeterData.ChannelMeters[1]);
            }
            for (int i = 0;
                i < ChannelsGrid.Children.Count;
                i++)
            {
                if (i < ChannelsGrid.Children.Count)
                {
                    var child = ChannelsGrid.Children[i] as ChannelStripView16;
                    // Strip meters read the view model's ChannelMeters indexed by the strip's
                    // Channel value, not MeterData, so they follow the bank's signal mapping.
                    var update = _ViewModel.ChannelMeters[(int)child.Channel];
                    
                    child.Meter.Update(update);
                }
            }
        }

        /// <summary>
        /// Write-only entry point for new meter data; it stores the data and redraws right away on
        /// the calling thread.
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
        /// Applies a device mute change to the first strip whose Channel matches; a channel outside
        /// the current bank matches no strip and is ignored.
        /// </summary>
        internal void UpdateChannelMute(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16 child in ChannelsGrid.Children)
            {
                if (child.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        child.OnMuteUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Same matching as UpdateChannelMute, applied to solo state.
        /// </summary>
        internal void UpdateChannelSolo(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16 child in ChannelsGrid.Children)
            {
                if (child.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        child.OnSoloUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// BusL and BusR arm changes update the bus frames on the main thread; the strip loop still
        /// runs for them and only changes a strip whose Channel equals the bus signal.
        /// </summary>
        internal void UpdateChannelArm(object sender, ChannelSettingsUpdateArg<bool> e)
        {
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

            foreach (ChannelStripView16 child in ChannelsGrid.Children)
            {
                if (child.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        child.OnArmUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Recomputes both bus frame colours from the arm and recordable flags. For example, left
        /// armed but not recordable gives the general button background rather than the arm colour.
        /// Arm and recordable changes arrive through separate events, so both call this.
        /// </summary>
        private void UpdateLeftRightArm()
        {
            LeftFrame.BackgroundColor = (_isLeftArmed && _isLeftRecordable)
                ? Art.TrackArmButtonColor
                : Art.GeneralButtonBackgroundColor;
            RightFrame.BackgroundColor = (_isRightArmed && _isRightRecordable)
                ? Art.TrackArmButtonColor
                : Art.GeneralButtonBackgroundColor;
        }

        /// <summary>
        /// The bus flags are set on the calling thread; the frame colours and every strip's
        /// recordable state are then updated on the main thread, each strip asking the same
        /// recordable set about its own Channel.
        /// </summary>
        internal void UpdateRecordable(object sender, EightSeriesRecordableTracks e)
        {
            _isLeftRecordable = e.CanTrackRecord(EightSeriesSignals.BusL);
            _isRightRecordable = e.CanTrackRecord(EightSeriesSignals.BusR);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateLeftRightArm();

                foreach (ChannelStripView16 child in ChannelsGrid.Children)
                {
                    child.UpdateRecordable(e.CanTrackRecord(child.Channel));
                }
            });
        }

        /// <summary>
        /// Same matching as UpdateChannelMute, applied to the on/off state.
        /// </summary>
        internal void UpdateChannelOnOff(object sender, ChannelSettingsUpdateArg<bool> e)
        {
            foreach (ChannelStripView16 child in ChannelsGrid.Children)
            {
                if (child.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        child.OnOffUpdated(e.Value);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Passes the device fader value and its local-update flag to the first strip whose Channel
        /// matches.
        /// </summary>
        internal void UpdateFaderFromDevice(object sender, ChannelEventArg e)
        {
            foreach (ChannelStripView16 child in ChannelsGrid.Children)
            {
                if (child.Channel == e.Channel)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        child.FaderUpdated(e.FaderValue, e.IsLocalUpdate);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Only names with take handle 0 are applied. A strip matches by number rather than signal:
        /// ChannelNumber 17 matches when args.Channel cast to byte is 16, so only strips in the
        /// current bank can match.
        /// </summary>
        internal void UpdateChannelName(object sender, ChannelNameArgs args)
        {
            if (args.TakeHandle == 0)
            {
                foreach (ChannelStripView16 child in ChannelsGrid.Children)
                {
                    if (child.ChannelNumber - 1 == (byte)args.Channel)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            child.SetTrackName(args.Name);
                        });
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the strips from 1 to 16 and returns the first whose Channel equals the signal, or
        /// null when none does; if two strips share a signal, the lower-numbered one wins.
        /// </summary>
        private ChannelStripView16 GetControlForChannel(EightSeriesSignals channel)
        {
            if (this.Ch1View.Channel == channel)
            {
                return Ch1View;
            }

            if (this.Ch2View.Channel == channel)
            {
                return Ch2View;
            }

            if (this.Ch3View.Channel == channel)
            {
                return Ch3View;
            }

            if (this.Ch4View.Channel == channel)
            {
                return Ch4View;
            }

            if (this.Ch5View.Channel == channel)
            {
                return Ch5View;
            }

            if (this.Ch6View.Channel == channel)
            {
                return Ch6View;
            }

            if (this.Ch7View.Channel == channel)
            {
                return Ch7View;
            }
            if (this.Ch8View.Channel == channel)
            {
                return Ch8View;
            }
            if (this.Ch9View.Channel == channel)
            {
                return Ch9View;
            }
            if (this.Ch10View.Channel == channel)
            {
                return Ch10View;
            }
            if (this.Ch11View.Channel == channel)
            {
                return Ch11View;
            }
            if (this.Ch12View.Channel == channel)
            {
                return Ch12View;
            }
            if (this.Ch13View.Channel == channel)
            {
                return Ch13View;
            }
            if (this.Ch14View.Channel == channel)
            {
                return Ch14View;
            }
            if (this.Ch15View.Channel == channel)
            {
                return Ch15View;
            }
            if (this.Ch16View.Channel == channel)
            {
                return Ch16View;
            }

            return null;
        }
    }
}
