/*
 * Builds one shared MIDI controller, wires every device model to it, and hands them all to a phone
 * or non-phone main page chosen by device idiom. Info events and errors from the controller reach
 * App Center through two callbacks, which forward only when the matching service reports itself
 * enabled. Disconnect and DoResume work as a pair around background time: Disconnect notes whether
 * a Bluetooth link was live, tears the connection down and sets a flag, and DoResume acts only
 * once per Disconnect, choosing between a Bluetooth scan, a reconnect to the last Bluetooth
 * device, or a USB connect.
 */
namespace SuperWingman
{
    using Microsoft.AppCenter;
    using Microsoft.AppCenter.Analytics;
    using Microsoft.AppCenter.Crashes;
    using SuperWingman.Models.ChannelSettingsModel;
    using SuperWingman.Models.Connection;
    using SuperWingman.Models.SoundReportsModel;
    using SuperWingman.Models.Timecode;
    using SuperWingman.Models.TakeListModel;
    using SuperWingman.Models.TransportModel;
    using SuperWingman.Models.UnitSettingsModel;
    using SuperWingman.MidiCommunication;
    using System;
    using System.Collections.Generic;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using SuperWingman.Utilities;
    using Commons.Music.Midi;

    public partial class App : Application
    {
        /// <summary>
        /// All seven models below are constructed over this single controller instance, so they
        /// share its connection and ports.
        /// </summary>
        private readonly MidiController _MidiComm;
        private readonly ITimecodeModel _TimecodeModel;
        private readonly ITakeListModel _TakeListModel;
        private readonly ITransportModel _TransportModel;
        private readonly IConnectionModel _ConnectionModel;
        private readonly IChannelSettingsModel _SettingsModel;
        private readonly IUnitSettingsModel _UnitSettingsModel;
        private readonly ISoundReportModel _ReportsTabModel;

        private bool _loggedAnalyticsNotEnabled = false;
        private bool _loggedCrashesNotEnabled = false;

        private bool _needsResume = false;

        public App()
        {
            InitializeComponent();

            StartAppCenter();

            // One linked-state instance is given both to the channel settings model and to
            // whichever main page is built.
            LinkedStateManager LinkedState = LinkedStateManager.Instance;

            _MidiComm = new MidiController(LogError, LogInfo);

            _TimecodeModel = new ScorpioTimecodeModel(_MidiComm);
            _TakeListModel = new ScorpioTakeListModel(_MidiComm);
            _TransportModel = new ScorpioTransportModel(_MidiComm);
            _ConnectionModel = new EightSeriesConnectionModel(_MidiComm);
            _SettingsModel = new EightSeriesChannelSettingsModel(_MidiComm, LinkedState);
            _UnitSettingsModel = new EightSeriesUnitSettingsModel(_MidiComm);
            _ReportsTabModel = new SoundReportModel(_MidiComm);

            // Both models must already exist before this subscription, so it comes after
            // construction; from here on the timecode model hears each transport state change.
            _TransportModel.TransportStateChanged += _TimecodeModel.OnTransportStateChanged;

            // Phone idiom gets MainPageMobile and every other idiom gets MainPage; DoResume
            // repeats this same test before casting MainPage.
            if (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone)
            {
                MainPage = new MainPageMobile(_TakeListModel,
                                                _TimecodeModel,
                                                _TransportModel,
                                                _ConnectionModel,
                                                _SettingsModel,
                                                _UnitSettingsModel,
                                                _ReportsTabModel,
                                                _MidiComm,
                                                LinkedState
                                            );
            }
            else
            {
                MainPage = new MainPage(_TakeListModel,
                                            _TimecodeModel,
                                            _TransportModel,
                                            _ConnectionModel,
                                            _SettingsModel,
                                            _UnitSettingsModel,
                                            _ReportsTabModel,
                                            _MidiComm,
                                            LinkedState
                                        );
            }
        }

        /// <summary>
        /// Info callback handed to MidiController; .Result blocks the calling thread until App
        /// Center answers whether Analytics is enabled, and only then is the event tracked.
        /// </summary>
        private void LogInfo(string name, IDictionary<string, string> properties)
        {
            if (Analytics.IsEnabledAsync().Result)
            {
                Analytics.TrackEvent(name, properties);
            }
            else if(!_loggedAnalyticsNotEnabled)
            {
                _loggedAnalyticsNotEnabled = true;
            }
        }

