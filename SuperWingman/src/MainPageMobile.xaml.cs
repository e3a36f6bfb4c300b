/*
 * Hosts the mobile main screen: it builds the view models and views for channels, buses, take
 * list, reports, preferences and connection, connects their events to the device models and the
 * MIDI controller, and layers every page in the TabContent layout. A page is shown by raising it
 * over the others, not by swapping children. Navigation goes through SetBottomContent, which sets
 * the meter group the controller streams, the bank shown by the channel views and the channel
 * settings view, which view receives meter updates, and which nav button is highlighted, and only
 * then records the new tab. Overlays (connection dialog, password prompt, busy modal, channel and
 * bus settings, file transfer) are raised on top and set _navBarDisabled or _isSettingsDisplayed,
 * which SetBottomContent and the nav handlers read. Connection, model and firmware-support events
 * decide which channel pages can be reached and send the user back to the first bank when the
 * current one is no longer valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperWingman.Graphics;
using SuperWingman.CustomControls;
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Models.Connection;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.Models.Timecode;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.TransportModel;
using SuperWingman.MidiCommunication;
using static SuperWingman.MidiCommunication.TelneMex;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using SuperWingman.Views;
using SuperWingman.Views.Buses;
using SuperWingman.Views.ChannelSettings;
using SuperWingman.Views.Connection;
using SuperWingman.Views.FileTransfer;
using SuperWingman.Views.Meters;
using SuperWingman.Views.PrefsView;
using SuperWingman.Views.RemotePassword;
using SuperWingman.Views.ReportsView;
using SuperWingman.Views.TakeListView;
using SuperWingman.Views.TranportControls;
using SuperWingman.Views.MetaDataBar;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using ConnectionFailureReason = SuperWingman.MidiCommunication.ConnectionFailureReason;

namespace SuperWingman
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageMobile : ContentPage
    {
        /// <summary>
        /// True while the connection dialog is raised. ShowConnectionDialog and
        /// HideConnectionDialog check it, so a second show or hide does nothing, and the back
        /// button reads it to decide whether there is a dialog to close.
        /// </summary>
        public bool ShowingConnectionDialog { get; private set; }

        /// <summary>
        /// Controller that streams meters for whichever MeterGroup is assigned to it. Its alert,
        /// hide-alert and file-transfer-mode events are subscribed in the constructor.
        /// </summary>
        private readonly MidiController _MidiController;
        private readonly MetaDataBarViewModel _MetaDataBarViewModel;
        private readonly PowerViewModel _batteryViewModel;
        private readonly TakeListViewModel _TakeListViewModel;
        private readonly TransportViewModel _TransportViewModel;
        private readonly ConnectionViewModel _ConnectionViewModel;
        private readonly ChannelsViewModel _ChannelsViewModel;
        private readonly ConnectionDialogViewModel _ConnectionDialogViewModel;
        private readonly PasswordViewModel _PasswordViewModel;
        /// <summary>
        /// Holds the preferences page itself. It is also the store of the fader, bus fader, output
        /// fader and arm settings that this class reads whenever fader usability or arm enables are
        /// applied.
        /// </summary>
        private readonly PrefsViewMobile _PreferencesViewModel;
        private readonly IChannelSettingsModel _SettingsModel;
        private readonly BusesViewModel _busesViewModel;
        private readonly IAlertService _alerts;
        /// <summary>
        /// True while channel settings, bus settings or the file transfer screen covers the tabs.
        /// SetBottomContent uses it to hand meters back and lower the channel settings view, and
        /// the 1-8 and 1-16 nav buttons use it to return to the bank that was open before the
        /// overlay.
        /// </summary>
        private bool _isSettingsDisplayed;
        private ChannelsView1_8Mobile _eightChannelView;
        private ChannelsView1_16Mobile _sixteenChannelView;
        private BusesViewMobile _busView;
        /// <summary>
        /// Position in the 8-channel swipe sequence. SetBottomContent resets it to 1 for Tabs._1_8,
        /// and the swipe handlers move it one step at a time: 1 to 2 to 3 to 4 on Scorpio, for
        /// example.
        /// </summary>
        private int _channel8PageIndex;
        /// <summary>
        /// Position in the 16-channel swipe sequence: 1 for Tabs._1_16, 2 for the second 16-channel
        /// page. SetBottomContent resets it to 1 for Tabs._1_16.
        /// </summary>
        private int _channel16PageIndex;
        /// <summary>
        /// 1 while buses are shown and 2 while outputs are shown. It is moved by the bus swipe
        /// handlers and reset to 1 when the Buses tab is selected.
        /// </summary>
        private int _busOutputIndex;
        /// <summary>
        /// The one channel settings view shared by the 8-channel and 16-channel strips.
        /// SetBottomContent keeps its Bank and Showing16Channels in step with the bank on screen,
        /// so that settings opened from a strip address the right channel.
        /// </summary>
        private ChannelSettingsMobile cs;
        private BusSettingsMobile _busSettings;
        /// <summary>
        /// File transfer screen. It is raised over everything, with the nav bar and transport bar
        /// hidden, while the controller reports file transfer mode.
        /// </summary>
        private FileTransfer ftv;
        /// <summary>
        /// Delegate field that the constructor combines with the transport and take list view
        /// models' OnTabSelected handlers. SetBottomContent invokes it after every completed switch
        /// with the requested tab.
        /// </summary>
        private readonly EventHandler<NewTabSelectedArgs> NewTabSelected;

        /// <summary>
        /// Maps tabs to the views stacked in TabContent. Buses and Outputs share one bus view, and
        /// the extra bank tabs (_9_16, _5_12, _17_32 and so on) have no entry: SetBottomContent
        /// shows them by re-banking the _1_8 or _1_16 view.
        /// </summary>
        private readonly Dictionary<Tabs, ContentView> _pages;
        /// <summary>
        /// Nav buttons whose selected or unselected image SetBottomContent updates. There is no
        /// entry for the secondary bank tabs or for Outputs.
        /// </summary>
        private readonly Dictionary<Tabs, ImgButton> _btnImages;
        /// <summary>
        /// Set while the connection dialog, password prompt or busy modal is raised.
        /// SetBottomContent returns at once while it is set unless force is passed.
        /// </summary>
        public bool _navBarDisabled;
        /// <summary>
        /// Set by EnableVersion7UI from the connection's version 7 feature flag. Channel settings
        /// only open, and fader preference changes are only applied, while it is true.
        /// </summary>
        private bool FW7Supported;
        private bool _ShowingPassword;
        private bool _ShowingBusy;
        private bool _showingFileTransferScreen = false;

        /// <summary>
        /// The _pages key of the view last raised. For bank tabs this is the host view, for example
        /// Tabs._1_8 while bank _17_24 is shown.
        /// </summary>
        private Tabs _currentTabDisplayed = Tabs.None;
        /// <summary>
        /// The content that was showing before an overlay (channel settings, bus settings, file
        /// transfer) opened. Closing the overlay navigates back to it.
        /// </summary>
        private Tabs _previousContentDisplayed = Tabs.None;
        /// <summary>
        /// The logical tab last selected, including bank tabs and ChannelSettings or BusSettings.
        /// SetBottomContent compares a new request against it to decide whether banks and track
        /// names need refreshing.
        /// </summary>
        private Tabs _currentContentDisplayed = Tabs.None;
        /// <summary>
        /// Content remembered when Prefs, TakeList or Reports is opened. The next bank selection
        /// copies it back into _currentContentDisplayed and clears it, so that bank's comparison
        /// runs against the bank that was last on screen rather than the non-meter tab.
        /// </summary>
        private Tabs _lastBank = Tabs.None;

        /// <summary>
        /// Written with the connection's device model each time OnModelChanged runs.
        /// </summary>
        private ModelID _previousModel = ModelID.Unknown;
        /// <summary>
        /// Device model that selects which swipe sequence applies. It is set in
        /// UpdateNavBarForModel whenever the connection reports a model change.
        /// </summary>
        private ModelID deviceModelForSwipe;
        /// <summary>
        /// Meter group that ShowBusSettings saves before switching meters to the bus or output
        /// group, so HideBusSettings can restore it.
        /// </summary>
        private MeterGroup _previousMeterGroup;

        /// <summary>
        /// Builds and connects the whole screen. The views have to exist before _pages is filled,
        /// and _pages, cs and _busView have to exist before the first SetBottomContent and
        /// EnableVersion7UI calls, which index into them.
        /// </summary>
        public MainPageMobile(
            ITakeListModel tlm,
            ITimecodeModel tcm,
            ITransportModel tpm,
            IConnectionModel con,
            IChannelSettingsModel setM,
            IUnitSettingsModel usm,
            ISoundReportModel srm,
            MidiController controller,
            LinkedStateManager linkedStateManager
        )
        {
            // Named XAML elements such as TabContent, the nav buttons and TransportControlBar are
            // only assigned here, so every line below depends on this call running first.
            InitializeComponent();

            // On iOS, keeps the page content inside the safe area so the nav bar and transport bar
            // stay clear of the notch and the home indicator.
            On<iOS>().SetUseSafeArea(true);

            // Initialize the alert service
            _alerts = DependencyService.Get<IAlertService>();

            //images
            CH1_8_Nav.SetImages(Art._8chWhite, Art._8chGray);
            CH1_16_Nav.SetImages(Art._16chWhite, Art._16chGray);
            TakeList_Nav.SetImages(Art.TakeListWhite, Art.TakeListGray);
            Reports_Nav.SetImages(Art.ReportsWhite, Art.ReportsGray);
            Prefs_Nav.SetImages(Art.PrefsWhite, Art.PrefsGray);
            BusOutputNav.SetImages(Art.BusOutWhite, Art.BusOutGray);

            // Only these six buttons take part in highlighting. Bank tabs reached by swiping keep
            // the highlight of their parent button.
            _btnImages = new Dictionary<Tabs, ImgButton>() {
                {Tabs._1_8, CH1_8_Nav},
                {Tabs._1_16, CH1_16_Nav},
                {Tabs.TakeList, TakeList_Nav},
                {Tabs.Reports, Reports_Nav},
                {Tabs.Prefs, Prefs_Nav},
                {Tabs.Buses, BusOutputNav}
            };

            _SettingsModel = setM;
            _MidiController = controller;
            // Alerts and file-transfer mode changes can come from the controller at any time, so
            // they are routed to page-level handlers rather than to a particular tab.
            _MidiController.ShowAlert += DisplayAlertToUser;
            _MidiController.HideAlert += HideAlert;
            _MidiController.HandleFileTransferModeChangeEvent += ToggleFileTransferScreen;

            //connect viewmodel
            _ConnectionViewModel = new ConnectionViewModel(con);
            // Connection status, protocol version and device model changes drive nav bar
            // visibility, tab fallback and the swipe sequences.
            _ConnectionViewModel.ConnectionStatusChanged += OnConnectionStatusChanged;
            _ConnectionViewModel.ProtocolVersionChanged += OnProtocolVersionChanged;
            _ConnectionViewModel.DeviceModelUpdated += OnModelChanged;
            // Failed connection attempts are reported as an alert chosen by the failure reason.
            controller.ConnectionFailed += OnConnectionFailed;

            //transport viewmodel
            _TransportViewModel = new TransportViewModel(tpm);
            // Two-way link: the device's transport state updates the bar, and presses on the bar
            // go to the transport view model.
            _TransportViewModel.TransportStateUpdated += TransportControlBar.UpdateTransportState;
            TransportControlBar.TransportButtonAction += _TransportViewModel.OnTransportChangedFromApp;

            // Arm lock and mute lock toggles on the transport bar are pushed to the channel and
            // bus views by OnArmok and OnMuteLock.
            TransportControlBar.UpdateArmok += OnArmok;
            TransportControlBar.UpdateMuteLock += OnMuteLock;
            // The transport view model is told about each completed tab switch through
            // NewTabSelected.
            NewTabSelected += _TransportViewModel.OnTabSelected;

            //Prefs
            _PreferencesViewModel = new PrefsViewMobile(
                setM,
                _ConnectionViewModel,
                tpm,
                controller
            );
            // Preference toggles for channel, bus and output faders. Their handlers only apply the
            // change while FW7Supported is true.
            _PreferencesViewModel.FaderButtonPressed         += ChangeFaderVisibility;
            _PreferencesViewModel.BusFaderButtonPressed      += ChangeBusFaderVisibility;
            _PreferencesViewModel.OutputFaderButtonPressed   += ChangeOutputFaderVisibility;
            // The preferences page can also change the arm lock and the transport lock, using the
            // same handlers as the transport bar.
            _PreferencesViewModel.UpdateArmok += OnArmok;
            _PreferencesViewModel.UpdateTranok += OnTranok;
            
            //ControlBar viewmodels
            _MetaDataBarViewModel = new MetaDataBarViewModel(tlm, tcm, tpm, usm, con, ControlBar);

            // The metadata bar displays through this view model, and the transport bar keeps a
            // reference to the bar itself.
            ControlBar.ViewModel = _MetaDataBarViewModel;
            TransportControlBar.MetaDataBar = ControlBar;

            _batteryViewModel = new PowerViewModel(usm);
            ControlBar.BatteryViewModel = _batteryViewModel;

            //channels viewmodel
            _ChannelsViewModel = new ChannelsViewModel(
                controller, 
                setM, 
                tlm,
                con, 
                usm,
                linkedStateManager);
            // The linked-state manager holds the channels view model so it can resolve linked
            // channel pairs. ShowNEWChannelSettings and ShowChannelSettings query its Instance for
            // solo and link state.
            linkedStateManager.ChannelsViewModel = _ChannelsViewModel;

            // The connect button goes straight to the channels view model. Its image follows the
            // status in OnConnectionStatusChanged.
            ConnectButton.ButtonReleased += _ChannelsViewModel.OnConnectionButton;
            _eightChannelView = new ChannelsView1_8Mobile(
                _ChannelsViewModel,
                _ConnectionViewModel.ConnectionStatus,
                setM
            ) { BindingContext = _ChannelsViewModel };

            // Second channel layout with sixteen strips. It is built with the same channels view
            // model and settings model as the eight-strip view.
            _sixteenChannelView = new ChannelsView1_16Mobile(
                _ChannelsViewModel,
                _ConnectionViewModel.ConnectionStatus,
                setM
            ) { BindingContext = _ConnectionViewModel };

            // Starting fader usability and arm enables come from the stored preferences. The end
            // of the constructor applies the fader preferences again after EnableVersion7UI has
            // run.
            _eightChannelView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _eightChannelView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            _sixteenChannelView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _eightChannelView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            // User edits on the strips go to the channel settings model as change requests. What
            // the device actually applied comes back through the ChannelsViewModel events below.
            _eightChannelView.ChannelMuteUpdated += setM.MuteStatusChangeRequest;
            _eightChannelView.ChannelArmUpdated += setM.ArmStatusChangeRequest;
            _eightChannelView.ChannelFaderUpdated += setM.FaderLevelChangeRequest;

            // Strip gestures: opening and closing channel settings, swiping between banks, the
            // can't-arm alert, and opening bus settings from strips that represent buses or
            // outputs.
            _eightChannelView.ShowSettings += ShowChannelSettings;
            _eightChannelView.HideSettings += HideChannelSettings;
            _eightChannelView.ChannelSwipedDown += Ch1_8_ChannelSwipedDown;
            _eightChannelView.ChannelSwipedUp += Ch1_8_ChannelSwipedUp;
            _eightChannelView.ShowCantArmAlert += OnShowCantArmAlert;
            _eightChannelView.ShowBusSettings += ShowBusSettings;
            // The 16-channel view forwards the same requests and gestures as the 8-channel view,
            // with its own swipe handlers.
            _sixteenChannelView.ChannelMuteUpdated += setM.MuteStatusChangeRequest;
            _sixteenChannelView.ChannelArmUpdated += setM.ArmStatusChangeRequest;
            _sixteenChannelView.ChannelFaderUpdated += setM.FaderLevelChangeRequest;

            _sixteenChannelView.ShowSettings += ShowChannelSettings;
            _sixteenChannelView.HideSettings += HideChannelSettings;
            _sixteenChannelView.ChannelSwipedDown += Ch1_16_ChannelSwipedDown;
            _sixteenChannelView.ChannelSwipedUp += Ch1_16_ChannelSwipedUp;
            _sixteenChannelView.ShowCantArmAlert += OnShowCantArmAlert;
            _sixteenChannelView.ShowBusSettings += ShowBusSettings;
            
            // Device-side changes fan out to both channel views. Because both are kept current,
            // whichever view is raised next needs no refresh.
            _ChannelsViewModel.SoloChanged += _eightChannelView.UpdateChannelSolo;
            _ChannelsViewModel.ArmChanged += _eightChannelView.UpdateChannelArm;
            _ChannelsViewModel.RecordableChanged += _eightChannelView.UpdateRecordable;
            _ChannelsViewModel.MuteChanged += _eightChannelView.UpdateChannelMute;
            _ChannelsViewModel.OnOffChanged += _eightChannelView.UpdateChannelOnOff;
            _ChannelsViewModel.FaderChanged += _eightChannelView.UpdateFaderFromDevice;

            _ChannelsViewModel.SoloChanged += _sixteenChannelView.UpdateChannelSolo;
            _ChannelsViewModel.ArmChanged += _sixteenChannelView.UpdateChannelArm;
            _ChannelsViewModel.RecordableChanged += _sixteenChannelView.UpdateRecordable;
            _ChannelsViewModel.MuteChanged += _sixteenChannelView.UpdateChannelMute;
            _ChannelsViewModel.OnOffChanged += _sixteenChannelView.UpdateChannelOnOff;
            _ChannelsViewModel.FaderChanged += _sixteenChannelView.UpdateFaderFromDevice;

            // Channel name changes from the take list model go to both channel views here, and to
            // the take list page and channel settings view further down.
            tlm.ChannelNameChanged += _eightChannelView.UpdateChannelName;
            tlm.ChannelNameChanged += _sixteenChannelView.UpdateChannelName;

            //TakeList initalization
            _TakeListViewModel = new TakeListViewModel(tlm, con, tpm);

            // Playing the selected take from the transport bar is handled by the take list view
            // model.
            _TransportViewModel.PlaySelectedTake += _TakeListViewModel.OnPlaySelectedTake;
            NewTabSelected += _TakeListViewModel.OnTabSelected;

            // Take list page, built before its events are connected, because the take list view
            // model's device events are routed to methods on this page.
            var takelist = new TakeListPageMobile(_TakeListViewModel) {BindingContext = _TakeListViewModel};

            _TakeListViewModel.TakeListChangedByDevice += takelist.OnTakeListChanged;
            _TakeListViewModel.TakeParameterUpdatedByDevice += takelist.OnTakeParameterUpdated;

            // Selecting a take, opening its info and choosing it for playback all go through the
            // same OnNewTakeSelected handler.
            takelist.SelectedTakeParameterChanged += _TakeListViewModel.OnSelectedTakeUpdated;
            takelist.NewTakeSelected += _TakeListViewModel.OnNewTakeSelected;
            takelist.NewTakeInfoSelected += _TakeListViewModel.OnNewTakeSelected;
            takelist.NewTakePlaySelected += _TakeListViewModel.OnNewTakeSelected;
            // Track names edited in the take list are sent to the take list model as rename
            // requests.
            takelist.TrackNameUpdated += tlm.ChannelNameUpdateRequest;

            tlm.ChannelNameChanged += takelist.UpdateChannelName;
            TransportControlBar.TakePage = takelist;
            // The transport bar's false take action is sent straight to the controller.
            TransportControlBar.DoFalseTake += controller.DoFalseTake;
            // The take list also follows the transport state, next to the transport bar.
            _TransportViewModel.TransportStateUpdated += _TakeListViewModel.UpdateTransportState;

            var reports = new ReportsTabMobile(srm, tpm);
            // Report generation shows the busy modal until it completes, and report problems are
            // shown through the common alert path.
            srm.GeneratingReport += ShowBusyModal;
            srm.GenerationComplete += HideBusyModal;
            srm.SendUIAlert += DisplayAlertToUser;

            //connectdialog
            _ConnectionDialogViewModel = new ConnectionDialogViewModel(con);
            // The connection dialog view model asks for the device list to be shown or hidden, and
            // cancelling the list also hides the dialog.
            _ConnectionDialogViewModel.ShowDeviceList += OnShowDeviceList;
            _ConnectionDialogViewModel.HideDeviceList += OnHideDeviceList;
            var connection = new ConnectionDialog(_ConnectionDialogViewModel);
            connection.DeviceListCancel += OnHideDeviceList;


            //passwordprompt
            _PasswordViewModel = new PasswordViewModel(con);
            // The connection model decides when the password prompt appears and disappears.
            con.ShowPasswordScreen += OnShowPassword;
            con.HidePasswordScreen += OnHidePassword;
            var password = new PasswordPrompt(_PasswordViewModel);

            // From a bank outside the 8-channel set, this goes to bank 1-8. From an 8-channel bank
            // it returns to that same bank while a settings overlay is up, and otherwise resets to
            // 1-8. Example: settings opened from _9_16 leave _previousContentDisplayed at _9_16
            // and _isSettingsDisplayed true, so pressing 1-8 re-shows _9_16, and SetBottomContent
            // lowers the settings view.
            CH1_8_Nav.ButtonReleased += (sender,args) => {
                if (
                    _previousContentDisplayed != Tabs._1_8 
                    && _previousContentDisplayed != Tabs._9_16 
                    && _previousContentDisplayed != Tabs._17_24
                    && _previousContentDisplayed != Tabs._25_32
                    && _previousContentDisplayed != Tabs._5_12
                    && _previousContentDisplayed != Tabs._13_20
                    )
                    SetBottomContent(Tabs._1_8);
                else{
                    if(_isSettingsDisplayed)
                        SetBottomContent(_previousContentDisplayed);
                    else
                        SetBottomContent(Tabs._1_8);
                }
            };
            // The same rule for the 16-channel set: return to _1_16, _17_32 or _5_20 while a
            // settings overlay is up, and otherwise start again at 1-16.
            CH1_16_Nav.ButtonReleased += (sender,args) => {
                if(_previousContentDisplayed != Tabs._1_16 && _previousContentDisplayed != Tabs._17_32 && _previousContentDisplayed != Tabs._5_20)
                    SetBottomContent(Tabs._1_16);
                else{
                    if(_isSettingsDisplayed)
                        SetBottomContent(_previousContentDisplayed);
                    else
                        SetBottomContent(Tabs._1_16);
                }
            };

            // The other tabs go straight to SetBottomContent. TakeList and Reports can be refused
            // there if the protocol version is too low.
            TakeList_Nav.ButtonReleased += (sender,args) => SetBottomContent(Tabs.TakeList);
            Reports_Nav.ButtonReleased += (sender,args) => SetBottomContent(Tabs.Reports);
            Prefs_Nav.ButtonReleased += (sender,args) => SetBottomContent(Tabs.Prefs);
            BusOutputNav.ButtonReleased += (sender,args) => SetBottomContent(Tabs.Buses);

            //channel settings
            cs = new ChannelSettingsMobile(
                _ChannelsViewModel,
                _ConnectionViewModel.ConnectionButtonPressed,
                _ConnectionViewModel.ConnectionStatus,
                setM,
                controller
            ) { BindingContext = _ChannelsViewModel };

            // File transfer screen, given the connection button action and status so it can show
            // the connection state while it covers the page.
            ftv = new FileTransfer(
                _ConnectionViewModel.ConnectionButtonPressed,
                _ConnectionViewModel.ConnectionStatus,
                controller
            ) { BindingContext = _ChannelsViewModel };

            // Edits made in the channel settings view go to the models as change requests, the
            // same as edits on the strips.
            cs.MuteStatusChangedFromApp += setM.MuteStatusChangeRequest;
            cs.ArmStatusChangedFromApp += setM.ArmStatusChangeRequest;
            cs.ChannelNameChanged += tlm.ChannelNameUpdateRequest;

            cs.ChannelFaderUpdated += setM.FaderLevelChangeRequest;
            cs.ChannelTrimUpdated += setM.TrimLevelChangeRequest;
            cs.ChannelPanUpdated += setM.PanLevelChangeRequest;

            cs.SoloChangedFromApp += setM.SoloStatusChangeRequest;

            // Moving to another channel while settings is open goes through
            // ShowNEWChannelSettings, which moves the auto solo from the old channel to the new
            // one.
            cs.SwitchChannelShowing += ShowNEWChannelSettings;
            cs.HideSettings += HideChannelSettings;
            cs.ShowCantArmAlert += OnShowCantArmAlert;
            cs.NotifyChannelSourceRestricted += OnChannelSourceRestricted;

            // Device-side changes also reach the settings view, including link type, trim and pan,
            // which the strips do not show.
            _ChannelsViewModel.SoloChanged += cs.UpdateChannelSolo;
            _ChannelsViewModel.ArmChanged += cs.UpdateChannelArm;
            _ChannelsViewModel.RecordableChanged += cs.UpdateRecordableChanged;
            _ChannelsViewModel.MuteChanged += cs.UpdateChannelMute;
            _ChannelsViewModel.OnOffChanged += cs.UpdateChannelOnOff;
            _ChannelsViewModel.LinkTypeChanged += cs.UpdateLinkType;
            _ChannelsViewModel.TrimChanged += cs.UpdateTrim;
            _ChannelsViewModel.PanChanged += cs.UpdatePan;
            _ChannelsViewModel.FaderChanged += cs.UpdateFader;

            tlm.ChannelNameChanged += cs.UpdateChannelName;

            //setup buses
            _busesViewModel = new BusesViewModel(controller, con, setM, usm, linkedStateManager);
            // The linked-state manager also holds the buses view model so bus link state can be
            // resolved.
            linkedStateManager.BusesViewModel = _busesViewModel;
            _busView = new BusesViewMobile(
                _busesViewModel,
                _ConnectionViewModel.ConnectionStatus
            ) { BindingContext = _busesViewModel };

            // Swiping on the bus view switches between buses and outputs. Tapping a strip opens
            // bus settings through ShowBusSettings.
            _busView.ChannelSwipedDown += BusOutputSwipedDown;
            _busView.ChannelSwipedUp   += BusOutputSwipedUp;
            _busView.ShowCantArmAlert  += OnShowCantArmAlert;
            _busView.ShowBusSettings   += ShowBusSettings;
            // Starting bus and output fader usability and arm enables come from the stored
            // preferences.
            _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
            _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
            _busView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            // In bus settings, moving to another bus goes through ShowNEWBusSettings, and fader
            // moves are sent as fader change requests.
            _busSettings = new BusSettingsMobile(_busesViewModel);
            _busSettings.ShowBusSettings += ShowNEWBusSettings;
            _busSettings.ChannelFaderUpdated += setM.FaderLevelChangeRequest;
            _busSettings.ShowCantArmAlert += OnShowCantArmAlert;

            // Tabs.Buses and Tabs.Outputs map to the same bus view, which ConfigureBusOutputView
            // switches between its two layouts.
            _pages = new Dictionary<Tabs, ContentView>()
            {
                {Tabs._1_8, _eightChannelView},
                {Tabs._1_16, _sixteenChannelView},
                {Tabs._1_32, new Channels1_32()},
                {Tabs.Prefs, _PreferencesViewModel},
                {Tabs.Reports, reports},
                {Tabs.TakeList, takelist},
                {Tabs.Busy, new BusyModal()},
                {Tabs.Connection, connection},
                {Tabs.Password, password},
                {Tabs.ChannelSettings, cs},
                {Tabs.FileTransfer, ftv },
                {Tabs.Buses, _busView },
                {Tabs.Outputs, _busView },
                {Tabs.BusSettings, _busSettings }
            };

            // Every page fills the whole TabContent area through proportional bounds, so the pages
            // overlap exactly and RaiseChild and LowerChild alone decide which one is visible.
            foreach (var p in _pages.Values)
            {
                AbsoluteLayout.SetLayoutBounds(p, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(p, AbsoluteLayoutFlags.All);
                TabContent.Children.Add(p);
            }

            // Shows bank 1-8 at start. _currentTabDisplayed is still None, so the 8-channel view
            // is raised and becomes the meter sink.
            SetBottomContent(Tabs._1_8);

            // With a Bluetooth connection type the device list opens at once. This closes the MIDI
            // ports and disables auto reconnect through ShowConnectionDialog.
            if(_ConnectionViewModel.ConnectionType == ConnectionType.Bluetooth){
                ShowConnectionDialog();
            }
            
            ( _pages[Tabs._1_8] as ChannelsView1_8Mobile ).UpdateArmEnables(_PreferencesViewModel.ArmokStatus());
            ( _pages[Tabs._1_16] as ChannelsView1_16Mobile ).UpdateArmEnables(_PreferencesViewModel.ArmokStatus());
            ( _pages[Tabs.Buses] as BusesViewMobile ).UpdateArmEnables(_PreferencesViewModel.ArmokStatus());

            // Applies the feature state of the connection as it is now, then follows later changes
            // through the event.
            EnableVersion7UI(con.ConnectionStatus, con.Version7FeaturesSupported);
            con.Version7FeaturesSupportChanged += OnVersion7SupportChanged;
            // The false take button follows the connection's support flag, both now and on later
            // changes.
            TransportControlBar.ShowFalseTakeButton(con.FalseTakeSupported);
            con.FalseTakeSupportChanged += OnFalseTakeSupportedChanged;

            // Applies the fader preferences once more after EnableVersion7UI, which may have set
            // channel faders to unusable.
            _eightChannelView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _sixteenChannelView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);

            _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
            _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
        }

        /// <summary>
        /// The dialog is built on the main thread because the event can arrive from elsewhere. If
        /// the restriction can be forced, OK repeats the source change with force set to true and
        /// Cancel does nothing. Otherwise only a plain alert is shown.
        /// </summary>
        private void OnChannelSourceRestricted(object sender, OnChannelSourceRestricted e)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                if(e.CanForce)
                    _alerts.ShowConfirmationDlg(
                        "Invalid Routing",
                        e.Message,
                        onOK: () => {
                            _ChannelsViewModel.SetSource((InputSource)e.Source,true);
                        },
                        onCancel: null
                    );
                else
                    DisplayAlertToUser(this, new AlertArgs("Invalid Routing",e.Message,"OK"));
            });
        }

        /// <summary>
        /// Shared by the channel views, the channel settings view, the bus view and bus settings.
        /// The alert is posted to the main thread.
        /// </summary>
        private void OnShowCantArmAlert(object sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                DisplayAlertToUser(this, new AlertArgs("Track(s) cannot be armed","Please check record media is available and that tracks are routed in 'Track to Media Routing' menu.","OK"));
            });
        }

        // 8-channel meter swipe navigation
        private void Ch1_8_ChannelSwipedUp(object sender, SwipedEventArgs e){
            // Moves one 8-channel page forward for the detected model. Scorpio steps through 1-8,
            // 9-16, 17-24 and 25-32. _833 has a second page (5-12) only with the extended channel
            // plugin. _888 goes 1-8 to 9-16, then to 13-20 only with the plugin. On the last page,
            // or with any other model, nothing happens.
            if(deviceModelForSwipe == ModelID.Scorpio){
                if(_channel8PageIndex == 1){
                    _channel8PageIndex = 2;
                    SetBottomContent(Tabs._9_16);
                }else if(_channel8PageIndex == 2){
                    _channel8PageIndex = 3;
                    SetBottomContent(Tabs._17_24);
                }else if(_channel8PageIndex == 3){
                    _channel8PageIndex = 4;
                    SetBottomContent(Tabs._25_32);
                }
            }else if(deviceModelForSwipe == ModelID._833){
                if(_TakeListViewModel.HasExtendedChannelPlugin && _channel8PageIndex == 1){
                    _channel8PageIndex = 2;
                    SetBottomContent(Tabs._5_12);
                }
            }else if(deviceModelForSwipe == ModelID._888){
                if(_channel8PageIndex == 1){
                    _channel8PageIndex = 2;
                    SetBottomContent(Tabs._9_16);
                }else if(_channel8PageIndex == 2 && _TakeListViewModel.HasExtendedChannelPlugin){
                    _channel8PageIndex = 3;
                    SetBottomContent(Tabs._13_20);
                }
            }
        }
        /// <summary>
        /// Reverses the swipe-up sequence one page at a time for the same models. From index 1
        /// nothing happens, and SetBottomContent(Tabs._1_8) resets the index to 1 as well.
        /// </summary>
        private void Ch1_8_ChannelSwipedDown(object sender, SwipedEventArgs e){
            if(deviceModelForSwipe == ModelID.Scorpio){
                if(_channel8PageIndex == 2){
                    _channel8PageIndex = 1;
                    SetBottomContent(Tabs._1_8);
                }else if(_channel8PageIndex == 3){
                    _channel8PageIndex = 2;
                    SetBottomContent(Tabs._9_16);
                }else if(_channel8PageIndex == 4){
                    _channel8PageIndex = 3;
                    SetBottomContent(Tabs._17_24);
                }
            }else if(deviceModelForSwipe == ModelID._833){
                if(_channel8PageIndex == 2){
                    _channel8PageIndex = 1;
                    SetBottomContent(Tabs._1_8);
                }
            }else if(deviceModelForSwipe == ModelID._888){
                if(_channel8PageIndex == 2){
                    _channel8PageIndex = 1;
                    SetBottomContent(Tabs._1_8);
                }else if(_channel8PageIndex == 3){
                    _channel8PageIndex = 2;
                    SetBottomContent(Tabs._9_16);
                }
            }
        }

        // 16-channel meter swipe navigation
        private void Ch1_16_ChannelSwipedUp(object sender, SwipedEventArgs e){
            // Scorpio's second 16-channel page is 17-32. On _888 it is 5-20, and only with the
            // extended channel plugin. _833 has no 16-channel page here because
            // UpdateNavBarForModel and EnableVersion7UI hide that tab for it.
            if(deviceModelForSwipe == ModelID.Scorpio){
                if(_channel16PageIndex == 1){
                    _channel16PageIndex = 2;
                    SetBottomContent(Tabs._17_32);
                }
            }else if(deviceModelForSwipe == ModelID._888){
                if(_TakeListViewModel.HasExtendedChannelPlugin && _channel16PageIndex == 1){
                    _channel16PageIndex = 2;
                    SetBottomContent(Tabs._5_20);
                }
            }
        }
        /// <summary>
        /// Returns from the second 16-channel page to 1-16. SetBottomContent also resets the index
        /// to 1 for that tab.
        /// </summary>
        private void Ch1_16_ChannelSwipedDown(object sender, SwipedEventArgs e){
            if(deviceModelForSwipe == ModelID.Scorpio){
                if(_channel16PageIndex == 2){
                    _channel16PageIndex = 1;
                    SetBottomContent(Tabs._1_16);
                }
            }else if(deviceModelForSwipe == ModelID._888){
                if(_channel16PageIndex == 2){
                    _channel16PageIndex = 1;
                    SetBottomContent(Tabs._1_16);
                }
            }
        }

        /// <summary>
        /// On _833 this returns at once. For that model the Buses tab uses
        /// MeterGroup.BusesOutputs833 instead of a separate outputs page.
        /// </summary>
        private void BusOutputSwipedUp(object sender, SwipedEventArgs e){
            if(deviceModelForSwipe == ModelID._833) return;

            if(_busOutputIndex == 1){
                _busOutputIndex = 2;
                SetBottomContent(Tabs.Outputs);
            }
        }

        /// <summary>
        /// Returns from outputs (index 2) to buses (index 1). Does nothing on _833 or when buses
        /// are already shown.
        /// </summary>
        private void BusOutputSwipedDown(object sender, SwipedEventArgs e){
            if(deviceModelForSwipe == ModelID._833) return;
            
            if(_busOutputIndex == 2){
                _busOutputIndex = 1;
                SetBottomContent(Tabs.Buses);
            }
        }

        /// <summary>
        /// Records the arm lock state in preferences, then pushes it to both channel views and the
        /// bus view. Called from both the transport bar and the preferences page.
        /// </summary>
        public void OnArmok(object sender, LockStatusArgs args)
        {
            _PreferencesViewModel.ArmEnabled = args.LockEnabled;
            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).UpdateArmEnables(args.LockEnabled);
            (_pages[Tabs._1_16] as ChannelsView1_16Mobile).UpdateArmEnables(args.LockEnabled);
            (_pages[Tabs.Buses] as BusesViewMobile).UpdateArmEnables(args.LockEnabled);
        }
        /// <summary>
        /// The transport bar enables or disables its own controls from the lock state.
        /// </summary>
        public void OnTranok(object sender, LockStatusArgs args)
        {
            TransportControlBar.ToggleEnabled(args);
        }

        /// <summary>
        /// Mute lock only reaches the two channel views. The bus view has no mute enables here.
        /// </summary>
        public void OnMuteLock(object sender, LockStatusArgs args)
        {
            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).UpdateMuteEnables(args.LockEnabled);
            (_pages[Tabs._1_16] as ChannelsView1_16Mobile).UpdateMuteEnables(args.LockEnabled);
        }

        /// <summary>
        /// Hide/show unsupported channel pages on the navbar.
        /// </summary>
        /// <param name="deviceModel">The device model detected.</param>
        private void UpdateNavBarForModel(ModelID deviceModel)
        {
            // Stored for the swipe handlers, which choose their page sequence from it.
            deviceModelForSwipe = deviceModel;
            switch(deviceModel){
                case ModelID.Scorpio:
                case ModelID._888:
                    break;
                case ModelID._833:
                    // The 1-16 button is disabled, hidden and its grid column collapsed to width
                    // 0, so the remaining buttons take up the row. Scorpio and _888 leave the
                    // button as it is, and EnableVersion7UI restores it later when appropriate.
                    CH1_16_Nav.IsEnabled = false;
                    CH1_16_Nav.IsVisible = false;
                    CH116_Col.Width = 0;
                    break;
            }
        }

        /// <summary>
        /// Central tab switch. The order matters: release any settings solo, configure meters and
        /// banks for the new tab, refresh banks if the content changed, hand meters back from an
        /// open settings view, raise the host view, update highlights, notify subscribers, and
        /// record the new state last, because the earlier steps compare against the previous state.
        /// </summary>
        private void SetBottomContent(Tabs newTab, bool force = false)
        {
            // Blocked while an overlay has the nav bar disabled. OnConnectionStatusChanged passes
            // force so the first bank can be set up just after connecting.
            if (_navBarDisabled && !force) return;

            // None is mapped to the first 8-channel bank, for example when returning to a
            // _previousContentDisplayed that was never set.
            if (newTab == Tabs.None) {
                newTab = Tabs._1_8;
            }

            // Leaving channel settings while it is displayed and the channels view model reports
            // soloing sends a solo change request for the channel shown in settings, so a solo
            // started there does not follow the user to the next tab.
            if (_currentContentDisplayed == Tabs.ChannelSettings)
            {
                if (_isSettingsDisplayed && _ChannelsViewModel.Soloing)
                {
                    _SettingsModel.SoloStatusChangeRequest(this, 
                        new ChannelEventArg(
                            MidiBankHelper.ToMidiBankChannel_ch(_ChannelsViewModel.Channel),
                            SignalType.Channel_asMIDIBank,
                            true,
                            0,
                            0,
                            false
                        )
                    );
                }
            }
            else if (_currentContentDisplayed == Tabs.BusSettings)
            {
                // The same for bus settings, but only for buses, not outputs, and only if the
                // current bus reports solo, in which case its solo is toggled.
                if (!_busSettings.IsOutput && _isSettingsDisplayed && _busesViewModel.GetSolo(_busesViewModel.CurrentChannel))
                {
                    _busesViewModel.ToggleBusSolo(_busesViewModel.CurrentChannel, true);
                }
            }

            // displayTab is the _pages key of the view to raise. Bank cases point it at the
            // 8-channel or 16-channel host view, and other tabs keep their own key.
            Tabs displayTab = newTab;
            bool showMeters = false;

            // Each meter case puts MidiBankHelper in channel or bus mode, sets the channel
            // settings bank to match, and selects the MeterGroup the controller should stream for
            // the visible strips.
            switch (newTab)
            {
                // Leaves the meters and the channel view model's meter sink empty and returns
                // before any view is raised or state recorded.
                case Tabs.None:
                    MidiBankHelper.InitForChMode();
                    cs.Showing16Channels = false;
                    _MidiController.MeterGroup = MeterGroup.None;
                    _ChannelsViewModel.MeterUpdateSink = null;
                    return;

                // Resets the 8-channel swipe index, so swiping starts again from the first page.
                case Tabs._1_8:
                    MidiBankHelper.InitForChMode();
                    _channel8PageIndex = 1;
                    cs.Showing16Channels = false;
                    cs.Bank = EightSeriesChannelBanks._1;
                    _MidiController.MeterGroup = MeterGroup.Chan1_8;

                    // Coming back from Prefs, TakeList or Reports: the bank that was showing
                    // before them becomes _currentContentDisplayed for the comparison below, and
                    // _lastBank is cleared.
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks._1);
                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetTrackNames(_ChannelsViewModel.NextTake);
                    displayTab = Tabs._1_8;
                    showMeters = true;
                    break;
                // The two plugin banks share one case. _5_12 uses bank Plugin833 and meter group
                // Chan5_12, and _13_20 uses Plugin888 and Chan13_20. Both are drawn in the
                // 8-channel view.
                case Tabs._5_12:
                case Tabs._13_20:
                    MidiBankHelper.InitForChMode();
                    EightSeriesChannelBanks eBank = (newTab == Tabs._5_12? EightSeriesChannelBanks.Plugin833 : EightSeriesChannelBanks.Plugin888);
                    MeterGroup meterGroup = (newTab == Tabs._5_12? MeterGroup.Chan5_12 : MeterGroup.Chan13_20);
                    cs.Showing16Channels = false;
                    cs.Bank = eBank;
                    _MidiController.MeterGroup = meterGroup;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(eBank);
                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetTrackNames(_ChannelsViewModel.NextTake);
                    displayTab = Tabs._1_8;
                    showMeters = true;
                    break;

                // Second 8-channel bank, also drawn by re-banking the 8-channel view.
                case Tabs._9_16:
                    MidiBankHelper.InitForChMode();
                    cs.Showing16Channels = false;
                    cs.Bank = EightSeriesChannelBanks._2;
                    _MidiController.MeterGroup = MeterGroup.Chan9_16;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks._2);
                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetTrackNames(_ChannelsViewModel.NextTake);
                    displayTab = Tabs._1_8;
                    showMeters = true;
                    break;

                // The 8-channel view is not re-banked inside this case. The second switch below
                // sets bank _3 when newTab differs from _currentContentDisplayed.
                case Tabs._17_24:
                    MidiBankHelper.InitForChMode();
                    cs.Showing16Channels = false;
                    cs.Bank = EightSeriesChannelBanks._3;
                    _MidiController.MeterGroup = MeterGroup.Chan17_24;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    displayTab = Tabs._1_8;
                    showMeters = true;
                    break;

                // Fourth 8-channel bank. As with _17_24, the view's bank is set in the second
                // switch below.
                case Tabs._25_32:
                    MidiBankHelper.InitForChMode();
                    cs.Showing16Channels = false;
                    cs.Bank = EightSeriesChannelBanks._4;
                    _MidiController.MeterGroup = MeterGroup.Chan25_32;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    displayTab = Tabs._1_8;
                    showMeters = true;
                    break;

                // Resets the 16-channel swipe index and tells the channel settings view that its
                // channel came from the 16-strip layout.
                case Tabs._1_16:
                    MidiBankHelper.InitForChMode();
                    _channel16PageIndex = 1;
                    cs.Showing16Channels = true;
                    cs.Bank = EightSeriesChannelBanks._1;
                    _MidiController.MeterGroup = MeterGroup.Chan1_16;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).SetCurrentBank(EightSeriesChannelBanks._1);
                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).SetTrackNames(_ChannelsViewModel.NextTake);

                    showMeters = true;
                    displayTab = Tabs._1_16;
                    break;

                // Second 16-channel bank, drawn by re-banking the 16-channel view with bank _2.
                case Tabs._17_32:
                    MidiBankHelper.InitForChMode();
                    cs.Showing16Channels = true;
                    cs.Bank = EightSeriesChannelBanks._2;
                    _MidiController.MeterGroup = MeterGroup.Chan17_32;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).SetCurrentBank(EightSeriesChannelBanks._2);
                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).SetTrackNames(_ChannelsViewModel.NextTake);

                    displayTab = Tabs._1_16;
                    showMeters = true;
                    break;

                // Plugin page for the 16-channel layout, using bank Plugin888 and meter group
                // Chan5_20.
                case Tabs._5_20:
                    MidiBankHelper.InitForChMode();
                    cs.Showing16Channels = true;
                    cs.Bank = EightSeriesChannelBanks.Plugin888;
                    _MidiController.MeterGroup = MeterGroup.Chan5_20;

                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }

                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).SetCurrentBank(EightSeriesChannelBanks.Plugin888);
                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).SetTrackNames(_ChannelsViewModel.NextTake);

                    displayTab = Tabs._1_16;
                    showMeters = true;
                    break;

                // 32-channel view. Meters are streamed, but showMeters stays false, so the bank
                // refresh below is skipped.
                case Tabs._1_32:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan1_32;
                    break;

                // Puts MidiBankHelper in bus mode and selects the returns meter group.
                case Tabs.Returns:
                    MidiBankHelper.InitForBusMode();
                    _MidiController.MeterGroup = MeterGroup.Returns;
                    break;

                // On _833 buses and outputs share the BusesOutputs833 meter group. The bus view is
                // switched to its bus layout and its faders follow the bus view's own toggle.
                case Tabs.Buses:
                    MidiBankHelper.InitForBusMode();
                    _busOutputIndex = 1;
                    _MidiController.MeterGroup = _ConnectionViewModel.DeviceModel == ModelID._833? MeterGroup.BusesOutputs833 : MeterGroup.Buses;
                    _busView.ConfigureBusOutputView(BusesViewType.Bus);
                    _busView.SetBusFadersUsable(_busView.BusFadersToggled);
                    displayTab = Tabs.Buses;
                    showMeters = true;
                    break;

                // The shared bus view switches to its output layout. displayTab becomes Outputs,
                // whose _pages entry is that same view.
                case Tabs.Outputs:
                    MidiBankHelper.InitForBusMode();
                    _MidiController.MeterGroup = MeterGroup.Outputs;
                    _busView.ConfigureBusOutputView(BusesViewType.Output);
                    _busView.SetOutputFadersUsable(_busView.OutputFadersToggled);
                    displayTab = Tabs.Outputs;
                    showMeters = true;
                    break;

                // No meters while preferences are shown. The current content is kept in _lastBank
                // so the next bank selection compares against it.
                case Tabs.Prefs:
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    break;

                // Needs protocol version 1 or higher, otherwise the method returns with nothing
                // switched. The page reloads its list each time it is opened.
                case Tabs.TakeList:
                    if (_ConnectionViewModel.ProtocolVersion < 1) return;
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    (_pages[Tabs.TakeList] as TakeListPageMobile ).DisplayTakeList();
                    break;

                // Needs protocol version 2 or higher, otherwise nothing is switched.
                case Tabs.Reports:
                    if (_ConnectionViewModel.ProtocolVersion < 2) return;
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    break;
            }

            // Runs only when the content actually changes. It refreshes track names in the
            // 8-channel view and puts that view on the bank that matches newTab. Example: leaving
            // _9_16 for Prefs and then choosing _1_8 restores _currentContentDisplayed to _9_16,
            // so this block runs and sees the bank already set to _1. The 16-channel tabs _1_16
            // and _17_32 fall through the inner switch without changes.
            if (showMeters && newTab != _currentContentDisplayed) {
                (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetTrackNames(_ChannelsViewModel.NextTake);

                switch (newTab)
                {
                    case Tabs._1_8:
                        if ((_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank != EightSeriesChannelBanks._1)
                            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks._1);
                        break;
                    case Tabs._5_12:
                        if ((_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank != EightSeriesChannelBanks.Plugin833)
                            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks.Plugin833);
                        break;
                    case Tabs._9_16:
                        if ((_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank != EightSeriesChannelBanks._2)
                            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks._2);
                        break;
                    case Tabs._17_24:
                        if ((_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank != EightSeriesChannelBanks._3)
                            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks._3);
                        break;
                    case Tabs._25_32:
                        if ((_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank != EightSeriesChannelBanks._4)
                            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks._4);
                        break;
                    case Tabs._13_20:
                    case Tabs._5_20:
                        if ((_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank != EightSeriesChannelBanks.Plugin888)
                            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).SetCurrentBank(EightSeriesChannelBanks.Plugin888);
                        break;
                }
            }

            // Closing an overlay by navigating: the raised view takes the channel meters back, and
            // the channel settings view is lowered. The null sender keeps HideChannelSettings from
            // calling back into this method.
            if (_isSettingsDisplayed)
            {
                _ChannelsViewModel.MeterUpdateSink = _pages[displayTab] as IMeterUpdateSink;
                HideChannelSettings(null, newTab);
            }

            // The view is only raised when the host changes. Example: _1_8 to _9_16 keeps
            // displayTab at _1_8, so only the bank changes. Bus and output tabs feed the buses
            // view model's meter sink, and other tabs feed the channels view model's.
            if (_currentTabDisplayed != displayTab)
            {
                if (newTab == Tabs.Buses || newTab == Tabs.Outputs)
                    _busesViewModel.MeterUpdateSink = _pages[displayTab] as IMeterUpdateSink;
                else
                    _ChannelsViewModel.MeterUpdateSink = _pages[displayTab] as IMeterUpdateSink;
                
                TabContent.RaiseChild(_pages[displayTab]);
            }

            // Highlights the button for newTab and clears the others. For secondary banks and
            // Outputs every button is skipped, so the parent button stays highlighted from when
            // its first page was selected.
            foreach(KeyValuePair<Tabs, ImgButton> i in _btnImages){
                switch(newTab){
                    case Tabs._9_16:
                    case Tabs._17_24:
                    case Tabs._25_32:
                    case Tabs._17_32:
                    case Tabs._5_12:
                    case Tabs._13_20:
                    case Tabs._5_20:
                    case Tabs.Outputs:
                        continue;
                }
                if(i.Key == newTab)
                    i.Value.SelectImage(true);
                else
                    i.Value.SelectImage(false);
            }

            // Subscribers hear the requested tab, not the host view. The channel controls on the
            // transport bar follow whether newTab is a metering tab, as reported by
            // IsShowingMeters.
            NewTabSelected?.Invoke(this, new NewTabSelectedArgs(newTab));
            TransportControlBar.ShowHideChannelControls(newTab.IsShowingMeters());
            _currentTabDisplayed = displayTab;
            _currentContentDisplayed = newTab;
        }

        /// <summary>
        /// Reacts to a new device model by reconfiguring the nav bar and swipe model, then records
        /// the model.
        /// </summary>
        private void OnModelChanged(object sender, EventArgs arg)
        {
            UpdateNavBarForModel(_ConnectionViewModel.DeviceModel);
            _previousModel = _ConnectionViewModel.DeviceModel;
        }

        /// <summary>
        /// On connect, the dialog is hidden. The first time MidiBankHelper reports its meter group
        /// as not valid, it is marked valid and bank 1-8 is forced even if the nav bar is still
        /// disabled. On disconnect, the file transfer screen and any settings overlay are closed
        /// and the buses are reset. In every case the connect button image and both channel views
        /// follow the status, and a busy modal is dismissed.
        /// </summary>
        public void OnConnectionStatusChanged(object sender, ConnectStatusArgs args)
        {
            if (args.Status == ConnectionStatus.Connected)
            {
                HideConnectionDialog();

                if (!MidiBankHelper.MeterGroupValid)
                {
                    MidiBankHelper.MeterGroupValid = true;
                    SetBottomContent(Tabs._1_8, true);
                }
            }
            else if (args.Status == ConnectionStatus.NotConnected || 
                args.Status == ConnectionStatus.NoMidiConnections)
            {
                // The same restore as ToggleFileTransferScreen with Enabled 0. The previous
                // content may be a bank tab such as _9_16 with no _pages entry, which is why
                // ContainsKey is checked before raising.
                if (_currentTabDisplayed == Tabs.FileTransfer)
                {
                    NavGrid.IsVisible = true;
                    TransportControlBar.IsVisible = true;
                    ftv.WaitingText(true);

                    _currentTabDisplayed = _previousContentDisplayed;
                    TabContent.LowerChild(_pages[Tabs.FileTransfer]);
                    if (_currentTabDisplayed != Tabs.None && _pages.ContainsKey(_currentTabDisplayed))
                    {
                        TabContent.RaiseChild(_pages[_currentTabDisplayed]);
                    }
                    _isSettingsDisplayed =false;
                    _showingFileTransferScreen = false;
                }
                // A settings overlay still open after a disconnect is closed by navigating back to
                // the content it was opened from.
                if (_isSettingsDisplayed)
                {
                    SetBottomContent(_previousContentDisplayed);
                }

                _busesViewModel.SetToDefaults();
            }

            // The connect button shows the new status, and both channel views update their own
            // connection state.
            ConnectButton.SelectImage(args.Status);

            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs._1_16] as ChannelsView1_16Mobile).OnConnectionStatusChanged(args.Status);

            // A busy modal left over from report generation is removed on any status change.
            if (_ShowingBusy)
            {
                HideBusy();
            }
        }

        /// <summary>
        /// Passes the status only to the 8-channel view.
        /// </summary>
        public void OnConnected(object sender, ConnectStatusArgs args)
        {
            (_pages[Tabs._1_8] as ChannelsView1_8Mobile).OnConnectionStatusChanged(args.Status);
        }

        /// <summary>
        /// Chooses the alert text from the failure reason in ShowConnectionFailedAlert.
        /// </summary>
        private void OnConnectionFailed(object sender, ConnectionFailedEventArgs e)
        {
            ShowConnectionFailedAlert(e.Reason);
        }

        /// <summary>
        /// Only acts when the sender is an IConnectionModel, reading its current status and version
        /// 7 flag. Other senders are ignored.
        /// </summary>
        private void OnVersion7SupportChanged(object sender, EventArgs e)
        {
            var model = sender as IConnectionModel;
            if (model != null)
            {
                EnableVersion7UI(model.ConnectionStatus, model.Version7FeaturesSupported);
            }
        }

        /// <summary>
        /// Shows or hides the false take button as the connection's support changes.
        /// </summary>
        private void OnFalseTakeSupportedChanged(object sender, bool supported)
        {
            TransportControlBar.ShowFalseTakeButton(supported);
        }

        /// <summary>
        /// Asks the transport bar to set mute lock, then reads back the state it actually holds and
        /// applies that to the channel views through OnMuteLock.
        /// </summary>
        private void EnableMuteLock(bool enable)
        {
            TransportControlBar.EnableMuteLock(enable);
            enable = TransportControlBar.GetMuteEnabled();
            OnMuteLock(this,new LockStatusArgs(enable));
        }

        /// <summary>
        /// Decides, from connection status, model, plugin flags and version 7 support, whether the
        /// 1-16 button is shown, whether channel faders are usable, the FW7Supported flag and the
        /// mute lock. If the current content is not available in that state, it moves to bank 1-8,
        /// and when connected it then updates MidiBankHelper for the resulting content.
        /// </summary>
        private void EnableVersion7UI(ConnectionStatus status, bool v7Supported)
        {
            // Set when the content currently showing cannot be reached in the new state, for
            // example a 16-channel page on a model or firmware that hides that tab. It triggers
            // the switch to bank 1-8 below.
            var displayTheChannelSettingsTab = false;

            // While disconnected the 1-16 button is restored, channel faders are unusable, bus and
            // output faders follow preferences, and the mute lock is off.
            if (status == ConnectionStatus.NotConnected)
            {
                CH1_16_Nav.IsEnabled = true;
                CH1_16_Nav.IsVisible = true;
                CH116_Col.Width = GridLength.Star;

                _eightChannelView.SetFadersUsable(false);
                _sixteenChannelView.SetFadersUsable(false);
                _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);

                FW7Supported = false;
                EnableMuteLock(false);
            }
            else
            {
                // The extended channel plugin is read from the connection's plugin flags and
                // decides whether the plugin banks are valid.
                var model = _ConnectionViewModel.DeviceModel;
                var eChPluginDetected = _ConnectionViewModel.DevicePlugins.HasFlag(PluginIDs.ExtendedChannelPlugin);
                if (v7Supported)
                {
                    // With version 7 support, each model hides the pages it lacks.
                    switch(model){
                        // _833: the 16-channel pages and every 8-channel bank past the first are
                        // invalid, and 5-12 is invalid without the plugin. Example: showing _9_16
                        // when this runs sends the user back to _1_8.
                        case ModelID._833:
                            CH1_16_Nav.IsEnabled = false;
                            CH1_16_Nav.IsVisible = false;
                            CH116_Col.Width = 0;

                            displayTheChannelSettingsTab = _currentContentDisplayed == Tabs._9_16
                                || _currentContentDisplayed == Tabs._17_24
                                || _currentContentDisplayed == Tabs._25_32
                                || _currentContentDisplayed == Tabs._1_16
                                || _currentContentDisplayed == Tabs._17_32
                                || _currentContentDisplayed == Tabs._13_20
                                || _currentContentDisplayed == Tabs._5_20
                                || (_currentContentDisplayed == Tabs._5_12 && !eChPluginDetected);
                            break;
                        // _888: banks 17-24 and 25-32, 17-32 and the _833 plugin page 5-12 are
                        // invalid, and its own plugin pages 5-20 and 13-20 need the plugin.
                        case ModelID._888:
                            CH1_16_Nav.IsEnabled = true;
                            CH1_16_Nav.IsVisible = true;
                            CH116_Col.Width = GridLength.Star;
                            displayTheChannelSettingsTab = _currentContentDisplayed == Tabs._17_24
                                || _currentContentDisplayed == Tabs._25_32
                                || _currentContentDisplayed == Tabs._17_32
                                || _currentContentDisplayed == Tabs._5_12
                                || (_currentContentDisplayed == Tabs._5_20 && !eChPluginDetected)
                                || (_currentContentDisplayed == Tabs._13_20 && !eChPluginDetected);
                            break;
                        // Any other model keeps the 16-channel tab, but none of the plugin pages
                        // are valid.
                        default:

                            CH1_16_Nav.IsEnabled = true;
                            CH1_16_Nav.IsVisible = true;
                            CH116_Col.Width = GridLength.Star;
                            displayTheChannelSettingsTab = _currentContentDisplayed == Tabs._5_12
                                || _currentContentDisplayed == Tabs._13_20
                                || _currentContentDisplayed == Tabs._5_20;
                            break;
                    }
                
                    // Version 7 makes channel faders usable, following preferences.
                    _eightChannelView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
                    _sixteenChannelView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
                    _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                    _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);

                    FW7Supported = true;
                    // FW7Supported is set before EnableMuteLock, and the mute lock is turned off.
                    EnableMuteLock(false);
                }
                else
                {
                    // Without version 7 support the 1-16 tab is hidden for every model, channel
                    // faders are unusable, bus and output faders follow preferences, and the mute
                    // lock is turned on.
                    CH1_16_Nav.IsEnabled = false;
                    CH1_16_Nav.IsVisible = false;
                    CH116_Col.Width = 0;

                    _eightChannelView.SetFadersUsable(false);
                    _sixteenChannelView.SetFadersUsable(false);
                    _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                    _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);

                    FW7Supported = false;
                    EnableMuteLock(true);

                    // Any 16-channel page is invalid here because the 1-16 tab is hidden.
                    if(_currentContentDisplayed == Tabs._1_16 || _currentContentDisplayed == Tabs._17_32){
                        displayTheChannelSettingsTab = true;
                    }
                    
                    // Then model-specific banks: _888 loses 17-24 and 25-32, and _833 loses every
                    // bank after the first.
                    if(!displayTheChannelSettingsTab){
                        switch(model){
                            case ModelID._888:
                                displayTheChannelSettingsTab = _currentContentDisplayed == Tabs._17_24
                                    || _currentContentDisplayed == Tabs._25_32;
                                break;
                            case ModelID._833:
                                displayTheChannelSettingsTab = _currentContentDisplayed == Tabs._9_16
                                    || _currentContentDisplayed == Tabs._17_24
                                    || _currentContentDisplayed == Tabs._25_32;
                                break;
                            default:
                                break;
                                
                        }
                    }
                }
            }

            // Goes through SetBottomContent without force, so an open overlay that disables the
            // nav bar leaves the current content in place.
            if (displayTheChannelSettingsTab)
            {
                SetBottomContent(Tabs._1_8);
            }

            // Runs after any redirect above, so MidiBankHelper is updated with the final content
            // and the connected model.
            if(status != ConnectionStatus.NotConnected){
                ModelID mid = _ConnectionViewModel.DeviceModel;
                MidiBankHelper.UpdateState(_currentContentDisplayed, mid);
            }
            // The preferences page shows or hides its version 7 options to match.
            _PreferencesViewModel.EnableVersion7Features(FW7Supported);
        }

        /// <summary>
        /// Unsupported device and unsupported firmware get their own messages, and every other
        /// reason gets a generic one. The stored failure reason on the controller is then cleared.
        /// </summary>
        private void ShowConnectionFailedAlert(ConnectionFailureReason reason)
        {
            if (reason == ConnectionFailureReason.UnsupportedDevice)
            {
                DisplayAlertToUser(this, new AlertArgs("Unsupported Device", "The connected device is not supported.", "OK"));
            }
            else if (reason == ConnectionFailureReason.UnsupportedFirmware)
            {
                DisplayAlertToUser(this, new AlertArgs("Unsupported Firmware",
                    "8-Series firmware must be v3.21 or above.", "OK"));
            }
            else
            {
                DisplayAlertToUser(this, new AlertArgs("Connection Failed", "Can not connect to the device.", "OK"));
            }
            _MidiController.ClearConnectionFailureReason();
        }

        /// <summary>
        /// If the protocol version falls below what the take list needs while it is showing, the
        /// user is moved back to bank 1-8.
        /// </summary>
        public void OnProtocolVersionChanged(object sender, EventArgs args)
        {
            if (_ConnectionViewModel.ProtocolVersion < 1 && _currentTabDisplayed == Tabs.TakeList)
            {
                SetBottomContent(Tabs._1_8);
            }
        }

        /// <summary>
        /// The connection dialog view model asks for the device list, which is the connection
        /// dialog.
        /// </summary>
        private void OnShowDeviceList(object sender, EventArgs args)
        {
            ShowConnectionDialog();
        }

        /// <summary>
        /// Hides the connection dialog when the view model or the dialog's cancel asks for it.
        /// </summary>
        private void OnHideDeviceList(object sender, EventArgs args)
        {
            HideConnectionDialog();
        }

        /// <summary>
        /// Auto reconnect is disabled and the MIDI ports closed on every call, even if the dialog
        /// is already up. Raising the dialog also disables the nav bar and the transport bar until
        /// HideConnectionDialog.
        /// </summary>
        private void ShowConnectionDialog()
        {
            _MidiController.DisableAutoReconnect();
            _MidiController.CloseMidiPorts();

            if (!ShowingConnectionDialog)
            {
                TabContent.RaiseChild(_pages[Tabs.Connection]);
                (_pages[Tabs.Connection] as ConnectionDialog).PrepareToShowList();

                _navBarDisabled = true;
                TransportControlBar.IsEnabled = false;
                ShowingConnectionDialog = true;
            }
        }

        /// <summary>
        /// Undoes ShowConnectionDialog's overlay state. It does not re-enable auto reconnect or
        /// reopen ports.
        /// </summary>
        private void HideConnectionDialog()
        {
            if (ShowingConnectionDialog)
            {
                TabContent.LowerChild(_pages[Tabs.Connection]);

                _navBarDisabled = false;
                TransportControlBar.IsEnabled = true;
                ShowingConnectionDialog = false;
            }
        }

        /// <summary>
        /// The preference change is applied to both channel views only while FW7Supported is true.
        /// Otherwise channel faders stay as EnableVersion7UI left them.
        /// </summary>
        private void ChangeFaderVisibility(object sender, bool fadersEnabled)
        {
            if (FW7Supported)
            {
                _eightChannelView.SetFadersUsable(fadersEnabled);
                _sixteenChannelView.SetFadersUsable(fadersEnabled);
            }
        }

        /// <summary>
        /// Bus fader preference changes are applied only while FW7Supported is true.
        /// </summary>
        private void ChangeBusFaderVisibility(object sender, bool busFadersEnabled)
        {
            if (FW7Supported)
            {
                _busView.SetBusFadersUsable(busFadersEnabled);
            }
        }

        /// <summary>
        /// Output fader preference changes are applied only while FW7Supported is true.
        /// </summary>
        private void ChangeOutputFaderVisibility(object sender, bool outputFadersEnabled)
        {
            if (FW7Supported)
            {
                _busView.SetOutputFadersUsable(outputFadersEnabled);
            }
        }

        /// <summary>
        /// The connection dialog is hidden first, so its nav-disable state is cleared before the
        /// password prompt sets its own.
        /// </summary>
        public void OnShowPassword(object sender, EventArgs args)
        {
            HideConnectionDialog();
            ShowPassword();
        }

        /// <summary>
        /// Guarded by _ShowingPassword, so a repeated request does not raise or reset the prompt
        /// again.
        /// </summary>
        public void ShowPassword()
        {
            if (!_ShowingPassword)
            {
                TabContent.RaiseChild(_pages[Tabs.Password]);

                _navBarDisabled = true;
                TransportControlBar.IsEnabled = false;
                _ShowingPassword = true;

                (_pages[Tabs.Password] as PasswordPrompt).ShowPasswordScreen();
            }
        }

        /// <summary>
        /// The connection model asks for the prompt to be closed, which HidePassword does.
        /// </summary>
        private void OnHidePassword(object sender, EventArgs e)
        {
            HidePassword();
        }

        /// <summary>
        /// Unguarded: it lowers and hides the prompt and re-enables navigation even if the prompt
        /// was not showing.
        /// </summary>
        private void HidePassword()
        {
            TabContent.LowerChild(_pages[Tabs.Password]);
            (_pages[Tabs.Password] as PasswordPrompt).HidePasswordScreen();

            _navBarDisabled = false;
            TransportControlBar.IsEnabled = true;
            _ShowingPassword = false;
        }

        /// <summary>
        /// Starts a USB connection each time the page appears, after the base class has handled the
        /// event.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            _MidiController.ConnectToUSB();
        }

        /// <summary>
        /// Raises the busy modal and blocks the nav bar and transport bar. Not guarded, so a second
        /// call simply raises it again.
        /// </summary>
        public void ShowBusyModal(object sender, EventArgs args)
        {
            TabContent.RaiseChild(_pages[Tabs.Busy]);
            _navBarDisabled = true;
            TransportControlBar.IsEnabled = false;
            _ShowingBusy = true;
        }

        /// <summary>
        /// Called when report generation completes, and only delegates to HideBusy.
        /// </summary>
        public void HideBusyModal(object sender, EventArgs args)
        {
            HideBusy();
        }

        /// <summary>
        /// Also called from OnConnectionStatusChanged whenever _ShowingBusy is set.
        /// </summary>
        private void HideBusy()
        {
            TabContent.LowerChild(_pages[Tabs.Busy]);

            _navBarDisabled = false;
            TransportControlBar.IsEnabled = true;
            _ShowingBusy = false;
        }

        /// <summary>
        /// A loading dialog (with its cancel callback) or a plain alert, depending on the args.
        /// Exceptions from the alert service are reported to App Center Crashes with the message
        /// and are not rethrown, so a failed alert does not break the event that raised it.
        /// </summary>
        public void DisplayAlertToUser(object sender, AlertArgs args)
        {
            try
            {
                if (args.IsLoadingDialog)
                {
                    _alerts.ShowLoadingDialog(args.Title, args.Message, args.OnCancel);
                }
                else
                {
                    _alerts.ShowAlert(args.Title, args.Message);
                }
            }
            catch (Exception e)
            {
                var properties = new Dictionary<string, string>() { { "Args", args.Message ?? "" } };
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e, properties);
            }
        }

        /// <summary>
        /// Hides the alert service's current alert when the controller asks.
        /// </summary>
        private void HideAlert(object sender, EventArgs e)
        {
            _alerts.HideAlert();
        }

        /// <summary>
        /// Any non-zero Enabled value means file transfer mode is on. The call returns early when
        /// the screen already matches, for example Enabled 5 while it is showing. The local ftv is
        /// read from _pages and is the same screen as the field.
        /// </summary>
        public void ToggleFileTransferScreen(object i, byte Enabled)
        {
            if ((Enabled > 0) == _showingFileTransferScreen)
                return;

            FileTransfer ftv = (FileTransfer)_pages[Tabs.FileTransfer];

            // Leaving transfer mode restores the nav bar and transport bar and re-raises the view
            // that was showing, if that content has its own _pages entry.
            if (Enabled == 0)
            {
                NavGrid.IsVisible = true;
                TransportControlBar.IsVisible = true;
                ftv.WaitingText(true);

                _currentTabDisplayed = _previousContentDisplayed;
                TabContent.LowerChild(_pages[Tabs.FileTransfer]);
                if (_currentTabDisplayed != Tabs.None && _pages.ContainsKey(_currentTabDisplayed)){
                    TabContent.RaiseChild(_pages[_currentTabDisplayed]);
                }
                _isSettingsDisplayed =false;
                _showingFileTransferScreen = false;
            }
            else
            {
                // Entering transfer mode hides navigation entirely and remembers the current
                // content. _isSettingsDisplayed is set so the nav buttons and SetBottomContent
                // treat the screen as an overlay.
                NavGrid.IsVisible = false;
                TransportControlBar.IsVisible = false;
                ftv.WaitingText(false);

                _previousContentDisplayed = _currentContentDisplayed;
                _currentTabDisplayed = Tabs.FileTransfer;
                TabContent.RaiseChild(_pages[Tabs.FileTransfer]);
                _isSettingsDisplayed = true;
                _showingFileTransferScreen = true;
            }
        }

        /// <summary>
        /// Moves open channel settings to another channel named in j. The sender is the channel
        /// settings view, whose Showing16Channels decides which strip set is searched. If the old
        /// channel was soloing and the new one is not its linked partner, the old solo is dropped
        /// when auto solo is off. The new channel then gets an automatic solo when the matching
        /// auto setting is on.
        /// </summary>
        public void ShowNEWChannelSettings(object i, ChannelNameArgs j)
        {
            if (!FW7Supported) return;

            // Puts MidiBankHelper in single view mode with no bus or output view, as
            // ShowChannelSettings does.
            MidiBankHelper.BusesOrOuts = BusesViewType.None;
            MidiBankHelper.SingleViewMode = true;

            ChannelSettingsMobile cs = (ChannelSettingsMobile)i;  //sender is button that was pressed
            EightSeriesSignals currentCh = cs.Channel;
            if (!cs.Showing16Channels)
            {
                ChannelsView1_8Mobile channels = _pages[Tabs._1_8] as ChannelsView1_8Mobile;
                if (channels != null)
                {
                    // Takes the first strip whose name contains the requested name.
                    var currentChannelStrip = channels.ChannelStrips.FirstOrDefault(x => x.ChannelName.Contains(j.Name));
                    // The old channel's solo is only handled when it is soloing and is not the
                    // same linked pair as the new strip.
                    if (LinkedStateManager.Instance.GetSolo_ignoreLinkedState(currentCh))
                    {
                        if (!LinkedStateManager.Instance.IsLinked_unknown(currentChannelStrip.Channel) ||
                            !LinkedStateManager.Instance.IsFromSameLinkedPair(currentCh, currentChannelStrip.Channel))
                        {
                            // For strips marked left or right the solo request uses the bus and
                            // output mapping, and otherwise the channel mapping, depending on
                            // whether AutoAFLBus or AutoPFLChannel is off.
                            if (currentChannelStrip.IsLeft || currentChannelStrip.IsRight)
                            {
                                if (!_SettingsModel.AutoAFLBus)
                                {
                                    _SettingsModel.SoloStatusChangeRequest(i,
                                        new ChannelEventArg(
                                            MidiBankHelper.ToMidiBankChannel_busesAndOutputs(currentCh),
                                            SignalType.BusOrOutput_asMIDIBank,
                                            true
                                        )
                                    );
                                }
                            }
                            else
                            {
                                if (!_SettingsModel.AutoPFLChannel)
                                {
                                    _SettingsModel.SoloStatusChangeRequest(i,
                                        new ChannelEventArg(
                                            MidiBankHelper.ToMidiBankChannel_ch(currentCh),
                                            SignalType.Channel_asMIDIBank,
                                            true
                                        )
                                    );
                                }
                            }
                        }
                    }

                    // Points settings at the new strip, using the 8-channel view's current bank,
                    // then shows the strip's actual solo state on the button.
                    cs.SetCurrentChannel(currentChannelStrip.ChannelName, currentChannelStrip.ChannelNumber,
                        (_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank, currentChannelStrip.Channel);
                    var soloing = LinkedStateManager.Instance.GetSolo_ignoreLinkedState(currentChannelStrip.Channel);
                    cs.SynchronizeSoloButton(soloing);

                    // Automatic solo on the new channel, only if it is not already soloing: AFL
                    // for left and right strips when AutoAFLBus is on, and PFL for others when
                    // AutoPFLChannel is on.
                    if (!soloing)
                    {
                        if (currentChannelStrip.IsLeft || currentChannelStrip.IsRight)
                        {
                            if (_SettingsModel.AutoAFLBus)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i,
                                    new ChannelEventArg(
                                        MidiBankHelper.ToMidiBankChannel_busesAndOutputs(currentChannelStrip.Channel),
                                        SignalType.BusOrOutput_asMIDIBank,
                                        true
                                    )
                                );
                            }
                        }
                        else
                        {
                            if (_SettingsModel.AutoPFLChannel)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i,
                                    new ChannelEventArg(
                                        MidiBankHelper.ToMidiBankChannel_ch(currentChannelStrip.Channel),
                                        SignalType.Channel_asMIDIBank,
                                        true
                                    )
                                );
                            }
                        }
                    }

                    cs.UpdateSettings(currentChannelStrip);
                    // The track name comes from the next take at the channels view model's Channel
                    // plus 2. For example Channel 0 reads track name 2.
                    cs.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((byte)(_ChannelsViewModel.Channel + 2)));

                    // Raises channel settings again in case another view was raised over it.
                    TabContent.RaiseChild(_pages[Tabs.ChannelSettings]);
                    _isSettingsDisplayed = true;
                }
            }
            else
            {
                // Same steps for the 16-channel layout, searching its strips and using its bank.
                ChannelsView1_16Mobile channels = _pages[Tabs._1_16] as ChannelsView1_16Mobile;
                if (channels != null)
                {
                    var currentChannelStrip = channels.ChannelStrips.FirstOrDefault(x => x.ChannelName.Contains(j.Name));
                    if (LinkedStateManager.Instance.GetSolo_ignoreLinkedState(currentCh))
                    {
                        if (!LinkedStateManager.Instance.IsLinked_unknown(currentChannelStrip.Channel) ||
                            !LinkedStateManager.Instance.IsFromSameLinkedPair(currentCh, currentChannelStrip.Channel))
                        {
                            if (currentChannelStrip.IsLeft || currentChannelStrip.IsRight)
                            {
                                if (!_SettingsModel.AutoAFLBus)
                                {
                                    _SettingsModel.SoloStatusChangeRequest(i,
                                        new ChannelEventArg(
                                            MidiBankHelper.ToMidiBankChannel_busesAndOutputs(currentCh),
                                            SignalType.BusOrOutput_asMIDIBank,
                                            true
                                        )
                                    );
                                }
                            }
                            else
                            {
                                if (!_SettingsModel.AutoPFLChannel)
                                {
                                    _SettingsModel.SoloStatusChangeRequest(i,
                                        new ChannelEventArg(
                                            MidiBankHelper.ToMidiBankChannel_ch(currentCh),
                                            SignalType.Channel_asMIDIBank,
                                            true
                                        )
                                    );
                                }
                            }
                        }
                    }

                    cs.SetCurrentChannel(currentChannelStrip.ChannelName, currentChannelStrip.ChannelNumber,
                        (_pages[Tabs._1_16] as ChannelsView1_16Mobile).bank, currentChannelStrip.Channel);
                    var soloing = LinkedStateManager.Instance.GetSolo_ignoreLinkedState(currentChannelStrip.Channel);
                    cs.SynchronizeSoloButton(soloing);

                    if (!soloing)
                    {
                        if (currentChannelStrip.IsLeft || currentChannelStrip.IsRight)
                        {
                            if (_SettingsModel.AutoAFLBus)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i,
                                    new ChannelEventArg(
                                        MidiBankHelper.ToMidiBankChannel_busesAndOutputs(currentChannelStrip.Channel),
                                SignalType.BusOrOutput_asMIDIBank,
                                        true
                                    )
                                );
                            }
                        }
                        else
                        {
                            if (_SettingsModel.AutoPFLChannel)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i,
                                    new ChannelEventArg(
                                        MidiBankHelper.ToMidiBankChannel_ch(currentChannelStrip.Channel),
                                        SignalType.Channel_asMIDIBank,
                                        true
                                    )
                                );
                            }
                        }
                    }

                    cs.UpdateSettings(currentChannelStrip);
                    cs.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((byte)(_ChannelsViewModel.Channel + 2)));

                    TabContent.RaiseChild(_pages[Tabs.ChannelSettings]);
                    _isSettingsDisplayed = true;
                }
            }

            // Runs for both layouts, after the channel and solo state have been updated.
            cs.UpdateButtons();
        }

        /// <summary>
        /// Opens channel settings from a strip. The current content is saved so closing returns to
        /// it. The strip type decides the layout, and the settings view becomes the channel meter
        /// sink. The channel's solo state is shown on the button, and an automatic AFL or PFL is
        /// started when the matching setting is on and the channel is not already soloing.
        /// </summary>
        private void ShowChannelSettings(object i, object j)
        {
            // Channel settings only open with version 7 features.
            if (!FW7Supported) return;

            MidiBankHelper.BusesOrOuts = BusesViewType.None;
            MidiBankHelper.SingleViewMode = true;

            _previousContentDisplayed = _currentContentDisplayed;
            _currentContentDisplayed = Tabs.ChannelSettings;
            // An 8-channel strip is identified by its type, and any other sender is treated as a
            // 16-channel strip.
            if (i is ChannelStripViewMobile)
            {
                cs.Showing16Channels = false;
                ChannelStripViewMobile current = (ChannelStripViewMobile)i;
                cs.SetCurrentChannel(current.ChannelName, current.ChannelNumber,
                    (_pages[Tabs._1_8] as ChannelsView1_8Mobile).bank, current.Channel);
                cs.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((byte)(_ChannelsViewModel.Channel + 2)));

                var soloing = LinkedStateManager.Instance.GetSolo_ignoreLinkedState(current.Channel);
                cs.SynchronizeSoloButton(soloing);

                if (!soloing)
                {
                    if (current.IsLeft || current.IsRight)
                    {
                        // Auto AFL, otherwise last state is maintained
                        if (_SettingsModel.AutoAFLBus)
                        {
                            _SettingsModel.SoloStatusChangeRequest(i,
                                new ChannelEventArg(
                                    MidiBankHelper.ToMidiBankChannel_busesAndOutputs(current.Channel),
                                    SignalType.BusOrOutput_asMIDIBank,
                                    true
                                )
                            );
                        }
                    }
                    else
                    {
                        // Auto PFL, otherwise last state is maintained
                        if (_SettingsModel.AutoPFLChannel)
                        {
                            _SettingsModel.SoloStatusChangeRequest(i,
                                new ChannelEventArg(
                                    MidiBankHelper.ToMidiBankChannel_ch(current.Channel),
                                    SignalType.Channel_asMIDIBank,
                                    true
                                )
                            );
                        }
                    }
                }

                cs.UpdateSettings(current);
            }
            else
            {
                cs.Showing16Channels = true;
                ChannelStripView16Mobile current = (ChannelStripView16Mobile)i;
                
                // For the 16-channel strip the solo is handled before the channel is set on the
                // settings view, and the track name is set last.
                var soloing = LinkedStateManager.Instance.GetSolo_ignoreLinkedState(current.Channel);
                cs.SynchronizeSoloButton(soloing);

                if (!soloing)
                {
                    if (current.IsLeft || current.IsRight)
                    {
                        if (_SettingsModel.AutoAFLBus)
                        {
                            _SettingsModel.SoloStatusChangeRequest(i,
                                new ChannelEventArg(
                                    MidiBankHelper.ToMidiBankChannel_busesAndOutputs(current.Channel),
                                    SignalType.BusOrOutput_asMIDIBank,
                                    true
                                )
                            );
                        }
                    }
                    else
                    {
                        if (_SettingsModel.AutoPFLChannel)
                        {
                            _SettingsModel.SoloStatusChangeRequest(i,
                                new ChannelEventArg(
                                    MidiBankHelper.ToMidiBankChannel_ch(current.Channel),
                                    SignalType.Channel_asMIDIBank,
                                    true
                                )
                            );
                        }
                    }
                }

                cs.SetCurrentChannel(current.ChannelName, current.ChannelNumber,
                    (_pages[Tabs._1_16] as ChannelsView1_16Mobile).bank, current.Channel);
                cs.UpdateSettings(current);
                cs.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((byte)(_ChannelsViewModel.Channel + 2)));
            }

            // The settings view's buttons are refreshed once the channel and solo state are in
            // place.
            cs.UpdateButtons();

            // Meters go to the settings view while it is open. SetBottomContent hands them back
            // when the user navigates away.
            _ChannelsViewModel.MeterUpdateSink = _pages[Tabs.ChannelSettings] as IMeterUpdateSink;
            TabContent.RaiseChild(_pages[Tabs.ChannelSettings]);
            _isSettingsDisplayed = true;
        }
        /// <summary>
        /// Always lowers the settings view and clears the overlay flag. Only a Button whose text
        /// contains "Ch" also navigates back to the saved content. Calls from SetBottomContent pass
        /// null, so the two methods do not call each other in a loop.
        /// </summary>
        private void HideChannelSettings(object i, object j)
        {
            if (i is Button && ((Button)i).Text.Contains("Ch"))
            {
                SetBottomContent(_previousContentDisplayed);
                _currentTabDisplayed = _previousContentDisplayed;
            }
            TabContent.LowerChild(_pages[Tabs.ChannelSettings]);
            _isSettingsDisplayed = false;
        }

        /// <summary>
        /// Moves open bus settings to another bus. Ignored while MidiBankHelper is loading in the
        /// background. With auto AFL off, the old bus's solo is toggled off unless the new bus is
        /// its linked partner. With auto AFL on, the new bus is soloed if it is not already.
        /// </summary>
        private void ShowNEWBusSettings(object i, ChannelNameArgs args)
        {
            if (MidiBankHelper.IsLoadingInBackground) return;

            EightSeriesSignals currentlyShowing = _busesViewModel.CurrentChannel;
            if (!_SettingsModel.AutoAFLBus && _busesViewModel.GetSolo(currentlyShowing))
            {
                //if linked, make sure that the two weren't previously connected
                if (!_busesViewModel.GetLinked(args.Channel) || 
                    !LinkedStateManager.Instance.IsFromSameLinkedPair(currentlyShowing, args.Channel))
                {
                    _busesViewModel.ToggleBusSolo(currentlyShowing, true);
                }
            }

            // The view type comes from the shared bus view, so a bus opened from the outputs
            // layout is configured as an output.
            _busSettings.SetCurrentChannel(args.Name, args.Channel, (_pages[Tabs.Buses] as BusesViewMobile).ViewType);
            _busSettings.ConfigureView((_pages[Tabs.Buses] as BusesViewMobile).ViewType);

            if (_SettingsModel.AutoAFLBus && !_busesViewModel.GetSolo(args.Channel))
            {
                _busesViewModel.ToggleBusSolo(args.Channel, true);
            }

            // The settings view becomes the bus meter sink and is raised, and the tab is recorded
            // as BusSettings.
            _busesViewModel.MeterUpdateSink = _pages[Tabs.BusSettings] as IMeterUpdateSink;

            TabContent.RaiseChild(_pages[Tabs.BusSettings]);
            _currentTabDisplayed = Tabs.BusSettings;
            _isSettingsDisplayed = true;
        }

        /// <summary>
        /// Opens bus settings, either from a bus strip or from ChannelNameArgs. The current content
        /// and meter group are saved first so they can be restored, the meter group is switched to
        /// buses or outputs, and auto AFL solos a bus that is not already soloed.
        /// </summary>
        private void ShowBusSettings(object sender, EventArgs e)
        {
            if (MidiBankHelper.IsLoadingInBackground) return;

            _previousContentDisplayed = _currentContentDisplayed;
            _currentContentDisplayed = Tabs.BusSettings;
            _previousMeterGroup = _MidiController.MeterGroup;

            BusesViewType busViewType = BusesViewType.Bus;

            BusStripViewMobile currentChannel = sender as BusStripViewMobile;
            if (currentChannel != null)
            {
                // A strip's IsOutput decides the view type. On _833 the combined meter group is
                // used for both.
                if (currentChannel.IsOutput)
                    busViewType = BusesViewType.Output;

                if (_ConnectionViewModel.DeviceModel == ModelID._833) {
                    _MidiController.MeterGroup = MeterGroup.BusesOutputs833;
                } else {
                    _MidiController.MeterGroup = currentChannel.IsOutput ? MeterGroup.Outputs : MeterGroup.Buses;
                }

                _busSettings.SetCurrentChannel(currentChannel.ChannelName, currentChannel.Channel, busViewType);
                _busSettings.ConfigureView(busViewType);

                if (busViewType == BusesViewType.Bus && _SettingsModel.AutoAFLBus && 
                    !_busesViewModel.GetSolo(currentChannel.Channel))
                {
                    _busesViewModel.ToggleBusSolo(currentChannel.Channel, true);
                }
            }
            else if (e is ChannelNameArgs)
            {
                // From ChannelNameArgs, channel values 32 through 43 are treated as buses. On _833
                // anything else is an output. Example: 44 opens as an output on _833, while on
                // other models it follows the bus view's current layout.
                if (_ConnectionViewModel.DeviceModel == ModelID._833) {
                    _MidiController.MeterGroup = MeterGroup.BusesOutputs833;
                    if((byte)((ChannelNameArgs)e).Channel >= 32 &&
                        (byte)((ChannelNameArgs)e).Channel <= 43){
                        busViewType = BusesViewType.Bus;
                    }else{
                        busViewType = BusesViewType.Output;
                    }
                }else if ((byte) ((ChannelNameArgs) e).Channel >= 32 &&
                    (byte) ((ChannelNameArgs) e).Channel <= 43)
                {
                    _MidiController.MeterGroup = MeterGroup.Buses;
                }
                else
                {
                    busViewType = _busView.ViewType;
                    if (busViewType == BusesViewType.Bus)
                    {
                        _MidiController.MeterGroup = MeterGroup.Buses;
                    }
                    else
                    {
                        _MidiController.MeterGroup = MeterGroup.Outputs;
                        busViewType = BusesViewType.Output;
                    }
                }

                _busSettings.SetCurrentChannel(((ChannelNameArgs)e).Name, 
                    ((ChannelNameArgs)e).Channel, busViewType);
                _busSettings.ConfigureView(busViewType);

                // Auto AFL applies only to buses, never to outputs.
                if (busViewType == BusesViewType.Bus && _SettingsModel.AutoAFLBus && 
                    !_busesViewModel.GetSolo(((ChannelNameArgs) e).Channel))
                {
                    _busesViewModel.ToggleBusSolo(((ChannelNameArgs) e).Channel, true);
                }
            }

            // Bus meters go to the settings view, and both the content and tab state are set to
            // BusSettings so SetBottomContent will release its solo when leaving.
            _busesViewModel.MeterUpdateSink = _pages[Tabs.BusSettings] as IMeterUpdateSink;
            TabContent.RaiseChild(_pages[Tabs.BusSettings]);
            _currentContentDisplayed = Tabs.BusSettings;
            _currentTabDisplayed = Tabs.BusSettings;
            _isSettingsDisplayed = true;
        }

        /// <summary>
        /// Lowers bus settings and navigates back. The saved meter group is restored after
        /// SetBottomContent, so it overrides the group that call selected.
        /// </summary>
        private void HideBusSettings(object sender, EventArgs e)
        {
            TabContent.LowerChild(_pages[Tabs.BusSettings]);
            SetBottomContent(_previousContentDisplayed);
            _currentTabDisplayed = _previousContentDisplayed;
            _MidiController.MeterGroup = _previousMeterGroup;
            _isSettingsDisplayed = false;
        }

        /// <summary>
        /// The hardware back button closes the connection dialog if it is open. The method returns
        /// true in both cases, so back never leaves this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (ShowingConnectionDialog)
            {
                HideConnectionDialog();
                return true;
            }

            return true;
        }
    }
}
