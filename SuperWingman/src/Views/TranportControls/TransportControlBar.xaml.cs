/*
 * A bar of tape-style transport buttons (record, false take, stop, play, rewind, fast forward)
 * plus an arm-lock toggle and a multi-group routing toggle. Button presses first take focus away
 * from the metadata bar and take list editors, then are raised as TransportButtonAction events
 * with a pressed or released flag. The owner feeds transport status back through
 * UpdateTransportState, which lights the matching button images. A transport lock flag disables
 * all six buttons, is kept in the application properties and is restored in the constructor. The
 * routing toggle's colour follows whichever RoutingViewModel is assigned, through that model's
 * change event.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models;
using SuperWingman.Models.TransportModel;
using SuperWingman.Graphics;
using SuperWingman.CustomControls;
using SuperWingman.Views.MetaDataBar;
using SuperWingman.ViewModels.Routing;
using SuperWingman.Views.TakeListView;


namespace SuperWingman.Views.TranportControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransportControlBar : ContentView
    {

        /// <summary>
        /// Backing field for the arm lock; its image only changes through the property setter when
        /// the value actually differs.
        /// </summary>
        bool _ArmEnabled;
        public bool ArmEnabled
        {
            get { return _ArmEnabled; }
            set
            {
                if (value != _ArmEnabled)
                {
                    _ArmEnabled = value;
                    Armok.SelectImage(_ArmEnabled);
                }
            }
        }

        /// <summary>
        /// Set to true when the transport lock is engaged: the lock button then takes the muted
        /// colour and the transport buttons are disabled elsewhere.
        /// </summary>
        bool _TransportEnabled;
        public bool TransportEnabled
        {
            get { return _TransportEnabled; }
            set
            {
                if (value != _TransportEnabled)
                {
                    _TransportEnabled = value;
                    Tranok.BackgroundColor = _TransportEnabled ? Art.CHANNEL_MUTED_COLOR : Art.GeneralButtonBackgroundColor;
                }
            }
        }

        /// <summary>
        /// Both of these must be assigned before any transport button is pressed, because every
        /// press handler calls into them without a null check.
        /// </summary>
        public InfoBar MetaDataBar { get; set; }
        public TakeListPage TakePage { get; set; }

        RoutingViewModel _routingViewModel;
        bool _muteLockEnabled = false;
        /// <summary>
        /// Returns true only when the mute lock has been enabled through EnableMuteLock and
        /// _MuteEnabled is also set.
        /// </summary>
        public bool GetMuteEnabled()
        {
            return _muteLockEnabled && _MuteEnabled;
        }

        bool _MuteEnabled = true;
        bool _showingChannelControls = true;

        public TransportControlBar()
        {
            InitializeComponent();

            RecButton.SetImages(Art.REC_RED, Art.REC_WHITE);
            RecButton.ButtonPressed += RecPressed;
            RecButton.ButtonReleased += RecReleased;

            FalseTakeButton.SetImages(Art.FALSE_TAKE, Art.FALSE_TAKE);
            FalseTakeButton.ButtonPressed += FalseTakePressed;
            FalseTakeButton.ButtonReleased += FalseTakeReleased;

            StopButton.SetImages(Art.STOP_RED, Art.STOP_WHITE);
            StopButton.ButtonPressed += StopPressed;
            StopButton.ButtonReleased += StopReleased;
            // Stop starts out lit, so the bar shows a stopped transport before any status arrives.
            StopButton.SelectImage(true);

            PlayButton.SetImages(Art.PLAY_GREEN, Art.PLAY_WHITE);
            PlayButton.ButtonPressed += PlayPressed;
            PlayButton.ButtonReleased += PlayReleased;

            RewButton.SetImages(Art.REWIND_BLUE, Art.REWIND_WHITE);
            RewButton.ButtonPressed += RewPressed;
            RewButton.ButtonReleased += RewReleased;

            FFButton.SetImages(Art.FFORWARD_BLUE, Art.FFORWARD_WHITE);
            FFButton.ButtonPressed += FFPressed;
            FFButton.ButtonReleased += FFReleased;

            Armok.SetImages(Art.ARM_LOCK_OFF, Art.ARM_LOCK_ON);
            Armok.ButtonReleased += ArmokReleased;

            // Called directly because the ArmEnabled setter skips SelectImage when the value does
            // not change, and the field already holds its default of false.
            Armok.SelectImage(_ArmEnabled);

            // Restores the saved transport lock: a stored true disables the buttons
            // (UpdateTransportEnabled(false)). A stored false does not change the lock button's
            // colour, since the setter sees no change, but it still enables the buttons.
            if (Application.Current.Properties.ContainsKey(PropertyKeys.TranLock))
            {
                try
                {
                    TransportEnabled = (bool)Application.Current.Properties[PropertyKeys.TranLock];
                    UpdateTransportEnabled(!TransportEnabled);
                }
                catch (System.InvalidCastException)
                {
                    ;// TranLock implementation change caused this 
                }
            }
        }

        public event EventHandler<LockStatusArgs> UpdateArmok;
        public event EventHandler<LockStatusArgs> UpdateTranok;
        public event EventHandler<EventArgs> DoFalseTake;

        /// <summary>
        /// Flips the arm lock and reports the new state. UpdateArmok is invoked without a null
        /// check, so a handler must be attached first.
        /// </summary>
        public void ArmokReleased(object sender, EventArgs args)
        {
            ArmEnabled = !ArmEnabled;
            UpdateArmok(this, new LockStatusArgs(ArmEnabled));
        }

        public void TranokReleased(object sender, EventArgs args)
        {
            // Runs with the value from before the toggle, which is the opposite of the new lock
            // state. For example, if the old value is false, the buttons are disabled and the lock
            // becomes true. This matches the constructor's
            // UpdateTransportEnabled(!TransportEnabled).
            UpdateTransportEnabled(TransportEnabled);
            TransportEnabled = !TransportEnabled;
            Application.Current.Properties[PropertyKeys.TranLock] = TransportEnabled;
            // The save is started and not awaited, so the event below is raised before it
            // completes.
            Application.Current.SavePropertiesAsync();
            UpdateTranok(this, new LockStatusArgs(TransportEnabled));
        }

        public RoutingViewModel RoutingViewModel
        {
            get { return _routingViewModel; }
            // Unhooks the old model before hooking the new one, so a replaced model cannot keep
            // repainting this toggle and reassigning the same model does not add a second handler.
            // A null model resets the colour to the off state.
            set
            {
                if (_routingViewModel != null)
                {
                    _routingViewModel.AllowMultipleGroupsExpandedChanged -= AllowMultipleGroupsExpandedChanged;
                }
                _routingViewModel = value;
                if (_routingViewModel != null)
                {
                    UpdateMultiRoutingTabToggle(_routingViewModel.AllowMultipleGroupsExpanded);
                    _routingViewModel.AllowMultipleGroupsExpandedChanged += AllowMultipleGroupsExpandedChanged;
                }
                else
                {
                    UpdateMultiRoutingTabToggle(false);
                }
            }
        }

        /// <summary>
        /// When shown, the arm controls are hidden and disabled, but the arm row is then set back
        /// to 30. The row keeps its space even if the controls were already hidden, because
        /// ShowHideChannelControls does nothing when the state is unchanged.
        /// </summary>
        public void ShowMultiRoutinGroupsToggle(bool show)
        {
            MultiRoutingTabToggle.IsVisible = show;
            if (show)
            {
                ShowHideChannelControls(false);
                ArmRow.Height = 30;
            }
        }

        void AllowMultipleGroupsExpandedChanged(object sender, bool e)
        {
            UpdateMultiRoutingTabToggle(e);
        }

        /// <summary>
        /// Only flips the model's flag. The colour is repainted by the
        /// AllowMultipleGroupsExpandedChanged handler attached in the RoutingViewModel setter, not
        /// here.
        /// </summary>
        public void MultiRoutingTabToggle_Tapped(object sender, EventArgs args)
        {
            if (RoutingViewModel != null)
            {
                RoutingViewModel.AllowMultipleGroupsExpanded = !RoutingViewModel.AllowMultipleGroupsExpanded;
            }
        }

        void UpdateMultiRoutingTabToggle(bool multipleAllowed)
        {
            if (multipleAllowed)
            {
                MultiRoutingTabToggle.BackgroundColor = Art.RoutingToColor;
            }
            else
            {
                MultiRoutingTabToggle.BackgroundColor = Art.GeneralButtonBackgroundColor;
            }
        }


        /// <summary>
        /// Passing false greys out all six transport buttons. This is how the transport lock takes
        /// effect.
        /// </summary>
        void UpdateTransportEnabled(bool newStatus)
        {
            RecButton.IsEnabled = newStatus;
            FalseTakeButton.IsEnabled = newStatus;
            StopButton.IsEnabled = newStatus;
            PlayButton.IsEnabled = newStatus;
            RewButton.IsEnabled = newStatus;
            FFButton.IsEnabled = newStatus;
        }

        /// <summary>
        /// Refreshes only when the value changes. The refresh sets the arm row from
        /// _showingChannelControls alone.
        /// </summary>
        public void EnableMuteLock(bool enable)
        {
            if (enable != _muteLockEnabled)
            {
                _muteLockEnabled = enable;
                UpdateChannelControls();
            }
        }

        public void ShowHideChannelControls(bool showHide)
        {
            if (_showingChannelControls != showHide)
            {
                _showingChannelControls = showHide;
                UpdateChannelControls();
            }
        }

        /// <summary>
        /// Showing sets the arm row to 30 and makes Armok usable. Hiding collapses the row to 0 and
        /// also disables Armok, so a hidden toggle cannot be tapped.
        /// </summary>
        void UpdateChannelControls()
        {
            if (_showingChannelControls)
            {
                ArmRow.Height = 30;
                Armok.IsEnabled = true;
                Armok.IsVisible = true;

            }
            else
            {
                ArmRow.Height = 0;
                Armok.IsEnabled = false;
                Armok.IsVisible = false;
            }
        }

        public void MuteLockReleased(object sender, EventArgs args)
        { 
        }

        public event EventHandler<LockStatusArgs> UpdateMuteLock;

        /// <summary>
        /// Lights at most the buttons for the reported status and clears the rest. Shuttle0 lights
        /// both rewind and fast forward. PlayStopPending clears all five, while PlayStopPending2
        /// shows stop. Pause, RecordClose, Error and any other value leave the images as they were.
        /// </summary>
        public void UpdateTransportState(object sender, TransportStatusArgs args)
        {
            switch (args.TransportStatus)
            {
                case TransportStatus.Record:
                    RecButton.SelectImage(true);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportStatus.Stop:
                case TransportStatus.PlayStopPending2:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(true);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportStatus.Play:
                case TransportStatus.PlayPending:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(true);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportStatus.Rewind:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(true);
                    FFButton.SelectImage(false);
                    break;
                case TransportStatus.FastForward:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(true);
                    break;
                case TransportStatus.Shuttle0:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(true);
                    FFButton.SelectImage(true);
                    break;
                case TransportStatus.PlayStopPending:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportStatus.Pause:
                case TransportStatus.RecordClose:
                case TransportStatus.Error:
                default:
                    break;
            }
        }

        /// <summary>
        /// Raised on both press (true) and release (false) of each transport button without a null
        /// check, so it needs a subscriber before the first touch.
        /// </summary>
        public event EventHandler<TransportButtonArgs> TransportButtonAction;

        /// <summary>
        /// Each press handler unfocuses the metadata and take list editors before raising the
        /// action. Any pending text entry is therefore dropped from focus before the transport
        /// changes state.
        /// </summary>
        public void FFPressed(object sender, EventArgs args)
        {
            MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.FastForward, true));
        }
        public void FFReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.FastForward, false));
        }
        /// <summary>
        /// The press only unfocuses editors. The false take itself is raised on release, and
        /// DoFalseTake is allowed to have no subscriber.
        /// </summary>
        public void FalseTakePressed(object sender, EventArgs args)
        {
            MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
          }
        public void FalseTakeReleased(object sender, EventArgs args)
        {
            DoFalseTake?.Invoke(this, new EventArgs());
        }
        public void StopPressed(object sender, EventArgs args)
        {
            MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Stop, true));
        }
        public void StopReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Stop, false));
        }
        public void PlayPressed(object sender, EventArgs args)
        {
            MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Play, true));
        }
        public void PlayReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Play, false));
        }
        public void RewPressed(object sender, EventArgs args)
        {
            MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Rewind, true));
        }
        public void RewReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Rewind, false));
        }
        public void RecPressed(object sender, EventArgs args)
        {
            MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Record, true));
        }
        public void RecReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new TransportButtonArgs(TransportStatus.Record, false));
        }

        /// <summary>
        /// The button is usable only when shown and the transport lock is off. For example, show =
        /// true with TransportEnabled = true gives a visible but disabled button. When hidden, the
        /// row collapses to 0 height; when shown, the row takes a star share and the image is reset
        /// and selected.
        /// </summary>
        public void ShowFalseTakeButton(bool show)
        {
            FalseTakeButton.IsEnabled = show && !TransportEnabled;
            FalseTakeButton.IsVisible = show;
            if (show)
            {
                FalseTakeRow.Height = GridLength.Star;
                FalseTakeButton.SetImages(Art.FALSE_TAKE, Art.FALSE_TAKE);
                FalseTakeButton.SelectImage(true);
            }
            else
            {
                FalseTakeRow.Height = 0;
            }
        }

    }

}   // Namespace