        /// <summary>
        /// Error callback handed to MidiController; it blocks on the Crashes enabled check the same
        /// way before reporting the exception.
        /// </summary>
        private void LogError(Exception ex)
        {
            if (Crashes.IsEnabledAsync().Result)
            {
                Crashes.TrackError(ex);
            }
            else if(!_loggedCrashesNotEnabled)
            {
                _loggedCrashesNotEnabled = true;
            }
        }


        protected override void OnStart()
        {            
        }

        /// <summary>
        /// The Configured check stops App Center from being started a second time if another App
        /// instance is created.
        /// </summary>
        private void StartAppCenter()
        {
            if (!AppCenter.Configured)
            {
                AppCenter.Start("android={android-app-secret};" +
                      "ios={ios-app-secret}",
                      typeof(Analytics), typeof(Crashes));
            }
        }

        protected override void OnSleep()
        {            
        }

        protected override void OnResume()
        {
        }

        /// <summary>
        /// Sets the resume flag first so that the next DoResume acts, and marks the controller as
        /// in the background before anything is closed.
        /// </summary>
        public void Disconnect()
        {
            _needsResume = true;

            _MidiComm.InBackground = true;

            // Read before the ports and devices are closed so it reflects the live link, e.g.
            // connected over Bluetooth gives true, connected over USB or not connected gives
            // false.
            _MidiComm.ReconnectToBlueToothAfterSleep = _MidiComm.IsConnected && _MidiComm.MidiConnectionType == MidiInterfaceType.Bluetooth;
            _MidiComm.StopBLEScan();
            _MidiComm.SendBleDisconnectRequest();
            _MidiComm.CloseMidiPorts(true, true);
            _MidiComm.CloseMidiDevices();
        }

        /// <summary>
        /// Returns at once unless Disconnect has run since the last resume, so a second call in a
        /// row does nothing.
        /// </summary>
        public void DoResume()
        {
            if (!_needsResume)
            {
                return;
            }

            _needsResume = false;

            _MidiComm.InBackground = false;

            // The idiom test matches the constructor's, so the cast targets the page type that was
            // actually built.
            if (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone)
            {
                // With the connection dialog open, scan without auto-reconnecting so the choice is
                // left to the dialog, and drop the pending Bluetooth reconnect.
                if ((MainPage as MainPageMobile).ShowingConnectionDialog)
                {
                    _MidiComm.ReconnectToLastDevice = false;
                    _MidiComm.StartBLEScan();
                    _MidiComm.ReconnectToBlueToothAfterSleep = false;
                }
                else if(_MidiComm.ReconnectToBlueToothAfterSleep)
                {
                    // A Bluetooth link was live at Disconnect, so scan and reconnect to the last
                    // device, then clear the flag so the next Disconnect decides afresh.
                    _MidiComm.ReconnectToLastDevice = true;
                    _MidiComm.StartBLEScan();
                    _MidiComm.ReconnectToBlueToothAfterSleep = false;
                }
                else
                {
                    // Neither case applies, for example the link was USB or nothing was connected,
                    // so a USB connection is tried.
                    _MidiComm.ConnectToUSB(false);                
                }
            }
            else
            {
                // Same three-way choice as the phone branch, made against MainPage's connection
                // dialog state.
                if ((MainPage as MainPage).ShowingConnectionDialog)
                {
                    _MidiComm.ReconnectToLastDevice = false;
                    _MidiComm.StartBLEScan();
                    _MidiComm.ReconnectToBlueToothAfterSleep = false;
                }
                else if (_MidiComm.ReconnectToBlueToothAfterSleep)
                {
                    _MidiComm.ReconnectToLastDevice = true;
                    _MidiComm.StartBLEScan();
                    _MidiComm.ReconnectToBlueToothAfterSleep = false;
                }
                else
                {
                    _MidiComm.ConnectToUSB(false);
                }
            }
        }
    }
}
