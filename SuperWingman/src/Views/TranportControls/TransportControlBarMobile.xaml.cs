/*
 * Code-behind for a mobile transport bar that turns button presses and releases into events and
 * shows the transport status on the button images. Presses first take focus from the editors on
 * the metadata bar and the take page, then raise TransportButtonAction with the status and true.
 * Releases raise it with false. UpdateTransportState is the inbound path. The arm and mute toggles
 * keep their state in private flags and report each flip through their own events. MetaDataBar,
 * TakePage and a TransportButtonAction handler must all be set before any press, because they are
 * used without null checks.
 */
using SuperWingman.Views.MetaDataBar;
using SuperWingman.Views.TakeListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models;
using System;
using SuperWingman.ViewModels;
using TransportModel = SuperWingman.Models.TransportModel;

namespace SuperWingman.Views.TranportControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransportControlBarMobile : ContentView
    {
        /// <summary>
        /// Must be assigned by the owner before any press handler runs, since every press calls
        /// UnfocusEditors on it.
        /// </summary>
        public InfoBarMobile MetaDataBar { get; set; }
        /// <summary>
        /// Must also be assigned before any press, for the same reason as MetaDataBar.
        /// </summary>
        public TakeListPageMobile TakePage { get; set; }

        /// <summary>
        /// Starts false, so the first ArmokReleased reports true.
        /// </summary>
        private bool _ArmEnabled = false;
        public bool ArmokStatus()
        {
            return _ArmEnabled;
        }

        private bool _TransportEnabled = true;

        /// <summary>
        /// Starts true, so GetMuteEnabled equals _muteLockEnabled until the first MuteLockReleased.
        /// </summary>
        private bool _MuteEnabled = true;

        private bool _muteLockEnabled = false;
        
        /// <summary>
        /// Starts true, so ShowHideChannelControls(true) does nothing until a false call has been
        /// made.
        /// </summary>
        private bool _showingChannelControls = true;
        public TransportControlBarMobile()
        {
            InitializeComponent();

            // Each button gets an image pair and is wired to a pressed and a released handler, so
            // every transport button reports both edges.
            RecButton.SetImages(Graphics.Art.REC_RED, Graphics.Art.REC_WHITE);
            RecButton.ButtonPressed += this.RecPressed;
            RecButton.ButtonReleased += this.RecReleased;
            StopButton.SetImages(Graphics.Art.STOP_RED, Graphics.Art.STOP_WHITE);
            StopButton.ButtonPressed += this.StopPressed;
            StopButton.ButtonReleased += this.StopReleased;
            // Stop shows as selected before any transport status arrives.
            StopButton.SelectImage(true);
            FalseTakeButton.SetImages(Graphics.Art.FALSE_TAKE, Graphics.Art.FALSE_TAKE);
            FalseTakeButton.ButtonPressed += this.FalseTakePressed;
            FalseTakeButton.ButtonReleased += this.FalseTakeReleased;
            PlayButton.SetImages(Graphics.Art.PLAY_GREEN, Graphics.Art.PLAY_WHITE);
            PlayButton.ButtonPressed += this.PlayPressed;
            PlayButton.ButtonReleased += this.PlayReleased;
            RewButton.SetImages(Graphics.Art.REWIND_BLUE, Graphics.Art.REWIND_WHITE);
            RewButton.ButtonPressed += this.RewPressed;
            RewButton.ButtonReleased += this.RewReleased;
            FFButton.SetImages(Graphics.Art.FFORWARD_BLUE, Graphics.Art.FFORWARD_WHITE);
            FFButton.ButtonPressed += this.FFPressed;
            FFButton.ButtonReleased += this.FFReleased;            

            // recall lock settings from last session. 
            if (Application.Current.Properties.ContainsKey(PropertyKeys.TranLock))
            {
                // A stored value that is not a bool throws InvalidCastException, which is
                // swallowed. The defaults and the XAML enabled states then stay in place.
                try
                {
                    _TransportEnabled = (bool) Application.Current.Properties[PropertyKeys.TranLock];
                    // This replays the saved lock value through ToggleEnabled, so the buttons'
                    // enabled state matches the last session.
                    ToggleEnabled(new LockStatusArgs((bool)Application.Current.Properties[PropertyKeys.TranLock]));
                }
                catch (InvalidCastException)
                {

                }
            }
        }


        public void ArmokReleased(object sender, EventArgs args)
        {
            // The flag flips on each release and its new value is sent out. UpdateArmok is raised
            // directly, so a handler must be attached first.
            _ArmEnabled = !_ArmEnabled;
            UpdateArmok(this, new LockStatusArgs(_ArmEnabled));
        }

        public void ToggleEnabled(LockStatusArgs args)
        {
            // The six transport buttons are enabled exactly when LockEnabled is true. The
            // false-take button is included.
            _TransportEnabled = !args.LockEnabled;
            RecButton.IsEnabled = args.LockEnabled;
            StopButton.IsEnabled = args.LockEnabled;
            FalseTakeButton.IsEnabled = args.LockEnabled;
            PlayButton.IsEnabled = args.LockEnabled;
            RewButton.IsEnabled = args.LockEnabled;
            FFButton.IsEnabled = args.LockEnabled;
        }

        public void EnableMuteLock(bool enable)
        {
            // Only a real change triggers an update, so repeated calls with the same value do
            // nothing.
            if (enable != _muteLockEnabled)
            {
                _muteLockEnabled = enable;
                UpdateChannelControls();
            }
        }

        public bool GetMuteEnabled() {
            // This is true only when the mute lock is on and the mute toggle is also on.
            return _muteLockEnabled && _MuteEnabled;
        }

        public void ShowHideChannelControls(bool showHide)
        {
            // Like EnableMuteLock, this acts only when the value changes.
            if (_showingChannelControls != showHide)
            {
                _showingChannelControls = showHide;
                UpdateChannelControls();
            }
        }
        
        private void UpdateChannelControls()
        {
            
        }

        public event EventHandler<EventArgs> DoFalseTake;
        public event EventHandler<LockStatusArgs> UpdateArmok;

        /// <summary>
        /// Flips the mute toggle and raises UpdateMuteLock with the new value. UpdateMuteLock is
        /// raised without a null check, so a handler must be attached first.
        /// </summary>
        public void MuteLockReleased(object sender, EventArgs args)
        {
            _MuteEnabled = !_MuteEnabled;
            UpdateMuteLock(this, new LockStatusArgs(_MuteEnabled));
        }

        public event EventHandler<LockStatusArgs> UpdateMuteLock;
     

        /// <summary>
        /// Maps the transport status to the button images. In most cases exactly one button shows
        /// as selected.
        /// </summary>
        public void UpdateTransportState(object sender, TransportModel.TransportStatusArgs args)
        {
            switch (args.TransportStatus)
            {
                case TransportModel.TransportStatus.Record:
                    RecButton.SelectImage(true);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportModel.TransportStatus.Stop:
                // The second stop-pending state shows as Stop.
                case TransportModel.TransportStatus.PlayStopPending2:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(true);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportModel.TransportStatus.Play:
                // A pending play already shows Play as selected.
                case TransportModel.TransportStatus.PlayPending:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(true);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                case TransportModel.TransportStatus.Rewind:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(true);
                    FFButton.SelectImage(false);
                    break;
                case TransportModel.TransportStatus.FastForward:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(true);
                    break;
                // Shuttle0 lights both Rewind and FastForward.
                case TransportModel.TransportStatus.Shuttle0:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(true);
                    FFButton.SelectImage(true);
                    break;
                // The first stop-pending state clears every button, so none shows as selected.
                case TransportModel.TransportStatus.PlayStopPending:
                    RecButton.SelectImage(false);
                    StopButton.SelectImage(false);
                    PlayButton.SelectImage(false);
                    RewButton.SelectImage(false);
                    FFButton.SelectImage(false);
                    break;
                // These states and any unlisted ones leave the images as they were.
                case TransportModel.TransportStatus.Pause:
                case TransportModel.TransportStatus.RecordClose:
                case TransportModel.TransportStatus.Error:
                default:
                    break;
            }
        }

        /// <summary>
        /// This event carries every press and release as a status plus a pressed flag. For example,
        /// a tap on Play sends (Play, true) then (Play, false).
        /// </summary>
        public event EventHandler<SuperWingman.Models.TransportModel.TransportButtonArgs> TransportButtonAction;

        #region Transport Button Events

        /// <summary>
        /// Takes focus from text editors before the command is raised, so an edit in progress does
        /// not stay focused during the transport change. The other press handlers follow the same
        /// pattern.
        /// </summary>
        public void FFPressed(object sender, EventArgs args)
        {
            this.MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.FastForward, true));
        }

        /// <summary>
        /// The release sends the same status with false, so listeners can tell press from release.
        /// </summary>
        public void FFReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.FastForward, false));
        }


        public void StopPressed(object sender, EventArgs args)
        {
            this.MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Stop, true));
        }

        public void StopReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Stop, false));
        }

        /// <summary>
        /// A false-take press only takes focus from the editors. The action itself waits for the
        /// release.
        /// </summary>
        public void FalseTakePressed(object sender, EventArgs args)
        {
            this.MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
        }

        public void FalseTakeReleased(object sender, EventArgs args)
        {
            // Unlike TransportButtonAction, this uses a null-conditional raise, so having no
            // subscriber is allowed.
            DoFalseTake?.Invoke(this, new EventArgs());
        }

        public void PlayPressed(object sender, EventArgs args)
        {
            this.MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Play, true));
        }

        public void PlayReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Play, false));
        }

        public void RewPressed(object sender, EventArgs args)
        {
            this.MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Rewind, true));
        }

        public void RewReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Rewind, false));
        }

        public void RecPressed(object sender, EventArgs args)
        {
            this.MetaDataBar.UnfocusEditors();
            TakePage.UnFocusEditors();
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Record, true));
        }

        public void RecReleased(object sender, EventArgs args)
        {
            TransportButtonAction(this, new SuperWingman.Models.TransportModel.TransportButtonArgs(
                SuperWingman.Models.TransportModel.TransportStatus.Record, false));
        }

        #endregion

        /// <summary>
        /// Hiding the button also sets its grid column to zero width, so the other columns take up
        /// the space.
        /// </summary>
        public void ShowFalseTakeButton(bool show)
        {
            FalseTakeButton.IsVisible = show;
            if (show)
            {
                // A star width gives the column a proportional share of the row again.
                FalseTakeColumn.Width = GridLength.Star;
                // Both images are the same art, and the button is left selected so it shows that
                // art.
                FalseTakeButton.SetImages(Graphics.Art.FALSE_TAKE, Graphics.Art.FALSE_TAKE);
                FalseTakeButton.SelectImage(true);
            }
            else
            {
                FalseTakeColumn.Width = 0;
            }

        }

    }
}
