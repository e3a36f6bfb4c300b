/*
 * Runs the app's main screen. The constructor builds the view models and views, wires their events
 * to the settings model, take-list model and MIDI controller, and stacks every tab page full-size
 * in TabContent, so showing a page means raising it above the others. SetBottomContent is the
 * navigation path for the bottom bar: it sets the controller's MeterGroup, selects the bank on a
 * shared meter view, retargets MeterUpdateSink and highlights the button. Overlays for connection,
 * password, busy, file transfer and channel or bus settings share the nav lock and tab-tracking
 * fields with it, and connection, model and feature events reshape the bar.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Essentials;
using SuperWingman.Models;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models.Timecode;
using SuperWingman.Models.TransportModel;
using SuperWingman.Models.Connection;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.Views;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.ViewModels;
using SuperWingman.Views.MetaDataBar;
using SuperWingman.Utilities;
using Microsoft.AppCenter.Analytics;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.ViewModels.Routing;
using MeterGroup = SuperWingman.MidiCommunication.TelneMex.MeterGroup;

namespace SuperWingman
{
    public partial class MainPage : ContentPage
    {
        // Communication
        private readonly MidiController _MidiController;

        // ViewModels
        private readonly MetaDataBarViewModel _MetaDataBarViewModel;
        /// <summary>
        /// Power view model handed to the metadata bar as ControlBar.BatteryViewModel; this class
        /// does nothing else with it.
        /// </summary>
        private readonly PowerViewModel _batteryViewModel;
        private readonly TakeListViewModel _TakeListViewModel;
        private readonly TransportViewModel _TransportViewModel;
        private readonly ConnectionViewModel _ConnectionViewModel;
        private readonly ChannelsViewModel _ChannelsViewModel;
        private readonly ConnectionDialogViewModel _ConnectionDialogViewModel;
        private readonly PasswordViewModel _PasswordViewModel;
        /// <summary>
        /// Despite the field name, this is the preferences page itself. It is the Tabs.Prefs entry
        /// in _pages and also the source of the stored fader, arm, mute and transport preferences
        /// read throughout this class.
        /// </summary>
        private readonly Views.PrefsView.PrefsView _PreferencesViewModel;
        /// <summary>
        /// Channel-settings model that the views call directly for mute, arm, fader, trim, pan,
        /// delay and solo requests. Its AutoPFLChannel and AutoAFLBus flags decide whether opening
        /// or switching a settings pane solos the strip.
        /// </summary>
        private readonly IChannelSettingsModel _SettingsModel;
        private readonly BusesViewModel _busesViewModel;
        private readonly RoutingViewModel _routingViewModel;
        /// <summary>
        /// Platform alert service resolved through DependencyService in the constructor;
        /// DisplayAlertToUser, HideAlert and the forced-routing confirmation all go through it.
        /// </summary>
        private readonly IAlertService _alerts;

        /// <summary>
        /// True while a channel or bus settings pane, or the file-transfer screen, covers the tab
        /// pages. SetBottomContent reads it to decide whether to unsolo the settings channel and
        /// lower both settings panes before switching. OnConnectionStatusChanged reads it to decide
        /// whether to navigate after a connect or disconnect.
        /// </summary>
        private bool _isSettingsDisplayed;
        private bool _busViewLoaded;
        private bool _outputViewLoaded;

        // Views
        private readonly Views.Meters.ChannelsView1_8 _eightMeterView;
        private readonly Views.Meters.ChannelsView1_12 _twelveMeterView;
        private readonly Views.Meters.ChannelsView1_16 _sixteenMeterView;
        private readonly Views.Buses.BusesView _busView;
        /// <summary>
        /// Created only on the first visit to Tabs.Routing and added to MainScreen rather than
        /// TabContent, so it is shown and hidden through IsVisible instead of RaiseChild. It stays
        /// null until then, hence the null checks wherever it is touched.
        /// </summary>
        private Views.Routing.RoutingView _routingView;

        /// <summary>
        /// Channel settings pane, also stored as _pages[Tabs.ChannelSettings]. ShowChannelSettings
        /// and ShowNEWChannelSettings raise it over the meters. HideChannelSettings lowers it, and
        /// so does SetBottomContent while a settings pane is marked as displayed.
        /// </summary>
        public Views.ChannelSettings.ChannelSettings _channelSettings;
        public Views.Buses.BusSettings _busSettings;
        /// <summary>
        /// File-transfer page, also stored as _pages[Tabs.FileTransfer]. ToggleFileTransferScreen
        /// and the disconnect path of OnConnectionStatusChanged raise and lower it and switch its
        /// waiting text.
        /// </summary>
        public Views.FileTransfer.FileTransfer ftv;

        /// <summary>
        /// Timestamp taken at the top of the constructor; OnAppearing logs the milliseconds elapsed
        /// since then.
        /// </summary>
        DateTime _constructorCalled;


        // Events
        readonly EventHandler<NewTabSelectedArgs> NewTabSelected;

        /// <summary>
        /// Mapping of Tabs to Page objects 
        /// </summary>
        readonly Dictionary<Tabs, ContentView> _pages;
        /// <summary>
        /// Maps each tab to the bottom-bar button highlighted for it. Several banks share one
        /// button: Tabs._9_16 and Tabs._5_12 both light EightChannelNav2, and Tabs._17_24 and
        /// Tabs._13_20 both light EightChannelNav3, because the device model decides which bank
        /// that button opens.
        /// </summary>
        readonly Dictionary<Tabs, CustomControls.ImgButton> _btnImages;

        /// <summary>
        /// Physical page currently on top, which can differ from the logical bank kept in
        /// _currentContentDisplayed. For example, after choosing Tabs._9_16 this holds Tabs._1_8,
        /// the page that shows that bank.
        /// </summary>
        private Tabs _currentTabDisplayedDontUseDirectly = Tabs.None;
        /// <summary>
        /// Access point for the backing field above; the setter only stores the value.
        /// </summary>
        private Tabs _currentTabDisplayed {
            get { return _currentTabDisplayedDontUseDirectly; }
            set
            {
                _currentTabDisplayedDontUseDirectly = value;
            }
        }
        /// <summary>
        /// Logical tab to return to when a settings pane or the file-transfer screen closes.
        /// ShowChannelSettings, ShowBusSettings and ToggleFileTransferScreen copy it from
        /// _currentContentDisplayed. It is forced to Tabs.Routing when channel settings are opened
        /// from the routing screen.
        /// </summary>
        private Tabs _previousContentDisplayed = Tabs.None;
        /// <summary>
        /// Logical tab the user selected, such as Tabs._13_20 or Tabs.ChannelSettings.
        /// SetBottomContent compares it with the requested tab to decide whether the shared
        /// 8-channel view needs its bank changed. EnableVersion7UI inspects it to decide whether
        /// the current bank is still allowed.
        /// </summary>
        private Tabs _currentContentDisplayed = Tabs.None;
        /// <summary>
        /// Bank remembered when leaving the meters for Prefs, Routing, TakeList or Reports. The
        /// next meter or bus tab copies it back into _currentContentDisplayed and clears it, so
        /// returning to the same bank counts as no change. For example, Tabs._17_24 then Prefs then
        /// Tabs._17_24 restores _17_24 as current, and the bank-setting switch in SetBottomContent
        /// is skipped.
        /// </summary>
        private Tabs _lastBank = Tabs.None;

        /// <summary>
        /// One lock shared by the connection dialog, password prompt and busy modal. While it is
        /// true, SetBottomContent ignores every request that is not forced. Each of those overlays
        /// sets it back to false when it hides.
        /// </summary>
        public bool _navBarDisabled = false;

        /// <summary>
        /// Whether the connected unit supports the version-7 feature set, as last applied by
        /// EnableVersion7UI. Channel settings only open when it is true, and the Change*Visibility
        /// preference handlers only touch the views when it is true.
        /// </summary>
        private bool FW7Supported = false;


        /// <summary>
        /// Last model handled by OnModelChanged; starts as ModelID.Unknown.
        /// </summary>
        ModelID _previousModel = ModelID.Unknown;


        // Security Prompt flags
        bool _ShowingPassword = false;

        // Busy Modal flag
        private bool _ShowingBusy = false;

        // File Transfer flag
        private bool _showingFileTransferScreen = false;

        //  Constructor
        public MainPage(ITakeListModel tlm, ITimecodeModel tcm, ITransportModel tpm, IConnectionModel con, IChannelSettingsModel setM, IUnitSettingsModel usm, ISoundReportModel srm, MidiController controller, LinkedStateManager linkedStateManager)
        {
            // Order matters here. Buttons get their art, view models and views are built and
            // wired, _pages is filled and stacked in TabContent, and only then is SetBottomContent
            // called, because it indexes _pages and _btnImages. The Wait calls do not block in
            // practice. For Tabs._1_8 no await inside SetBottomContent suspends, and
            // EnableVersion7UI only awaits SetBottomContent(Tabs._1_8), so both tasks are already
            // complete when returned.
            _constructorCalled = DateTime.Now;
            InitializeComponent();
            // Keeps the page inside the iOS safe-area insets so the bottom navigation bar is not
            // drawn under system areas of the screen.
            On<iOS>().SetUseSafeArea(true);
            _alerts = DependencyService.Get<IAlertService>();

            // Each navigation button gets a highlighted and a dimmed image, and SelectImage in
            // SetBottomContent switches between them. OnModelChanged later replaces some of these
            // per model: EightChannelNav3 gets the 13-20 art on ModelID._888, and BusesNav gets
            // the bus/output art on ModelID._833.
            EightChannelNav1.SetImages(Graphics.Art._1_8White, Graphics.Art._1_8Gray);
            EightChannelNav2.SetImages(Graphics.Art._9_16White, Graphics.Art._9_16Gray);
            EightChannelNav3.SetImages(Graphics.Art._17_24White, Graphics.Art._17_24Gray);
            EightChannelNav4.SetImages(Graphics.Art._25_32White, Graphics.Art._25_32Gray);

            TwelveChannelNav1.SetImages(Graphics.Art._1_12White, Graphics.Art._1_12Gray);

            SixteenChannelNav1.SetImages(Graphics.Art._1_16White, Graphics.Art._1_16Gray);
            SixteenChannelNav2.SetImages(Graphics.Art._17_32White, Graphics.Art._17_32Gray);

            BusesNav.SetImages(Graphics.Art.BusesWhite, Graphics.Art.BusesGray);
            OutputsNav.SetImages(Graphics.Art.OutputsWhite, Graphics.Art.OutputsGray);

            RoutingNav.SetImages(Graphics.Art.RoutingWhite, Graphics.Art.RoutingGray);
            TakeListNav.SetImages(Graphics.Art.TakeListWhite, Graphics.Art.TakeListGray);
            ReportsNav.SetImages(Graphics.Art.ReportsWhite, Graphics.Art.ReportsGray);
            PrefsNav.SetImages(Graphics.Art.PrefsWhite, Graphics.Art.PrefsGray);

            _btnImages = new Dictionary<Tabs, CustomControls.ImgButton>  // Mapping of Tabs to navigation buttons
            {
                { Tabs._1_8,        EightChannelNav1    },
                { Tabs._9_16,       EightChannelNav2    },
                { Tabs._5_12,       EightChannelNav2    },
                { Tabs._17_24,      EightChannelNav3    },
                { Tabs._13_20,      EightChannelNav3    },
                { Tabs._25_32,      EightChannelNav4    },
                { Tabs._1_12,       TwelveChannelNav1   },
                { Tabs._1_16,       SixteenChannelNav1  },
                { Tabs._17_32,      SixteenChannelNav2  },
                { Tabs.Buses,       BusesNav            },
                { Tabs.Outputs,     OutputsNav          },
                { Tabs.Routing,     RoutingNav          },
                { Tabs.TakeList,    TakeListNav         },
                { Tabs.Reports,     ReportsNav          },
                { Tabs.Prefs,       PrefsNav            },
            };

            //  Setup the ViewModels
            _SettingsModel = setM;
            _MidiController = controller;

            // The MIDI controller pushes alerts and file-transfer mode changes into this page.
            // ToggleFileTransferScreen receives a byte where zero means leave file-transfer mode.
            _MidiController.ShowAlert += DisplayAlertToUser;
            _MidiController.HideAlert += HideAlert;

            _MidiController.HandleFileTransferModeChangeEvent += ToggleFileTransferScreen;

            _ConnectionViewModel = new ConnectionViewModel(con);
            // Connection view model events drive the page's structure. Status changes show or hide
            // overlays and refresh every view, protocol changes can move the user off the take
            // list, and model updates rebuild the navigation bar in OnModelChanged.
            _ConnectionViewModel.ConnectionStatusChanged += OnConnectionStatusChanged;
            _ConnectionViewModel.ProtocolVersionChanged += OnProtocolVersionChanged;
            _ConnectionViewModel.DeviceModelUpdated += OnModelChanged;

            controller.ConnectionFailed += OnConnectionFailed;

            _TransportViewModel = new TransportViewModel(tpm);
            // Transport state flows both ways: device-side changes update the transport bar, and
            // button presses on the bar go back through the view model. Arm, transport and mute
            // lock toggles from the bar land in OnArmok, OnTranok and OnMuteLock, which pass them
            // on to the meter and bus views.
            _TransportViewModel.TransportStateUpdated += TransportControlBar.UpdateTransportState;
            TransportControlBar.TransportButtonAction += _TransportViewModel.OnTransportChangedFromApp;
            TransportControlBar.UpdateArmok += OnArmok;
            TransportControlBar.UpdateTranok += OnTranok;
            TransportControlBar.UpdateMuteLock += OnMuteLock;
            // False takes go from the transport bar straight to the MIDI controller, with no view
            // model in between.
            TransportControlBar.DoFalseTake += controller.DoFalseTake;


            // NewTabSelected is a readonly delegate field, so subscribers can only be added here
            // in the constructor. The transport and take list view models are its subscribers, and
            // SetBottomContent invokes it directly on every navigation that reaches the end.
            NewTabSelected += _TransportViewModel.OnTabSelected;


            _ChannelsViewModel = new ChannelsViewModel(controller, setM, tlm, con, usm, linkedStateManager);
            // The linked state manager is given both the channels and buses view models.
            // LinkedStateManager.Instance is what the settings handlers query for solo and link
            // state when switching channels.
            linkedStateManager.ChannelsViewModel = _ChannelsViewModel;

            _busesViewModel = new BusesViewModel(controller, con, setM, usm, linkedStateManager);


            // The routing view model is built from the buses and channels view models, so both
            // must exist first. The preferences page and the transport bar then receive it.
            _routingViewModel = new RoutingViewModel(_busesViewModel, _ChannelsViewModel, tlm, setM);


            // Preference toggles go to the Change*Visibility handlers, which apply them only when
            // FW7Supported is true. The arm and transport toggles reuse OnArmok and OnTranok, the
            // same handlers the transport bar uses, so both sources end in one place.
            _PreferencesViewModel = new Views.PrefsView.PrefsView(setM, _ConnectionViewModel, tpm, controller, _routingViewModel);
            _PreferencesViewModel.TrimsButtonPressed += ChangeTrimVisibility;
            _PreferencesViewModel.FaderButtonPressed += ChangeFaderVisibility;
            _PreferencesViewModel.BusFaderButtonPressed += ChangeBusFaderVisibility;
            _PreferencesViewModel.OutputFaderButtonPressed += ChangeOutputFaderVisibility;
            _PreferencesViewModel.ChannelMuteButtonPressed += ChangeMuteButtonVisibility;
            _PreferencesViewModel.UpdateArmok += OnArmok;
            _PreferencesViewModel.UpdateTranok += OnTranok;
            // The transport bar's arm button starts from the stored arm preference.
            TransportControlBar.ArmEnabled = _PreferencesViewModel.ArmEnabled;

            TransportControlBar.RoutingViewModel = _routingViewModel;

            // ControlBar is the metadata bar from the XAML. Its view model is given the control
            // itself, and take parameter edits on the bar go back to that view model.
            _MetaDataBarViewModel = new MetaDataBarViewModel(tlm, tcm, tpm, usm, con, ControlBar);
            ControlBar.ViewModel = _MetaDataBarViewModel;
            ControlBar.TakeParameterUpdated += _MetaDataBarViewModel.OnTakeParameterChangedByApp;

            TransportControlBar.MetaDataBar = ControlBar;

            _batteryViewModel = new PowerViewModel(usm);
            ControlBar.BatteryViewModel = _batteryViewModel;


            // Create the Meter Views
            _eightMeterView = new Views.Meters.ChannelsView1_8(_ChannelsViewModel, _ConnectionViewModel.ConnectionStatus, setM) { BindingContext = _ChannelsViewModel };
            _twelveMeterView = new Views.Meters.ChannelsView1_12(_ChannelsViewModel, _ConnectionViewModel.ConnectionStatus, setM) { BindingContext = _ChannelsViewModel };
            _sixteenMeterView = new Views.Meters.ChannelsView1_16(_ChannelsViewModel, _ConnectionViewModel.ConnectionStatus, setM) { BindingContext = _ConnectionViewModel };

            // Set the fader GUI settings
            _eightMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            // Each meter view starts with the stored fader and arm preferences. Arm enables are
            // applied again once the pages are stacked. Fader usability is set again by
            // EnableVersion7UI and at the end of the constructor.
            _eightMeterView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            _twelveMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _twelveMeterView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            _sixteenMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _sixteenMeterView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            // Only the 8- and 12-channel views take the mute-button preference;
            // ChangeMuteButtonVisibility updates the same two views.
            _eightMeterView.SetChannelMuteButtons(_PreferencesViewModel.ChannelMuteHidden);
            _twelveMeterView.SetChannelMuteButtons(_PreferencesViewModel.ChannelMuteHidden);

            // Handle Common Events: Individual straight to _SettingsModel
            _eightMeterView.ChannelMuteUpdated += _SettingsModel.MuteStatusChangeRequest;
            // Strip edits on the meter views go straight to the channel-settings model and the
            // take-list model, without passing through a view model. The 16-channel view is wired
            // the same way, except that it has no trim subscription.
            _eightMeterView.ChannelArmUpdated += _SettingsModel.ArmStatusChangeRequest;
            _eightMeterView.ChannelFaderUpdated += _SettingsModel.FaderLevelChangeRequest;
            _eightMeterView.ChannelTrimUpdated += _SettingsModel.TrimLevelChangeRequest;

            _eightMeterView.ChannelNameUpdated += tlm.ChannelNameUpdateRequest;


            // ShowSettings opens the channel settings pane for the tapped strip. The sender is the
            // strip, which ShowChannelSettings type-checks as ChannelStripView or
            // ChannelStripView16.
            _eightMeterView.ShowSettings += ShowChannelSettings;
            _eightMeterView.ShowCantArmAlert += OnShowCantArmAlert;

            _twelveMeterView.ChannelMuteUpdated += _SettingsModel.MuteStatusChangeRequest;
            _twelveMeterView.ChannelArmUpdated += _SettingsModel.ArmStatusChangeRequest;
            _twelveMeterView.ChannelFaderUpdated += _SettingsModel.FaderLevelChangeRequest;
            _twelveMeterView.ChannelTrimUpdated += _SettingsModel.TrimLevelChangeRequest;

            _twelveMeterView.ChannelNameUpdated += tlm.ChannelNameUpdateRequest;

            _twelveMeterView.ShowSettings += ShowChannelSettings;
            _twelveMeterView.ShowCantArmAlert += OnShowCantArmAlert;

            _sixteenMeterView.ChannelMuteUpdated += _SettingsModel.MuteStatusChangeRequest;
            _sixteenMeterView.ChannelArmUpdated += _SettingsModel.ArmStatusChangeRequest;
            _sixteenMeterView.ChannelFaderUpdated += _SettingsModel.FaderLevelChangeRequest;

            _sixteenMeterView.ChannelNameUpdated += tlm.ChannelNameUpdateRequest;

            _sixteenMeterView.ShowSettings += ShowChannelSettings;
            _sixteenMeterView.ShowCantArmAlert += OnShowCantArmAlert;

            // Handle Common Events
            tlm.ChannelNameChanged += _eightMeterView.UpdateChannelName;

            // Channel name changes from the take-list model go to all three meter views and,
            // further down, to the take list page, so a rename made anywhere appears in each of
            // them.
            tlm.ChannelNameChanged += _twelveMeterView.UpdateChannelName;

            tlm.ChannelNameChanged += _sixteenMeterView.UpdateChannelName;

            // Create the Take List View
            _TakeListViewModel = new TakeListViewModel(tlm, con, tpm);
            // Playing a selected take is requested through the transport view model but carried
            // out by the take list view model.
            _TransportViewModel.PlaySelectedTake += _TakeListViewModel.OnPlaySelectedTake;
            NewTabSelected += _TakeListViewModel.OnTabSelected;

            // The take list page and its view model talk both ways. Device-side take list and
            // parameter changes refresh the page, and user selections and edits go back to the
            // view model. Track renames go straight to the take-list model.
            Views.TakeListView.TakeListPage TakeListView = new Views.TakeListView.TakeListPage(_TakeListViewModel) { BindingContext = _TakeListViewModel };
            _TakeListViewModel.TakeListChangedByDevice += TakeListView.OnTakeListChanged;
            _TakeListViewModel.TakeParameterUpdatedByDevice += TakeListView.OnTakeParameterUpdated;

            TakeListView.SelectedTakeParameterChanged += _TakeListViewModel.OnSelectedTakeUpdated;
            TakeListView.NewTakeSelected += _TakeListViewModel.OnNewTakeSelected;

            TakeListView.TrackNameUpdated += tlm.ChannelNameUpdateRequest;
            tlm.ChannelNameChanged += TakeListView.UpdateChannelName;

            // The transport bar keeps a reference to the take list page, as it does to the
            // metadata bar.
            TransportControlBar.TakePage = TakeListView;

            _TransportViewModel.TransportStateUpdated += _TakeListViewModel.UpdateTransportState;


            // Create the Reports View
            Views.ReportsView.ReportsTab Reports = new Views.ReportsView.ReportsTab(srm, tpm);

            // Create and send events to the busy modal
            srm.GeneratingReport += ShowBusyModal;
            // Report generation shows the busy modal, which locks navigation until
            // GenerationComplete hides it, or until a connection status change closes it.
            srm.GenerationComplete += HideBusyModal;

            // Create and send events to the global MessageBox
            srm.SendUIAlert += DisplayAlertToUser;

            // Setup the Conn UI ViewModel
            _ConnectionDialogViewModel = new ConnectionDialogViewModel(con);
            // The device list dialog is shown and hidden through these events and also by the
            // dialog's own cancel button. ShowConnectionDialog and HideConnectionDialog keep
            // ShowingConnectionDialog and the nav lock in step.
            _ConnectionDialogViewModel.ShowDeviceList += OnShowDeviceList;
            _ConnectionDialogViewModel.HideDeviceList += OnHideDeviceList;
            ContentView ConnectionDialog = new Views.Connection.ConnectionDialog(_ConnectionDialogViewModel);
            ((Views.Connection.ConnectionDialog)ConnectionDialog).DeviceListCancel += OnHideDeviceList;

            _PasswordViewModel = new PasswordViewModel(con);
            // Password screen requests come from the connection model itself, not from the
            // password view model, which only backs the prompt view.
            con.ShowPasswordScreen += OnShowPassword;
            con.HidePasswordScreen += OnHidePassword;
            ContentView PasswordPrompt = new Views.RemotePassword.PasswordPrompt(_PasswordViewModel);


            //  Setup the "little knobs for the tabs at the bottom of the screen
            EightChannelNav1.ButtonReleased += HandleNavigationButtonPress;
            // Every navigation button shares one handler, which tells them apart by comparing the
            // sender with each button field.
            EightChannelNav2.ButtonReleased += HandleNavigationButtonPress;
            EightChannelNav3.ButtonReleased += HandleNavigationButtonPress;
            EightChannelNav4.ButtonReleased += HandleNavigationButtonPress;

            TwelveChannelNav1.ButtonReleased += HandleNavigationButtonPress;

            SixteenChannelNav1.ButtonReleased += HandleNavigationButtonPress;
            SixteenChannelNav2.ButtonReleased += HandleNavigationButtonPress;

            BusesNav.ButtonReleased += HandleNavigationButtonPress;
            OutputsNav.ButtonReleased += HandleNavigationButtonPress;

            TakeListNav.ButtonReleased += HandleNavigationButtonPress;
            ReportsNav.ButtonReleased += HandleNavigationButtonPress;
            PrefsNav.ButtonReleased += HandleNavigationButtonPress;
            RoutingNav.ButtonReleased += HandleNavigationButtonPress;

            // Setup the Channel Settings View
            _channelSettings = new Views.ChannelSettings.ChannelSettings(_ChannelsViewModel, _ConnectionViewModel.ConnectionButtonPressed, _ConnectionViewModel.ConnectionStatus) { BindingContext = _ChannelsViewModel };
            // The file-transfer view receives the same connection members as the channel settings
            // view, plus the controller, and is bound to the channels view model.
            ftv = new Views.FileTransfer.FileTransfer(_ConnectionViewModel.ConnectionButtonPressed, _ConnectionViewModel.ConnectionStatus, controller) { BindingContext = _ChannelsViewModel };

            // Handle Common Events
            _channelSettings.ChannelNameChanged += tlm.ChannelNameUpdateRequest;
            _channelSettings.ChannelFaderUpdated += _SettingsModel.FaderLevelChangeRequest;
            _channelSettings.ChannelTrimUpdated += _SettingsModel.TrimLevelChangeRequest;
            _channelSettings.ChannelPanUpdated += _SettingsModel.PanLevelChangeRequest;

            // NEW Channel Carousel
            _channelSettings.SwitchChannelShowing += ShowNEWChannelSettings;

            //  Attach more event handlers
            _channelSettings.HideSettings += HideChannelSettings;

            // Both settings panes, the bus view and the meter views report refused arm attempts
            // through the same OnShowCantArmAlert handler.
            _channelSettings.ShowCantArmAlert += OnShowCantArmAlert;

            // Source changes that conflict with routing come back here, so the user can either
            // confirm a forced change or just read the reason.
            _channelSettings.NotifyChannelSourceRestricted += OnChannelSourceRestricted;

            // Create the buses view

            linkedStateManager.BusesViewModel = _busesViewModel;

            // One BusesView instance serves both the Buses and Outputs tabs.
            // ConfigureBusOutputView switches it between the two modes, and the bus and output
            // fader preferences are applied separately.
            _busView = new Views.Buses.BusesView(_busesViewModel, _ConnectionViewModel.ConnectionStatus) { BindingContext = _busesViewModel };

            // Handle Common Events
            _busView.ShowCantArmAlert += OnShowCantArmAlert;

            _busView.ShowBusSettings += ShowBusSettings;

            _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
            _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
            _busView.UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            // Setup the Bus Settings View
            _busSettings = new Views.Buses.BusSettings(_busesViewModel, _ConnectionViewModel.ConnectionStatus) { BindingContext = _busesViewModel };


            // Handle Common Events
            _busSettings.ShowBusSettings += ShowNEWBusSettings;
            // In the bus settings pane, carousel moves go to ShowNEWBusSettings and closing goes
            // through HideBusSettings. Level and delay edits go straight to the settings model.
            _busSettings.HideSettings += HideBusSettings;
            _busSettings.ChannelFaderUpdated += _SettingsModel.FaderLevelChangeRequest;
            _busSettings.ChannelDelayUpdated += _SettingsModel.DelayTimeChangeRequest;

            _busSettings.ShowCantArmAlert += OnShowCantArmAlert;


            // Map Tabs to objects
            _pages = new Dictionary<Tabs, ContentView>  // Mapping of Tabs to Page objects
            {
                { Tabs._1_8,         _eightMeterView        },
                { Tabs._5_12,        _eightMeterView        },
                { Tabs._1_12,        _twelveMeterView       },
                { Tabs._1_16,        _sixteenMeterView      },
                { Tabs._1_32,        new Views.Meters.Channels1_32()   },
                { Tabs.Prefs,       _PreferencesViewModel   },
                { Tabs.Reports,     Reports                 },
                { Tabs.TakeList,    TakeListView            },
                { Tabs.Busy,        new Views.ReportsView.BusyModal() },
                { Tabs.Connection,  ConnectionDialog        },
                { Tabs.Password,    PasswordPrompt          },
                { Tabs.ChannelSettings, _channelSettings        },
                { Tabs.FileTransfer, ftv},
                { Tabs.Buses, _busView },
                { Tabs.Outputs, _busView    },
                { Tabs.BusSettings, _busSettings },
            };



            // Every page is stretched to fill TabContent and stacked. Pages are never removed, so
            // navigation works by raising one child to the top and lowering overlays.
            foreach (var v in _pages.Values)
            {
                AbsoluteLayout.SetLayoutBounds(v, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(v, AbsoluteLayoutFlags.All);
                TabContent.Children.Add(v);
            }

            //  Set the meters page as the first to show at app startup
            SetBottomContent(Tabs._1_8).Wait();

            // With a Bluetooth connection type the device picker is shown at startup.
            // ShowConnectionDialog also turns off auto-reconnect and closes the MIDI ports before
            // the user chooses a device.
            if (_ConnectionViewModel.ConnectionType == Models.Connection.ConnectionType.Bluetooth)
            {
                this.ShowConnectionDialog();
            }

            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).UpdateArmEnables(_PreferencesViewModel.ArmEnabled);
            (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).UpdateArmEnables(_PreferencesViewModel.ArmEnabled);
            (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).UpdateArmEnables(_PreferencesViewModel.ArmEnabled);
            (_pages[Tabs.Buses] as Views.Buses.BusesView).UpdateArmEnables(_PreferencesViewModel.ArmEnabled);

            // Applies the version-7 layout for the status known at construction, then subscribes
            // so that later support changes re-run it.
            EnableVersion7UI(con.ConnectionStatus, con.Version7FeaturesSupported).Wait();
            con.Version7FeaturesSupportChanged += OnVersion7SupportChanged;

            // The false-take button follows the connection model's support flag now and on every
            // later change.
            TransportControlBar.ShowFalseTakeButton(con.FalseTakeSupported);
            con.FalseTakeSupportChanged += OnFalseTakeSupportedChanged;

            _eightMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _twelveMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
            _sixteenMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);

            _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
            _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
        }

        /// <summary>
        /// Opens a settings pane for a signal tapped on the routing screen, but only while routing
        /// is on top and the unit is connected. Channel destinations are handed to
        /// ShowChannelSettingsFromRouting. Analog outputs and buses first switch the shared bus
        /// view into the matching mode, with bus signals whose byte value is above 43 dropped. The
        /// bus strip with that signal is then passed to ShowBusSettings as the sender. If no strip
        /// matches, no pane opens, but the bus view keeps the mode just set.
        /// </summary>
        public void ShowSettingsFromRouting(object sender, Views.Routing.ShowSettingsFromRoutingArg e)
        {
            if (_currentTabDisplayed != Tabs.Routing)
            {
                // if somehow we're receiving a request when we aren't on the routing page, just ignore it
                return;
            }
            else if (this._ConnectionViewModel.ConnectionStatus != ConnectionStatus.Connected)
            {
                return;
            }
            else
            {
                if (e.DestinationGroup == Views.Routing.RoutingGroups.Channel)
                {
                    // we're in a precursor version and can operate on the analog signals
                    ShowChannelSettingsFromRouting(e.Signal);
                    return;
                }
                else if (e.DestinationGroup == Views.Routing.RoutingGroups.AnalogOut)
                {
                    _busView.ConfigureBusOutputView(Views.Buses.BusesViewType.Output);
                }
                else if (e.DestinationGroup == Views.Routing.RoutingGroups.Bus)
                {
                    // ignore if we're in a digital monitor group destination
                    if ((byte)e.Signal > 43) { return; }
                    _busView.ConfigureBusOutputView(Views.Buses.BusesViewType.Bus);
                }
                else
                {
                    return;
                }
            }

            // we got there because the nav bar is visible
            // that being the case, we can operate on any signal now

            Views.Buses.BusStripView busStrip = _busView.StripViewList.Where(
                s => s.Channel == e.Signal
                ).FirstOrDefault();
            if (busStrip != null)
            {
                ShowBusSettings(busStrip, e);
            }
        }
         
        /// <summary>
        /// Moves to the main thread before showing any UI. When the restriction can be overridden,
        /// a confirmation dialog appears and OK re-applies the same source through SetSource with
        /// its second argument true. Otherwise a plain alert shows the message.
        /// </summary>
        void OnChannelSourceRestricted(object sender, OnChannelSourceRestricted e)
        {
            //passes the content to disable the need for future async calls
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if(e.CanForce)
                {
                    _alerts.ShowConfirmationDlg(title:  "Invalid Routing", message: e.Message, onOK:() => {
                            _ChannelsViewModel.SetSource((InputSource)e.Source, true);
                    }, onCancel: null);
                }
                else
                {
                    DisplayAlertToUser(this, new AlertArgs("Invalid Routing", e.Message, "OK"));
                }
            });
        }

        /// <summary>
        /// Shared by every view that can refuse an arm request; the alert text is fixed.
        /// </summary>
        private void OnShowCantArmAlert(object sender, EventArgs e)
        {
            // passes the content to disable the need for future async calls
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DisplayAlertToUser(this, new AlertArgs("Track(s) cannot be armed", "Please check record media is available and that tracks are routed in 'Track to Media Routing' menu.", "OK"));
            });
        }

        /// <summary>
        /// Event handlers must return void, so this wrapper awaits the Task-returning version.
        /// ShowChannelSettingsFromRouting calls that version directly so it can wait for navigation
        /// to finish before looking up the strip.
        /// </summary>
        async void HandleNavigationButtonPress(object sender, EventArgs args)
        {
            await HandleNavigationButtonPressAsync(sender, args);
        }
        //  Handle the button presses on the little knobs at the bottom of the screen
        async Task HandleNavigationButtonPressAsync(object sender, EventArgs args)
        {
            // Track Changes in Model
            ModelID currentModel = _ConnectionViewModel.DeviceModel;
            // Model and plugin are read fresh on every press, so the same button can open
            // different banks. EightChannelNav2 opens Tabs._5_12 on ModelID._833 with the extended
            // channel plugin and Tabs._9_16 otherwise. EightChannelNav3 opens Tabs._13_20 on
            // ModelID._888 with the plugin and Tabs._17_24 otherwise.
            bool extendedPlugin = _ConnectionViewModel.DevicePlugins.HasFlag(PluginIDs.ExtendedChannelPlugin);

            // firmware based
            if (sender == EightChannelNav1)
            {
                await SetBottomContent(Tabs._1_8);
            }
            else if (sender == EightChannelNav2)
            {
                if (currentModel == ModelID._833 && extendedPlugin)
                {
                    await SetBottomContent(Tabs._5_12);
                }
                else
                {
                    await SetBottomContent(Tabs._9_16);
                }

            }
            else if (sender == EightChannelNav3)
            {
                if (currentModel == ModelID._888 && extendedPlugin)
                {
                    await SetBottomContent(Tabs._13_20);
                }
                else
                {
                    await SetBottomContent(Tabs._17_24);
                }
            }
            else if (sender == EightChannelNav4)
            {
                await SetBottomContent(Tabs._25_32);
            }
            else if (sender == TwelveChannelNav1)
            {
                await SetBottomContent(Tabs._1_12);
            }
            else if (sender == SixteenChannelNav1) await SetBottomContent(Tabs._1_16);
            else if (sender == SixteenChannelNav2) await SetBottomContent(Tabs._17_32);

            // A second if chain starts here. The sender equals at most one button, so at most one
            // SetBottomContent call runs per press.
            if (sender == RoutingNav) await SetBottomContent(Tabs.Routing);

            else if (sender == BusesNav)
            {
                // The bus view's own toggle state is applied before navigating, and the Buses case
                // in SetBottomContent then applies the stored preference. If the nav bar is
                // locked, SetBottomContent returns early and only this toggled value is applied.
                _busView.SetBusFadersUsable(_busView.BusFadersToggled);
                await SetBottomContent(Tabs.Buses);
            }
            else if (sender == OutputsNav)
            {
                _busView.SetOutputFadersUsable(_busView.OutputFadersToggled);
                await SetBottomContent(Tabs.Outputs);
            }

            else if (sender == TakeListNav) await SetBottomContent(Tabs.TakeList);
            else if (sender == ReportsNav) await SetBottomContent(Tabs.Reports);
            else if (sender == PrefsNav) await SetBottomContent(Tabs.Prefs);
        }


        /// <summary>
        /// Arm lock from the transport bar or the preferences page. It is stored in preferences and
        /// applied to every view with arm buttons: the three meter views and the bus view.
        /// </summary>
        public void OnArmok(object sender, Views.TranportControls.LockStatusArgs args)
        {
            _PreferencesViewModel.ArmEnabled = args.LockEnabled;

            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).UpdateArmEnables(args.LockEnabled);
            (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).UpdateArmEnables(args.LockEnabled);
            (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).UpdateArmEnables(args.LockEnabled);
            (_pages[Tabs.Buses] as Views.Buses.BusesView).UpdateArmEnables(args.LockEnabled);
        }

        /// <summary>
        /// Only records the transport lock in preferences; no view is updated here.
        /// </summary>
        public void OnTranok(object sender, Views.TranportControls.LockStatusArgs args)
        {
            _PreferencesViewModel.TransportEnabled = args.LockEnabled;
        }

        /// <summary>
        /// Mute lock reaches only the three channel meter views. EnableMuteLock also comes through
        /// here after reading the button's final state.
        /// </summary>
        public void OnMuteLock(object sender, Views.TranportControls.LockStatusArgs args)
        {
            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).UpdateMuteEnables(args.LockEnabled);
            (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).UpdateMuteEnables(args.LockEnabled);
            (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).UpdateMuteEnables(args.LockEnabled);
        }

        //  Handle the transition from one main view to another
        async Task SetBottomContent(Tabs newTab, bool force = false, bool forceUnsolo = false)
        {
            // The single navigation routine. newTab is the logical tab, and newTabToDisplay
            // becomes the page that actually shows it: one 8-channel view shows every eight-wide
            // bank, and one 16-channel view shows both sixteen-wide banks. force bypasses the nav
            // lock, and forceUnsolo clears an open settings channel's solo even when no pane is
            // marked displayed. setOnlyCurrentTab is true only for Routing, where it makes the
            // routing view visible and shows the multi-group toggle.
            bool setOnlyCurrentTab = false;

            // Settings tabs never reach the page switch. Asking for them only puts MidiBankHelper
            // into single-view mode, bus or channel flavour, and returns before the lock check.
            // The panes themselves are raised by the Show*Settings handlers.
            if (newTab == Tabs.BusSettings)
            {
                MidiBankHelper.BusesOrOuts = Views.Buses.BusesViewType.Bus;
                MidiBankHelper.SingleViewMode = true;
                return;
            }
            else if (newTab == Tabs.ChannelSettings)
            {
                MidiBankHelper.BusesOrOuts = Views.Buses.BusesViewType.None;
                MidiBankHelper.SingleViewMode = true;
                return;
            }

            // Overlays set _navBarDisabled. Callers that must navigate regardless, such as
            // OnConnectionStatusChanged after a connect, pass force.
            if (_navBarDisabled && !force)
            {
                return;
            }

            // A request for no tab falls back to the first 8-channel bank.
            if (newTab == Tabs.None) newTab = Tabs._1_8;

            bool mustUnsolo = (forceUnsolo) || (_isSettingsDisplayed); // if we're switching page, we leave behind the solo slots

            // This handles leaving a settings pane. An open channel pane that is soloing sends a
            // solo change request for its channel. An open bus pane showing a bus, not an output,
            // toggles that bus's solo when it is on. Both happen only when mustUnsolo holds, which
            // is always the case while _isSettingsDisplayed is true.
            if (_currentContentDisplayed == Tabs.ChannelSettings)
            {
                // Business Logic: now handled by SoloStatusChangeRequest in Channel Select 
                if (mustUnsolo && _ChannelsViewModel.Soloing)
                {
                    _SettingsModel.SoloStatusChangeRequest(this, new ChannelEventArg(_ChannelsViewModel.Channel, SignalType.Channel_asActual, true));
                }
            }
            else if (_currentContentDisplayed == Tabs.BusSettings && !_busSettings.IsOutput)
            {
                if (mustUnsolo && (_busesViewModel.GetSolo(_busesViewModel.CurrentChannel)))
                {
                    _busesViewModel.ToggleBusSolo(_busesViewModel.CurrentChannel, true);
                }
            }

            // Each meter case sets the controller's MeterGroup, restores a bank saved in
            // _lastBank, selects the bank on the shared view and marks FullMetersDisplayed. The
            // non-meter cases set MeterGroup to None and save the current content in _lastBank, so
            // the next meter tab can restore it.
            Tabs newTabToDisplay = newTab;
            bool FullMetersDisplayed = false;
            switch (newTab)
            {
                case Tabs.None:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.None;
                    _ChannelsViewModel.MeterUpdateSink = null;
                    return;

                // Every channel bank puts MidiBankHelper in channel mode first, while Buses,
                // Outputs and Returns use bus mode.
                case Tabs._1_8:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan1_8;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks._1);
                    (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetTrackNames(_ChannelsViewModel.NextTake);
                    newTabToDisplay = Tabs._1_8;
                    FullMetersDisplayed = true;
                    break;

                case Tabs._5_12:
                case Tabs._13_20:
                    MidiBankHelper.InitForChMode();
                    // Both plugin banks reuse the 8-channel page. Tabs._5_12 selects the Plugin833
                    // bank with Chan5_12 meters, and Tabs._13_20 selects the Plugin888 bank with
                    // Chan13_20 meters.
                    EightSeriesChannelBanks bank = (newTab == Tabs._5_12) ? EightSeriesChannelBanks.Plugin833 : EightSeriesChannelBanks.Plugin888;
                    MeterGroup group =
                        (newTab == Tabs._5_12
                        ? MeterGroup.Chan5_12
                        : MeterGroup.Chan13_20);
                    _MidiController.MeterGroup = group;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(bank);
                    (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetTrackNames(_ChannelsViewModel.NextTake);
                    newTabToDisplay = Tabs._1_8;
                    FullMetersDisplayed = true;
                    break;

                case Tabs._9_16:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan9_16;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks._2);
                    (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetTrackNames(_ChannelsViewModel.NextTake);
                    newTabToDisplay = Tabs._1_8;
                    FullMetersDisplayed = true;
                    break;

                case Tabs._17_24:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan17_24;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    // Tabs._17_24 and Tabs._25_32 set no bank here. The bank switch after this
                    // switch statement selects bank 3 or 4 when the logical tab changed.
                    newTabToDisplay = Tabs._1_8;
                    FullMetersDisplayed = true;
                    break;

                case Tabs._25_32:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan25_32;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    newTabToDisplay = Tabs._1_8;
                    FullMetersDisplayed = true;
                    break;

                case Tabs._1_12:
                    MidiBankHelper.InitForChMode();
                    // The 12-channel page uses the Chan1_16 meter group, the same group as
                    // Tabs._1_16.
                    _MidiController.MeterGroup = MeterGroup.Chan1_16;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).SetCurrentBank(EightSeriesChannelBanks._1);
                    (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).SetTrackNames(_ChannelsViewModel.NextTake);
                    FullMetersDisplayed = true;
                    newTabToDisplay = Tabs._1_12;
                    break;

                case Tabs._1_16:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan1_16;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).SetCurrentBank(EightSeriesChannelBanks._1);
                    (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).SetTrackNames(_ChannelsViewModel.NextTake);
                    FullMetersDisplayed = true;
                    newTabToDisplay = Tabs._1_16;
                    break;

                case Tabs._17_32:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan17_32;
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).SetCurrentBank(EightSeriesChannelBanks._2);
                    (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).SetTrackNames(_ChannelsViewModel.NextTake);
                    newTabToDisplay = Tabs._1_16;
                    FullMetersDisplayed = true;
                    break;

                case Tabs._1_32:
                    MidiBankHelper.InitForChMode();
                    _MidiController.MeterGroup = MeterGroup.Chan1_32;
                    break;

                case Tabs.Returns:
                    MidiBankHelper.InitForBusMode();
                    _MidiController.MeterGroup = MeterGroup.Returns;
                    break;

                case Tabs.Buses:
                    MidiBankHelper.InitForBusMode();
                    // On ModelID._833, buses and outputs share one page and one combined meter
                    // group, which matches OnModelChanged hiding the Outputs button for that
                    // model.
                    _MidiController.MeterGroup = (_ConnectionViewModel.DeviceModel == ModelID._833) ? MeterGroup.BusesOutputs833 : MeterGroup.Buses;
                    _busView.ConfigureBusOutputView(Views.Buses.BusesViewType.Bus);
                    _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    newTabToDisplay = Tabs.Buses;
                    FullMetersDisplayed = true;
                    _busViewLoaded = true;
                    break;

                case Tabs.Outputs:
                    MidiBankHelper.InitForBusMode();
                    _MidiController.MeterGroup = MeterGroup.Outputs;
                    _busView.ConfigureBusOutputView(Views.Buses.BusesViewType.Output);
                    _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
                    if (_lastBank != Tabs.None)
                    {
                        _currentContentDisplayed = _lastBank;
                        _lastBank = Tabs.None;
                    }
                    newTabToDisplay = Tabs.Outputs;
                    FullMetersDisplayed = true;
                    _outputViewLoaded = true;
                    break;

                // Prefs keeps newTabToDisplay as Tabs.Prefs; it only sets MeterGroup to None and
                // remembers the bank to return to.
                case Tabs.Prefs:
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    break;

                case Tabs.Routing:
                    // The routing view is built on first use inside Task.Run, and only after that
                    // task completes is it added to MainScreen, in column 0 across rows 0 and 1.
                    // That placement is outside TabContent, which is why later code shows it
                    // through IsVisible and never raises it.
                    if (_routingView == null)
                    {
                        // hack to force a loading dialog to actually be shown
                        LoadingUI.IsVisible = true;
                        await Task.Run(async () =>
                        {
                            _routingView = new Views.Routing.RoutingView(_routingViewModel, _busesViewModel, _ChannelsViewModel) { BindingContext = _routingViewModel };
                            await _routingView.GenerateElements();
                        });

                        MainScreen.Children.Add(_routingView, 0, 1, 0, 2);
                        LoadingUI.IsVisible = false;
                    }
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    newTabToDisplay = Tabs.Routing;  // Go to the Routing Screen
                    setOnlyCurrentTab = true;
                    break;

                case Tabs.TakeList:
                    // The take list needs protocol version 1, and reports need version 2. Below
                    // that, the request returns before anything changes, including the button
                    // highlight. OnProtocolVersionChanged applies the take-list threshold when the
                    // version drops while that tab is showing.
                    if (_ConnectionViewModel.ProtocolVersion < 1) return;
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    break;

                case Tabs.Reports:
                    if (_ConnectionViewModel.ProtocolVersion < 2) return;
                    _MidiController.MeterGroup = MeterGroup.None;
                    _lastBank = _currentContentDisplayed;
                    break;
            }

            // Has there been any change in tab to need the app to re-negotiate with unit
            if (FullMetersDisplayed && newTab != _currentContentDisplayed)
            {
                (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetTrackNames(_ChannelsViewModel.NextTake);
                // This runs only when a meter tab differs from the logical tab in effect, after
                // any _lastBank restore. The track names were refreshed just above. Each case
                // compares the 8-channel view's Bank and sets it only when it differs; for
                // example, moving from Tabs._9_16 to Tabs._17_24 changes Bank from _2 to _3. Tabs
                // shown on other pages fall to default.
                switch (newTab)
                {
                    case Tabs._1_8:
                        if ((_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank != EightSeriesChannelBanks._1)
                        {
                            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks._1);
                        }
                        break;
                    case
                        Tabs._5_12:
                        if ((_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank != EightSeriesChannelBanks.Plugin833)
                        {
                            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks.Plugin833);
                        }
                        break;
                    case Tabs._13_20:
                        if ((_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank != EightSeriesChannelBanks.Plugin888)
                        {
                            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks.Plugin888);
                        }
                        break;
                    case Tabs._9_16:
                        if ((_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank != EightSeriesChannelBanks._2)
                        {
                            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks._2);
                        }
                        break;
                    case Tabs._17_24:
                        if ((_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank != EightSeriesChannelBanks._3)
                        {
                            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks._3);
                        }
                        break;
                    case Tabs._25_32:
                        if ((_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank != EightSeriesChannelBanks._4)
                        {
                            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).SetCurrentBank(EightSeriesChannelBanks._4);
                        }
                        break;
                    default:
                        break;
                }
            }

            // With a settings pane open, the channel meter sink is pointed at the destination
            // page, or set to null when that tab has no _pages entry, as with Tabs.Routing. Both
            // settings panes are then lowered beneath the other pages.
            if (_isSettingsDisplayed)
            {
                ContentView newPage = null;
                _pages.TryGetValue(newTabToDisplay, out newPage);
                _ChannelsViewModel.MeterUpdateSink = (newPage as SuperWingman.Meters.IMeterUpdateSink);
                TabContent.LowerChild(_pages[Tabs.BusSettings]);
                TabContent.LowerChild(_pages[Tabs.ChannelSettings]);
            }

            // Change the screens only if we have a different screen than is current
            if (_currentTabDisplayed != newTabToDisplay)
            {
                // Meter targets change only on an actual page change. The bus view model feeds the
                // Buses/Outputs page, and the channels view model feeds any other page in _pages.
                // A page that is not an IMeterUpdateSink leaves the sink null.
                if (newTab == Tabs.Buses || newTab == Tabs.Outputs)
                {
                    ContentView newPage = null;
                    _pages.TryGetValue(newTabToDisplay, out newPage);
                    _busesViewModel.MeterUpdateSink = (newPage as SuperWingman.Meters.IMeterUpdateSink);
                }
                else if (_pages.ContainsKey(newTabToDisplay))
                {
                    ContentView newPage = null;
                    _pages.TryGetValue(newTabToDisplay, out newPage);
                    _ChannelsViewModel.MeterUpdateSink = (newPage as SuperWingman.Meters.IMeterUpdateSink);
                }

                // Routing lives outside TabContent, so it is never raised. Instead the routing
                // view's IsVisible follows setOnlyCurrentTab, which hides it on every other page
                // change.
                if (newTab != Tabs.Routing)
                {
                    TabContent.RaiseChild(_pages[newTabToDisplay]);
                }
                if (_routingView != null)
                {
                    _routingView.IsVisible = setOnlyCurrentTab;
                }
            }

            // Highlight just the selected button
            var newBtnSelected = _btnImages[newTab];
            // newTab, not newTabToDisplay, picks the button, so Tabs._13_20 lights
            // EightChannelNav3 even though the 8-channel page is the one shown. Every other mapped
            // button is dimmed explicitly.
            newBtnSelected.SelectImage(true);
            foreach (var btnPair in _btnImages)
            {
                if (btnPair.Value != newBtnSelected) { btnPair.Value.SelectImage(false); }
            }

            // Let the ViewModel know that we've changed tabs so that it can disable the RecordAvailableFlashing when it's not on the transport page
            NewTabSelected(this, new NewTabSelectedArgs(newTab));
            // Channel controls on the transport bar follow whether the logical tab shows meters,
            // and the multi-routing-group toggle appears only on the routing screen.
            TransportControlBar.ShowHideChannelControls(newTab.IsShowingMeters());
            TransportControlBar.ShowMultiRoutinGroupsToggle(setOnlyCurrentTab);


            // Both trackers are updated last, after every early return, so a blocked or rejected
            // request leaves them unchanged. HideChannelSettings and HideBusSettings overwrite
            // _currentTabDisplayed again after this returns.
            _currentTabDisplayed = newTabToDisplay;
            _currentContentDisplayed = newTab;

        }
        /// <summary>
        /// Rebuilds the bottom bar for the connected model by enabling, showing and sizing each
        /// button's grid column; a zero-width column collapses the slot. ModelID.Scorpio gets all
        /// four 8-channel banks and Outputs. ModelID._833 keeps the first bank, the 1-12 button
        /// only with the extended plugin, and a bus/output button. ModelID._888 gets banks one and
        /// two, plus 13-20 with the plugin. Any other model leaves the bar unchanged, and
        /// EnableVersion7UI also shows or hides the 16-channel buttons.
        /// </summary>
        void OnModelChanged(object sender, EventArgs arg)
        {
            bool extendedPlugin = _ConnectionViewModel.DevicePlugins.HasFlag(PluginIDs.ExtendedChannelPlugin);
            ModelID model = _ConnectionViewModel.DeviceModel;
            switch (model)
            {
                case ModelID.Scorpio:
                    EightChannelNav2.SetImages(Graphics.Art._9_16White, Graphics.Art._9_16Gray);
                    EightChannelNav2.IsEnabled = true;
                    EightChannelNav2.IsVisible = true;
                    EightChannelNav2Col.Width = GridLength.Star;

                    EightChannelNav3.SetImages(Graphics.Art._17_24White, Graphics.Art._17_24Gray);
                    EightChannelNav3.IsEnabled = true;
                    EightChannelNav3.IsVisible = true;
                    EightChannelNav3Col.Width = GridLength.Star;

                    EightChannelNav4.IsEnabled = true;
                    EightChannelNav4.IsVisible = true;
                    EightChannelNav4Col.Width = GridLength.Star;

                    TwelveChannelNav1.IsEnabled = false;
                    TwelveChannelNav1.IsVisible = false;
                    TwelveChannelNav1Col.Width = 0;

                    BusesNav.SetImages(Graphics.Art.BusesWhite, Graphics.Art.BusesGray);

                    OutputsCol.Width = GridLength.Star;
                    OutputsNav.IsEnabled = true;
                    OutputsNav.IsVisible = true;
                    break;
                case ModelID._833:
                    EightChannelNav2.IsVisible = false;
                    EightChannelNav2.IsEnabled = false;
                    EightChannelNav2Col.Width = 0;

                    TwelveChannelNav1.IsEnabled = extendedPlugin;
                    TwelveChannelNav1.IsVisible = extendedPlugin;
                    TwelveChannelNav1Col.Width = extendedPlugin ? GridLength.Star : 0;

                    SixteenChannelNav1.IsEnabled = false;
                    SixteenChannelNav1.IsVisible = false;
                    SixteenChannelNav1Col.Width = 0;

                    EightChannelNav3.IsEnabled = false;
                    EightChannelNav3.IsVisible = false;
                    EightChannelNav3Col.Width = 0;

                    EightChannelNav4.IsEnabled = false;
                    EightChannelNav4.IsVisible = false;
                    EightChannelNav4Col.Width = 0;

                    SixteenChannelNav2.IsEnabled = false;
                    SixteenChannelNav2.IsVisible = false;
                    SixteenChannelNav2Col.Width = 0;

                    BusesNav.SetImages(Graphics.Art.BusOutWhite, Graphics.Art.BusOutGray);

                    OutputsCol.Width = 0;
                    OutputsNav.IsEnabled = false;
                    OutputsNav.IsVisible = false;
                    break;
                case ModelID._888:
                    EightChannelNav2.SetImages(Graphics.Art._9_16White, Graphics.Art._9_16Gray);
                    EightChannelNav2.IsEnabled = true;
                    EightChannelNav2.IsVisible = true;
                    EightChannelNav2Col.Width = GridLength.Star;

                    EightChannelNav3.SetImages(Graphics.Art._13_20White, Graphics.Art._13_20Grey);
                    EightChannelNav3.IsVisible = extendedPlugin;
                    EightChannelNav3.IsEnabled = extendedPlugin;
                    EightChannelNav3Col.Width = extendedPlugin ? GridLength.Star : 0;

                    EightChannelNav4.IsEnabled = false;
                    EightChannelNav4.IsVisible = false;
                    EightChannelNav4Col.Width = 0;

                    TwelveChannelNav1.IsEnabled = false;
                    TwelveChannelNav1.IsVisible = false;
                    TwelveChannelNav1Col.Width = 0;

                    SixteenChannelNav2.IsEnabled = false;
                    SixteenChannelNav2.IsVisible = false;
                    SixteenChannelNav2Col.Width = 0;

                    BusesNav.SetImages(Graphics.Art.BusesWhite, Graphics.Art.BusesGray);

                    OutputsCol.Width = GridLength.Star;
                    OutputsNav.IsEnabled = true;
                    OutputsNav.IsVisible = true;
                    break;
            }
            _previousModel = _ConnectionViewModel.DeviceModel;
        }

        //  Handle connection status changes
        public async void OnConnectionStatusChanged(object sender, ConnectStatusArgs args)
        {
            // On connect, the device picker closes. The first connect, while
            // MidiBankHelper.MeterGroupValid is false, marks it valid and forces navigation to
            // Tabs._1_8 past any nav lock. Later connects with a settings pane open re-run
            // SetBottomContent for the logical content; for Tabs.ChannelSettings or
            // Tabs.BusSettings that only re-applies the single-view flags.
            if (args.Status == ConnectionStatus.Connected)
            {
                HideConnectionDialog();
                if (!MidiBankHelper.MeterGroupValid)
                {
                    MidiBankHelper.MeterGroupValid = true;
                    await SetBottomContent(Tabs._1_8, force: true);
                }
                else if (_isSettingsDisplayed)
                {
                    if (_currentContentDisplayed != Tabs.None)
                    {
                        await SetBottomContent(_currentContentDisplayed, force: true); //assume settings were on from before
                    }
                }
            }
            else if (args.Status == ConnectionStatus.NotConnected || args.Status == ConnectionStatus.NoMidiConnections)
            {
                // This mirrors the exit path of ToggleFileTransferScreen, including resetting
                // _showingFileTransferScreen.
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
                    // Clearing _isSettingsDisplayed here means the check just below does not also
                    // navigate when the file-transfer screen was what set it.
                    _isSettingsDisplayed = false;
                    _showingFileTransferScreen = false;
                }
                // An open settings pane is left for the saved logical tab. The call is not forced,
                // so it is ignored while an overlay holds the nav lock.
                if (_isSettingsDisplayed)
                {
                    await SetBottomContent(_previousContentDisplayed);
                }

                // This reset runs for both disconnect statuses, whether or not a pane or the
                // file-transfer screen was open.
                _busesViewModel.SetToDefaults();
                _routingViewModel.ClearChannelNames();
            }

            (_pages[Tabs.ChannelSettings] as Views.ChannelSettings.ChannelSettings).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs.Buses] as Views.Buses.BusesView).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs.BusSettings] as Views.Buses.BusSettings).OnConnectionStatusChanged(args.Status);
            // Every status, not only connect or disconnect, is passed to all status-aware views;
            // the routing view is included only once it exists.
            _routingView?.OnConnectionStatusChanged(args.Status);

            // A busy modal left over from report generation is closed on any status change, which
            // also releases the nav lock it held.
            if (_ShowingBusy)
            {
                HideBusy();
            }
        }

        /// <summary>
        /// Passes a status to four of the views that OnConnectionStatusChanged also updates, with
        /// none of its navigation, dialog or busy-modal handling.
        /// </summary>
        public void OnConnected(object sender, ConnectStatusArgs args)
        {
            (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs.ChannelSettings] as Views.ChannelSettings.ChannelSettings).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs.Buses] as Views.Buses.BusesView).OnConnectionStatusChanged(args.Status);
            (_pages[Tabs.BusSettings] as Views.Buses.BusSettings).OnConnectionStatusChanged(args.Status);
        }

        /// <summary>
        /// Turns a failed connection attempt reported by the MIDI controller into the alert that
        /// matches its reason.
        /// </summary>
        private void OnConnectionFailed(object sender, ConnectionFailedEventArgs e)
        {
            ShowConnectionFailedAlert(e.Reason);
        }

        /// <summary>
        /// Re-applies the version-7 layout from the sender's own status and support flag. A sender
        /// that is not an IConnectionModel is ignored.
        /// </summary>
        private async void OnVersion7SupportChanged(object sender, EventArgs e)
        {
            IConnectionModel connectionModel = sender as IConnectionModel;
            if (connectionModel != null)
            {
                await EnableVersion7UI(connectionModel.ConnectionStatus, connectionModel.Version7FeaturesSupported);
            }
        }

        /// <summary>
        /// Shows or hides the false-take button whenever the connection model reports a change in
        /// support.
        /// </summary>
        private void OnFalseTakeSupportedChanged(object sender, bool supported)
        {
            TransportControlBar.ShowFalseTakeButton(supported);
        }

        /// <summary>
        /// Called with true from every branch of EnableVersion7UI. The value actually sent to the
        /// meter views is the one read back from the button, not the argument.
        /// </summary>
        private void EnableMuteLock(bool enable)
        {
            TransportControlBar.EnableMuteLock(enable);
            enable = TransportControlBar.GetMuteEnabled(); // If the button state is overridden during disabling, this lets the GUI know
            OnMuteLock(this, new Views.TranportControls.LockStatusArgs(enable));
        }

        /// <summary>
        /// Decides which 16-channel buttons exist, whether the channel views' faders are usable,
        /// and the value of FW7Supported, from connection status and version-7 support.
        /// legacyModeRequired becomes true when the logical tab in _currentContentDisplayed cannot
        /// be shown in the new layout, and the page then falls back to Tabs._1_8. Only
        /// ConnectionStatus.NotConnected takes the disconnected branch; any other status,
        /// NoMidiConnections included, is handled as connected.
        /// </summary>
        private async Task EnableVersion7UI(ConnectionStatus status, bool v7Supported)
        {
            bool legacyModeRequired = false;
            if (status == ConnectionStatus.NotConnected)
            {
                // when we lose connection, everything is enabled by default (allow user to see greyed out button)
                SixteenChannelNav1.IsEnabled = true;
                SixteenChannelNav1.IsVisible = true;
                SixteenChannelNav1Col.Width = GridLength.Star;
                SixteenChannelNav2.IsEnabled = true;
                SixteenChannelNav2.IsVisible = true;
                SixteenChannelNav2Col.Width = GridLength.Star;

                // Channel faders are made unusable while disconnected, while bus and output faders
                // keep their stored preferences.
                _eightMeterView.SetFadersUsable(false);
                _twelveMeterView.SetFadersUsable(false);
                _sixteenMeterView.SetFadersUsable(false);
                _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
                FW7Supported = false;
                EnableMuteLock(true);
            }
            else
            {
                // when connected, the state of the GUI is a function of FW7 support and negotiate available meters
                ModelID currentModel = _ConnectionViewModel.DeviceModel;
                bool extendedPlugin = _ConnectionViewModel.DevicePlugins.HasFlag(PluginIDs.ExtendedChannelPlugin);

                if (v7Supported)
                {
                    // With version-7 support, the model decides the 16-channel buttons and which
                    // banks are not allowed. For example, ModelID._833 on Tabs._9_16 sets
                    // legacyModeRequired, so the page returns to Tabs._1_8. ModelID._888 can stay
                    // on Tabs._13_20 only with the extended plugin. Models other than _833 and
                    // _888 fall through the default label into the ModelID.Scorpio layout.
                    switch (currentModel)
                    {
                        case ModelID._833:
                            SixteenChannelNav1.IsEnabled = false;
                            SixteenChannelNav1.IsVisible = false;
                            SixteenChannelNav1Col.Width = 0;
                            SixteenChannelNav2.IsEnabled = false;
                            SixteenChannelNav2.IsVisible = false;
                            SixteenChannelNav2Col.Width = 0;
                            legacyModeRequired =
                                _currentContentDisplayed == Tabs._9_16 ||
                                _currentContentDisplayed == Tabs._17_24 ||
                                _currentContentDisplayed == Tabs._25_32 ||
                                _currentContentDisplayed == Tabs._1_16 ||
                                _currentContentDisplayed == Tabs._17_32 ||
                                _currentContentDisplayed == Tabs._13_20 ||
                                _currentContentDisplayed == Tabs._5_20 ||
                                (_currentContentDisplayed == Tabs._5_12 && !extendedPlugin);
                            break;
                        case ModelID._888:
                            SixteenChannelNav1.IsEnabled = true;
                            SixteenChannelNav1.IsVisible = true;
                            SixteenChannelNav1Col.Width = GridLength.Star;
                            SixteenChannelNav2.IsEnabled = false;
                            SixteenChannelNav2.IsVisible = false;
                            SixteenChannelNav2Col.Width = 0;
                            legacyModeRequired =
                                _currentContentDisplayed == Tabs._17_24 ||
                                _currentContentDisplayed == Tabs._25_32 ||
                                _currentContentDisplayed == Tabs._17_32 ||
                                _currentContentDisplayed == Tabs._5_12 ||
                                (_currentContentDisplayed == Tabs._5_20 && !extendedPlugin) ||
                                (_currentContentDisplayed == Tabs._13_20 && !extendedPlugin);
                            break;
                        default:
                        case ModelID.Scorpio:
                            SixteenChannelNav1.IsEnabled = true;
                            SixteenChannelNav1.IsVisible = true;
                            SixteenChannelNav1Col.Width = GridLength.Star;
                            SixteenChannelNav2.IsEnabled = true;
                            SixteenChannelNav2.IsVisible = true;
                            SixteenChannelNav2Col.Width = GridLength.Star;
                            legacyModeRequired =
                                _currentContentDisplayed == Tabs._5_12 ||
                                _currentContentDisplayed == Tabs._13_20 ||
                                _currentContentDisplayed == Tabs._5_20;
                            break;
                    }

                    // Version-7 units get the stored fader preferences back on every channel view.
                    _eightMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
                    _twelveMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
                    _sixteenMeterView.SetFadersUsable(_PreferencesViewModel.FadersEnabled);
                    _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                    _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
                    FW7Supported = true;

                    EnableMuteLock(true);
                }
                else
                {

                    // Without version-7 support, both 16-channel buttons are hidden and channel
                    // faders disabled, so a 16-wide bank forces legacy mode before the per-model
                    // checks. ModelID._888 then rejects Tabs._17_24 and Tabs._25_32, and
                    // ModelID._833 rejects Tabs._9_16, Tabs._17_24 and Tabs._25_32.
                    // ModelID.Scorpio and other models accept any remaining tab.
                    SixteenChannelNav1.IsEnabled = false;
                    SixteenChannelNav1.IsVisible = false;
                    SixteenChannelNav1Col.Width = 0;
                    SixteenChannelNav2.IsEnabled = false;
                    SixteenChannelNav2.IsVisible = false;
                    SixteenChannelNav2Col.Width = 0;

                    _eightMeterView.SetFadersUsable(false);
                    _sixteenMeterView.SetFadersUsable(false);
                    _twelveMeterView.SetFadersUsable(false);
                    _busView.SetBusFadersUsable(_PreferencesViewModel.BusFadersEnabled);
                    _busView.SetOutputFadersUsable(_PreferencesViewModel.OutputFadersEnabled);
                    FW7Supported = false;
                    EnableMuteLock(true);


                    if (_currentContentDisplayed == Tabs._1_16 ||
                        _currentContentDisplayed == Tabs._17_32)
                    {
                        legacyModeRequired = true;
                    }

                    if (!legacyModeRequired)
                    {
                        switch (currentModel)
                        {
                            default:
                            case ModelID.Scorpio:
                                // any case is fine
                                break;
                            case ModelID._888:
                                legacyModeRequired =
                                    _currentContentDisplayed == Tabs._17_24 ||
                                    _currentContentDisplayed == Tabs._25_32;
                                break;
                            case ModelID._833:
                                legacyModeRequired =
                                    _currentContentDisplayed == Tabs._9_16 ||
                                    _currentContentDisplayed == Tabs._17_24 ||
                                    _currentContentDisplayed == Tabs._25_32;
                                break;
                        }
                    }
                }
            }

            // The fallback is not forced, so it is skipped while an overlay holds the nav lock.
            if (legacyModeRequired)
            {
                // change back to the 1-8 if needed
                await SetBottomContent(Tabs._1_8);
            }

            if (status != ConnectionStatus.NotConnected)
            {
                // FT needs this to know whether or not it can operate.
                ModelID currentModel = _ConnectionViewModel.DeviceModel;
                // This runs after any fallback, so MidiBankHelper receives the final logical tab
                // together with the model.
                MidiBankHelper.UpdateState(this._currentContentDisplayed, currentModel);
            }

            // The preferences page receives the final FW7Supported value in every case, including
            // disconnect.
            _PreferencesViewModel.EnableVersion7Features(FW7Supported);

        }

        /// <summary>
        /// Any reason other than the two unsupported cases gets the generic connection-failed
        /// alert. The controller's stored reason is cleared afterwards in every case.
        /// </summary>
        private void ShowConnectionFailedAlert(ConnectionFailureReason reason)
        {
            if (reason == ConnectionFailureReason.UnsupportedDevice)
            {
                DisplayAlertToUser(this, new AlertArgs("Unsupported Device", "The connected device is not supported.", "OK"));
            }
            else if (reason == ConnectionFailureReason.UnsupportedFirmware)
            {
                DisplayAlertToUser(this, new AlertArgs("Unsupported Firmware", "8-Series firmware must be v3.21 or above.", "OK"));
            }
            else
            {
                DisplayAlertToUser(this, new AlertArgs("Connection Failed", "Can not connect to the device.", "OK"));
            }
            _MidiController.ClearConnectionFailureReason();
        }

        /// <summary>
        /// Moves off the take list when the protocol version falls below 1, the same threshold
        /// SetBottomContent checks on entry.
        /// </summary>
        public async void OnProtocolVersionChanged(object sender, EventArgs args)
        {
            if (_ConnectionViewModel.ProtocolVersion < 1 && _currentTabDisplayed == Tabs.TakeList)
            {
                await SetBottomContent(Tabs._1_8);
            }
        }

        private void OnShowDeviceList(object sender, EventArgs args)
        {
            ShowConnectionDialog();
        }

        private void OnHideDeviceList(object sender, EventArgs args)
        {
            HideConnectionDialog();
        }

        // showing Bluetooth connection dialog
        public bool ShowingConnectionDialog { get; private set; } = false;
        /// <summary>
        /// The MIDI ports are closed and auto-reconnect is turned off on every call, even when the
        /// dialog is already up. Raising the overlay, preparing the device list and locking the nav
        /// bar and transport bar happen only when it was not showing.
        /// </summary>
        private void ShowConnectionDialog()
        {
            _MidiController.DisableAutoReconnect();
            _MidiController.CloseMidiPorts();
            if (!ShowingConnectionDialog)
            {
                TabContent.RaiseChild(_pages[Tabs.Connection]);
                (_pages[Tabs.Connection] as Views.Connection.ConnectionDialog).PrepareToShowList();
                _navBarDisabled = true;
                TransportControlBar.IsEnabled = false;
                ShowingConnectionDialog = true;

            }
        }

        /// <summary>
        /// Does nothing unless the dialog is showing, so the connect, password and back-button
        /// paths can all call it.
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
        /// Trim preference changes reach only the 8- and 12-channel views, and only when
        /// FW7Supported is true. Otherwise the views keep the state EnableVersion7UI gave them.
        /// </summary>
        void ChangeTrimVisibility(object sender, bool fadersEnabled)
        {
            if (FW7Supported)
            {
                _eightMeterView.SetTrimsUsable(fadersEnabled);
                _twelveMeterView.SetTrimsUsable(fadersEnabled);
            }
        }

        /// <summary>
        /// Fader preference changes apply to all three channel views, but only with version-7
        /// support. EnableVersion7UI reapplies the stored preference whenever support is detected.
        /// </summary>
        void ChangeFaderVisibility(object sender, bool fadersEnabled)
        {
            if (FW7Supported)
            {
                _eightMeterView.SetFadersUsable(fadersEnabled);
                _twelveMeterView.SetFadersUsable(fadersEnabled);
                _sixteenMeterView.SetFadersUsable(fadersEnabled);
            }
            else
                System.Console.WriteLine($"test");
        }

        /// <summary>
        /// The bus fader preference applies only with version-7 support; output faders are handled
        /// separately by ChangeOutputFaderVisibility.
        /// </summary>
        void ChangeBusFaderVisibility(object sender, bool busFadersEnabled)
        {
            if (FW7Supported)
                _busView.SetBusFadersUsable(busFadersEnabled);
            else
                System.Console.WriteLine($"test");

        }

        void ChangeOutputFaderVisibility(object sender, bool outputFadersEnabled)
        {
            if (FW7Supported)
                _busView.SetOutputFadersUsable(outputFadersEnabled);
            else
                System.Console.WriteLine($"test");
        }

        /// <summary>
        /// Mute button visibility goes to the 8- and 12-channel views only, under the same
        /// version-7 condition.
        /// </summary>
        void ChangeMuteButtonVisibility(object sender, bool muteButtonsEnabled)
        {
            if (FW7Supported)
            {
                _eightMeterView.SetChannelMuteButtons(muteButtonsEnabled);
                _twelveMeterView.SetChannelMuteButtons(muteButtonsEnabled);
            }
            else
            {
                System.Console.WriteLine($"test");
            }
        }

        // Password
        public void OnShowPassword(object sender, EventArgs args)
        {
            // The device picker is hidden before the prompt is shown because both share
            // _navBarDisabled. Hiding it afterwards would clear the lock the password prompt had
            // just set.
            HideConnectionDialog();
            ShowPassword();
        }

        /// <summary>
        /// Raises the prompt, locks navigation and the transport bar, and tells the prompt to show.
        /// A repeated request while it is up does nothing.
        /// </summary>
        public void ShowPassword()
        {
            if (!_ShowingPassword)
            {
                TabContent.RaiseChild(_pages[Tabs.Password]);
                _navBarDisabled = true;
                TransportControlBar.IsEnabled = false;
                _ShowingPassword = true;
                (_pages[Tabs.Password] as Views.RemotePassword.PasswordPrompt).ShowPasswordScreen();
            }
        }

        void OnHidePassword(object sender, EventArgs e)
        {
            HidePassword();
        }

        /// <summary>
        /// Unlike ShowPassword this has no guard, so it lowers the prompt and unlocks navigation
        /// whether or not the prompt was showing.
        /// </summary>
        private void HidePassword()
        {
            TabContent.LowerChild(_pages[Tabs.Password]);
            (_pages[Tabs.Password] as Views.RemotePassword.PasswordPrompt).HidePasswordScreen();
            _navBarDisabled = false;
            TransportControlBar.IsEnabled = true;
            _ShowingPassword = false;

        }

        /// <summary>
        /// Each time the page appears, the time since construction is logged and a USB MIDI
        /// connection is attempted through the controller.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            TimeSpan ti = DateTime.Now - _constructorCalled;
            Console.WriteLine($"MAINPAGE OnAppearing {ti.TotalMilliseconds}");
            _MidiController.ConnectToUSB(false);
        }

        /// <summary>
        /// Covers the page with the busy modal during report generation and locks navigation and
        /// the transport bar. _ShowingBusy lets a connection status change close it.
        /// </summary>
        public void ShowBusyModal(object sender, EventArgs args) // busy modal for generating report
        {
            TabContent.RaiseChild(_pages[Tabs.Busy]);
            _navBarDisabled = true;
            TransportControlBar.IsEnabled = false;
            _ShowingBusy = true;
        }

        public void HideBusyModal(object sender, EventArgs args)
        {
            HideBusy();
        }

        /// <summary>
        /// Shared by the report-complete event and OnConnectionStatusChanged.
        /// </summary>
        private void HideBusy()
        {
            TabContent.LowerChild(_pages[Tabs.Busy]);
            _navBarDisabled = false;
            TransportControlBar.IsEnabled = true;
            _ShowingBusy = false;
        }

        /// <summary>
        /// Loading dialogs carry a cancel callback, while plain alerts carry only title and
        /// message. Any exception from the alert service is caught and reported through App Center
        /// Crashes, with the message attached or an empty string when it is null, so the caller
        /// continues normally.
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
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    {"Args", args.Message ?? "" }
                });
            }

        }

        private void HideAlert(object sender, EventArgs e)
        {
            _alerts.HideAlert();
        }

        /// <summary>
        /// Enabled is the controller's mode byte: any nonzero value enters file-transfer mode and
        /// zero leaves it. A request that matches the current state returns at once, so repeated
        /// notifications do nothing.
        /// </summary>
        public void ToggleFileTransferScreen(object i, byte Enabled)
        {
            // check if old mode matches current onscreen state
            if ((Enabled != 0) == _showingFileTransferScreen)
            {
                return;
            }
            Views.FileTransfer.FileTransfer tabPage = (Views.FileTransfer.FileTransfer)_pages[Tabs.FileTransfer];

            // When leaving, the navigation and transport bars come back and the saved logical tab
            // becomes _currentTabDisplayed. The ContainsKey check skips raising when that value is
            // a bank with no page of its own; a saved Tabs._9_16, for instance, raises nothing,
            // and whichever page is then on top shows.
            if (Enabled == 0)
            {
                // SWITCHING TO MAIN APP
                NavGrid.IsVisible = true;
                TransportControlBar.IsVisible = true;
                tabPage.WaitingText(true);
                _currentTabDisplayed = _previousContentDisplayed;
                TabContent.LowerChild(_pages[Tabs.FileTransfer]);
                if (_currentTabDisplayed != Tabs.None && _pages.ContainsKey(_currentTabDisplayed))
                {
                    TabContent.RaiseChild(_pages[_currentTabDisplayed]);
                }

                _isSettingsDisplayed = false;
                _showingFileTransferScreen = false;
                return;
            }

            // SWITCHING TO FILE TRANSFER
            NavGrid.IsVisible = false;
            TransportControlBar.IsVisible = false;
            tabPage.WaitingText(false);
            _previousContentDisplayed = _currentContentDisplayed;
            _currentTabDisplayed = Tabs.FileTransfer;
            TabContent.RaiseChild(_pages[Tabs.FileTransfer]);
            _isSettingsDisplayed = true;
            _showingFileTransferScreen = true;
        }

        // Channel Settings Carousel Code
        // PAGE NAV
        public void ShowNEWChannelSettings(object i, ChannelNameArgs j)
        {
            // Handles moving to another channel from inside the channel settings pane; the sender
            // is the pane, and ch_prev is the channel it was showing. The strips of the meter view
            // named by ShownChannels supply the new channel's name, number and bank. Without
            // auto-PFL, a solo request is sent for the old channel unless the two share a linked
            // pair. With auto-PFL, the new channel is soloed if it is not already.
            if (FW7Supported == false) return;
            MidiBankHelper.BusesOrOuts = Views.Buses.BusesViewType.None;
            MidiBankHelper.SingleViewMode = true;

            Views.ChannelSettings.ChannelSettings newview = i as Views.ChannelSettings.ChannelSettings;

            EightSeriesSignals ch_prev = newview.Channel;
            Console.WriteLine($"ch_prev => {ch_prev}");

            if (_ChannelsViewModel.ShownChannels == ChannelsViewModel.MeterViewChannels._8)
            {
                Views.Meters.ChannelsView1_8 view = _pages[Tabs._1_8] as Views.Meters.ChannelsView1_8;

                if (view != null)
                {
                    var cs = view.ChannelStrips.FirstOrDefault(x => x.Channel == j.Channel);

                    // The previous channel's solo is read ignoring link state. The new channel
                    // counts as a partner only if it is linked and in the same pair as ch_prev, so
                    // stepping between the two halves of a linked pair keeps the solo.
                    if (LinkedStateManager.Instance.GetSolo_ignoreLinkedState(ch_prev))
                    {
                        if (!LinkedStateManager.Instance.IsLinked_unknown(cs.Channel) || !(LinkedStateManager.Instance.IsFromSameLinkedPair(ch_prev, cs.Channel)))
                        {
                            if (!_SettingsModel.AutoPFLChannel)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(ch_prev), SignalType.Channel_asMIDIBank, true));
                            }
                        }
                    }


                    newview.UpdateNavChannels(view.Bank, view.ChannelStrips);
                    newview.SetCurrentChannel(cs.ChannelName, cs.ChannelNumber, view.Bank, cs.Channel);  // Articulate the selected channel BEFORE the carousel is set

                    // The 8-channel branch reads the new channel's solo through
                    // LinkedStateManager, while the 12- and 16-channel branches use the strip's
                    // own Soloing flag.
                    if (_SettingsModel.AutoPFLChannel &&
                         !LinkedStateManager.Instance.GetSolo_ignoreLinkedState(cs.Channel))
                    {
                        _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(cs.Channel), SignalType.Channel_asMIDIBank, true));
                    }
                }
            }
            else if (_ChannelsViewModel.ShownChannels == ChannelsViewModel.MeterViewChannels._12)
            {
                Views.Meters.ChannelsView1_12 view = _pages[Tabs._1_12] as Views.Meters.ChannelsView1_12;

                if (view != null)
                {
                    var cs = view.ChannelStrips.FirstOrDefault(x => x.Channel == j.Channel);

                    if (LinkedStateManager.Instance.GetSolo_ignoreLinkedState(ch_prev))
                    {
                        if (!LinkedStateManager.Instance.IsLinked_unknown(cs.Channel) || !(LinkedStateManager.Instance.IsFromSameLinkedPair(ch_prev, cs.Channel)))
                        {
                            if (!_SettingsModel.AutoPFLChannel)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(ch_prev), SignalType.Channel_asMIDIBank, true));
                            }
                        }
                    }
                    newview.UpdateNavChannels(view.Bank, view.ChannelStrips);
                    newview.SetCurrentChannel(cs.ChannelName, cs.ChannelNumber, view.Bank, cs.Channel);  // Articulate the selected channel BEFORE the carousel is set

                    if (_SettingsModel.AutoPFLChannel && !cs.Soloing)
                    {
                        _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(cs.Channel), SignalType.Channel_asMIDIBank, true));
                    }
                }
            }
            else if (_ChannelsViewModel.ShownChannels == ChannelsViewModel.MeterViewChannels._16)
            {
                Views.Meters.ChannelsView1_16 view = _pages[Tabs._1_16] as Views.Meters.ChannelsView1_16;

                if (view != null)
                {
                    var cs = view.ChannelStrips.FirstOrDefault(x => x.Channel == j.Channel);

                    if (LinkedStateManager.Instance.GetSolo_ignoreLinkedState(ch_prev))
                    {
                        if (!LinkedStateManager.Instance.IsLinked_unknown(cs.Channel) || !(LinkedStateManager.Instance.IsFromSameLinkedPair(ch_prev, cs.Channel)))
                        {
                            if (!_SettingsModel.AutoPFLChannel)
                            {
                                _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(ch_prev), SignalType.Channel_asMIDIBank, true));
                            }
                        }
                    }
                    newview.UpdateNavChannels(view.bank, view.ChannelStrips);
                    newview.SetCurrentChannel(cs.ChannelName, cs.ChannelNumber, view.bank, cs.Channel);  // Articulate the selected channel BEFORE the carousel is set

                    if (_SettingsModel.AutoPFLChannel && !cs.Soloing)
                    {
                        _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(cs.Channel), SignalType.Channel_asMIDIBank, true));
                    }
                }
            }
            // After any branch, the track name comes from the next take at the current channel's
            // byte value plus two; channel 0 reads entry 2. The pane is then raised and marked as
            // both the displayed tab and an open settings pane.
            _ChannelsViewModel.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((Byte)((Byte)_ChannelsViewModel.Channel + 2)));
            TabContent.RaiseChild(_pages[Tabs.ChannelSettings]);
            _currentTabDisplayed = Tabs.ChannelSettings;
            _isSettingsDisplayed = true;
        }

        /// <summary>
        /// Navigates to the 8-channel bank holding the signal, then opens its settings. Signals
        /// above 31 are ignored, and the rest map eight per button. Byte value 19, for example,
        /// selects EightChannelNav3, which HandleNavigationButtonPressAsync turns into Tabs._17_24,
        /// or Tabs._13_20 on ModelID._888 with the extended plugin. If the 8-channel view then has
        /// no strip for the signal, the routing screen is restored.
        /// </summary>
        private async void ShowChannelSettingsFromRouting(EightSeriesSignals channel)
        {
            if (_currentContentDisplayed != Tabs.Routing)
            {
                // shouldn't be, but try to protect from user click bombardment
                return;
            }
            if ((byte)channel > 31)
            {
                // discard unsupported channels
                return;
            }

            object navButton = null;
            if ((byte)channel < 8)
            {
                navButton = EightChannelNav1;
            }
            else if ((byte)channel < 16)
            {
                navButton = EightChannelNav2;
            }
            else if ((byte)channel < 24)
            {
                navButton = EightChannelNav3;
            }
            else
            {
                navButton = EightChannelNav4;
            }

            await HandleNavigationButtonPressAsync(navButton, new EventArgs());

            Views.Meters.ChannelStripView csv = null;
            Views.Meters.ChannelsView1_8 view = _pages[Tabs._1_8] as Views.Meters.ChannelsView1_8;

            if (view != null)
            {
                csv = view.ChannelStrips.FirstOrDefault(x => x.Channel == channel);
            }

            if (csv == null)
            {
                await SetBottomContent(Tabs.Routing);
            }
            else
            {
                // ShowChannelSettings stores the bank just navigated to as the previous content.
                // Routing is written after it so that closing the pane returns to the routing
                // screen.
                ShowChannelSettings(csv, null);
                _previousContentDisplayed = Tabs.Routing;
            }
        }
 
        /// <summary>
        /// Opens the channel settings pane for a tapped strip. It needs version-7 support and does
        /// nothing while MidiBankHelper is loading in the background. The strip type decides which
        /// meter view feeds the pane's carousel and the ShownChannels value that
        /// ShowNEWChannelSettings later reads. With auto-PFL the strip is soloed on open. Channel
        /// meters then go to the pane, it is raised, and the routing view is hidden in case the
        /// request came from routing.
        /// </summary>
        private void ShowChannelSettings(object i, object j)
        {
            if (FW7Supported == false) return;
            if (MidiBankHelper.IsLoadingInBackground) return;
            MidiBankHelper.BusesOrOuts = Views.Buses.BusesViewType.None;
            MidiBankHelper.SingleViewMode = true;

            // The logical tab being covered is saved so HideChannelSettings can return to it.
            _previousContentDisplayed = _currentContentDisplayed;

            _currentContentDisplayed = Tabs.ChannelSettings;

            if (i is Views.Meters.ChannelStripView)
            {
                Views.Meters.ChannelStripView csv = (Views.Meters.ChannelStripView)i;
                if (csv.In12ChannelView)
                {
                    _ChannelsViewModel.ShownChannels = ChannelsViewModel.MeterViewChannels._12;
                    if (_pages[Tabs._1_12] is Views.Meters.ChannelsView1_12 view)
                    {
                        _channelSettings.UpdateNavChannels(view.Bank, view.ChannelStrips);
                    }
                    _channelSettings.SetCurrentChannel(csv.ChannelName, csv.ChannelNumber, (_pages[Tabs._1_12] as Views.Meters.ChannelsView1_12).Bank, csv.Channel);
                }
                else
                {
                    _ChannelsViewModel.ShownChannels = ChannelsViewModel.MeterViewChannels._8;
                    if (_pages[Tabs._1_8] is Views.Meters.ChannelsView1_8 view)
                    {
                        _channelSettings.UpdateNavChannels(view.Bank, view.ChannelStrips);
                    }
                    _channelSettings.SetCurrentChannel(csv.ChannelName, csv.ChannelNumber, (_pages[Tabs._1_8] as Views.Meters.ChannelsView1_8).Bank, csv.Channel);
                }
                // For 8- and 12-channel strips, the track name is first set from the next take and
                // then replaced by the strip's own TrackName, so the strip's value is what
                // remains.
                _ChannelsViewModel.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((Byte)((Byte)_ChannelsViewModel.Channel + 2)));
                if (_SettingsModel.AutoPFLChannel && !LinkedStateManager.Instance.GetSolo_ignoreLinkedState(csv.Channel))
                {
                    _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(csv.Channel), SignalType.Channel_asMIDIBank, true));
                }
                _ChannelsViewModel.SetTrackName(csv.TrackName);

                csv.UpdateButtons();

            }
            else if (i is Views.Meters.ChannelStripView16 csv)
            {
                _ChannelsViewModel.ShownChannels = ChannelsViewModel.MeterViewChannels._16;

                if (_pages[Tabs._1_16] is Views.Meters.ChannelsView1_16 view)
                {
                    _channelSettings.UpdateNavChannels(view.bank, view.ChannelStrips);
                }

                if (_SettingsModel.AutoPFLChannel && !csv.Soloing)
                {
                    _SettingsModel.SoloStatusChangeRequest(i, new ChannelEventArg(MidiBankHelper.ToMidiBankChannel_ch(csv.Channel), SignalType.Channel_asMIDIBank, true));
                }

                _channelSettings.SetCurrentChannel(csv.ChannelName, csv.ChannelNumber, (_pages[Tabs._1_16] as Views.Meters.ChannelsView1_16).bank, csv.Channel);
                _ChannelsViewModel.SetTrackName(_ChannelsViewModel.NextTake.GetTrackName((Byte)((Byte)_ChannelsViewModel.Channel + 2)));

                csv.UpdateButtons();
            }

            // From here on, channel meter updates go to the settings pane. SetBottomContent points
            // them back at a page when the pane is left through it.
            _ChannelsViewModel.MeterUpdateSink = _pages[Tabs.ChannelSettings] as SuperWingman.Meters.IMeterUpdateSink;
            TabContent.RaiseChild(_pages[Tabs.ChannelSettings]);

            _currentContentDisplayed = Tabs.ChannelSettings;
            _isSettingsDisplayed = true;

            if (_routingView != null)
            {
                _routingView.IsVisible = false;
            }
        }


        /// <summary>
        /// Closes the channel settings pane. If the channel is soloed and auto-PFL is off, that is
        /// passed as forceUnsolo; since _isSettingsDisplayed is still true during the call,
        /// SetBottomContent clears a soloing channel's solo in any case. Navigation back happens
        /// only when the sender is a Button whose text contains "Ch". Any other sender just lowers
        /// the pane and clears the flag, leaving _currentTabDisplayed as it was.
        /// </summary>
        async void HideChannelSettings(object sender, ChannelEventArg e)
        {
            // if previous tab was routing, let's go back there

            var signal = e.Channel;
            bool mustResetPFLState = false;
            if (LinkedStateManager.Instance.GetSolo_ignoreLinkedState(signal) && !_SettingsModel.AutoPFLChannel)
            {
                mustResetPFLState = true;
            }
            if (sender is Button)
            {
                if (((Button)sender).Text.Contains("Ch")) // 1-8
                {
                    await SetBottomContent(_previousContentDisplayed, false, mustResetPFLState);
                    _currentTabDisplayed = _previousContentDisplayed; //change tab will happen later
                }
            }
            TabContent.LowerChild(_pages[Tabs.ChannelSettings]);
            _isSettingsDisplayed = false;
        }

        // Bus Settings Carousel Code
        private void ShowNEWBusSettings(object i, ChannelNameArgs args)
        {
            // Handles moving between buses inside the bus settings pane. Without auto-AFL, a
            // soloed previous bus is toggled off unless the new bus is linked in the same pair,
            // and mustResetPFLState records this. On ModelID._833, a target with byte value 44 to
            // 55 while a bus pane is open also toggles off a previous solo that is still on. That
            // happens when auto-AFL is on or the pair was shared. The bus view's ViewType
            // configures the pane, and auto-AFL solos the new bus.
            if (MidiBankHelper.IsLoadingInBackground) return;
            EightSeriesSignals ch_prev = _busesViewModel.CurrentChannel;
            bool mustResetPFLState = false;
            if (!_SettingsModel.AutoAFLBus &&
                (_busesViewModel.GetSolo(ch_prev)))
            {
                if (!_busesViewModel.GetLinked(args.Channel) || !(LinkedStateManager.Instance.IsFromSameLinkedPair(ch_prev, args.Channel)))
                {
                    _busesViewModel.ToggleBusSolo(ch_prev, true);
                    mustResetPFLState = true;
                }
            }

            if (_busesViewModel.DeviceModel == ModelID._833)
            {
                if (((byte)args.Channel >= 44) && ((byte)args.Channel <= 55))
                {
                    if (_isSettingsDisplayed && _currentContentDisplayed == Tabs.BusSettings &&
                        _busSettings.IsOutput == false)
                    {
                        if (!mustResetPFLState && _busesViewModel.GetSolo(ch_prev))
                        {
                            _busesViewModel.ToggleBusSolo(ch_prev, true);
                        }
                    }
                }
            }
            _busSettings.SetCurrentChannel(args.Name, args.Channel, (_pages[Tabs.Buses] as Views.Buses.BusesView).ViewType);
            _busSettings.ConfigureView((_pages[Tabs.Buses] as Views.Buses.BusesView).ViewType);

            if (_SettingsModel.AutoAFLBus && !_busSettings.IsOutput && !_busesViewModel.GetSolo(args.Channel))
            {
                _busesViewModel.ToggleBusSolo(args.Channel, true);
            }

            _busesViewModel.MeterUpdateSink = _pages[Tabs.BusSettings] as SuperWingman.Meters.IMeterUpdateSink;
            TabContent.RaiseChild(_pages[Tabs.BusSettings]);

            _currentTabDisplayed = Tabs.BusSettings;
            _isSettingsDisplayed = true;
        }

        /// <summary>
        /// Opens the bus settings pane for a tapped bus or output strip. The sender must be a
        /// BusStripView, which is why ShowSettingsFromRouting passes the strip as the sender.
        /// ModelID._833 always uses the combined meter group, and other models use Outputs or Buses
        /// by strip type. Auto-AFL solos buses but never outputs. Bus meters then go to the pane,
        /// which is raised and recorded as both current tab and content, and the routing view is
        /// hidden.
        /// </summary>
        private void ShowBusSettings(object sender, EventArgs e)
        {
            var busStrip = sender as Views.Buses.BusStripView;
            if (busStrip == null || MidiBankHelper.IsLoadingInBackground) return;

            // The covered tab is saved so HideBusSettings can navigate back to it.
            _previousContentDisplayed = _currentContentDisplayed;
            _currentContentDisplayed = Tabs.BusSettings;

            Views.Buses.BusesViewType busOutput = Views.Buses.BusesViewType.Bus;

            if (busStrip.IsOutput)
            {
                busOutput = Views.Buses.BusesViewType.Output;
            }

            if (_ConnectionViewModel.DeviceModel == ModelID._833)
            {
                _MidiController.MeterGroup = MeterGroup.BusesOutputs833;
            }
            else if (busStrip.IsOutput)
            {
                _MidiController.MeterGroup = MeterGroup.Outputs;
            }
            else
            {
                _MidiController.MeterGroup = MeterGroup.Buses;
            }

            // Articulate the selected bus BEFORE the carousel is set
            EightSeriesSignals ch = busStrip.Channel;
            _busSettings.SetCurrentChannel(busStrip.ChannelName, ch, busOutput);
            _busSettings.ConfigureView((_pages[Tabs.Buses] as Views.Buses.BusesView).ViewType);

            if (_SettingsModel.AutoAFLBus && busOutput == Views.Buses.BusesViewType.Bus &&
                !_busesViewModel.GetSolo(busStrip.Channel))
            {
                //business logic now handled by SendAFL
                _busesViewModel.ToggleBusSolo(busStrip.Channel, true);
            }
            _busesViewModel.MeterUpdateSink = _pages[Tabs.BusSettings] as SuperWingman.Meters.IMeterUpdateSink;
            TabContent.RaiseChild(_pages[Tabs.BusSettings]);

            _currentContentDisplayed = Tabs.BusSettings;
            _currentTabDisplayed = Tabs.BusSettings;
            _isSettingsDisplayed = true;

            if (_routingView != null)
            {
                _routingView.IsVisible = false;
            }
        }


        /// <summary>
        /// The pane is lowered first, then SetBottomContent returns to the saved tab.
        /// _isSettingsDisplayed is still true during that call, so a bus pane on a soloed bus has
        /// its solo toggled off. _currentTabDisplayed is then set to the saved logical tab,
        /// replacing the page value SetBottomContent stored.
        /// </summary>
        private async void HideBusSettings(object sender, EventArgs e)
        {
            TabContent.LowerChild(_pages[Tabs.BusSettings]);

            // if previous tab was routing, let's go back there
            await SetBottomContent(_previousContentDisplayed, false, false);
            _currentTabDisplayed = _previousContentDisplayed;

            _isSettingsDisplayed = false;
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the back button never leaves this
        /// page; its only effect is closing the device picker when it is open.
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
