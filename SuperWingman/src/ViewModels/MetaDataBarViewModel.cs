/*
 * Feeds the metadata bar with timecode, transport colour, unit settings and the current and next
 * takes. The constructor subscribes to the take list, transport, timecode, unit settings and
 * connection models. Each handler turns its event into a bindable property value, except timecode,
 * which is written straight into the ITimecodeSink. Take edits made in the app flow the other way:
 * OnTakeParameterChangedByApp keeps only those that touch the displayed takes and raises an event
 * the take list handles. Take editability is set both by connection status and by whether a
 * current take is shown, so whichever ran last wins.
 */
using System;
using Xamarin.Forms;
using SuperWingman.Models.Timecode;
using SuperWingman.Models.TransportModel;
using SuperWingman.Models.UnitSettingsModel;
using SuperWingman.Graphics;
using SuperWingman.Views.MetaDataBar;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Views.TakeListView;
using SuperWingman.Models.Connection;
using SuperWingman.MidiCommunication;

namespace SuperWingman.ViewModels
{
    public class MetaDataBarViewModel : BindableObject
    {
        private readonly ITimecodeModel timecodeModel;
        private readonly ITransportModel transportModel;
        private readonly ITimecodeSink _TimecodeSink;
        private readonly ITakeListModel _TakeList;
        /// <summary>
        /// These fields hold the last display strings received for sample rate, bit depth and sync
        /// source. Bit depth and sync are kept so that an update to either one can rebuild the
        /// combined SyncSource text.
        /// </summary>
        private string sr = "-----";
        private string bd = "--";
        private string syncSource = "---";

        /// <summary>
        /// All subscriptions are made here. usm and conm are not stored, because only their events
        /// are needed.
        /// </summary>
        public MetaDataBarViewModel(ITakeListModel takelist, ITimecodeModel tcm, ITransportModel tpm, IUnitSettingsModel usm, IConnectionModel conm, ITimecodeSink tcsink)
        {
            // Takes
            _TakeList = takelist;
            // Device-side take changes, list resets and deletions all drive the displayed current
            // and next takes.
            _TakeList.TakeParameterChangedByDevice += OnTakeParameterChangedByDevice;
            _TakeList.UpdateNextAndCurrent += OnUpdateNextandCurrent;
            _TakeList.TakeListCleared += OnTakeListCleared;
            _TakeList.TakeDeleted += OnTakeDeleted;

            TakeParamenterChangedFromApp += _TakeList.OnTakeParameterChangedFromApp;
            // Transport
            tpm.TransportDisplayStatusUpdated += OnTransportChangedByDevice;
            // The transport model is kept because OnFileTimeChanged checks its state to choose the
            // file time format.
            transportModel = tpm;

            // Timecode
            tcm.TimecodeChanged += OnTimecodeChanged;
            tcm.FileTimeChanged += OnFileTimeChanged;
            tcm.FrameRateChanged += OnFrameRateChanged;
            timecodeModel = tcm;
            _TimecodeSink = tcsink;

            // Unit Settings
            usm.UnitSettingUpdated += OnUnitSettingUpdated;

            // Connection
            conm.ConnectionStatusChanged += OnConnectionStatusChanged;
        }


        // Connection

        // Allow/disallow take editing
        private void OnConnectionStatusChanged(object sender, ConnectStatusArgs e)
        {
            // Any other status leaves both flags unchanged. Connected unlocks both takes even when
            // none is shown, and a later CurrentTake set can lock it again.
            switch (e.Status)
            {
                case ConnectionStatus.NotConnected:
                    NextTakeEditable = false;
                    CurrentTakeEditable = false;
                    break;
                case ConnectionStatus.Connected:
                    NextTakeEditable = true;
                    CurrentTakeEditable = true;
                    break;
                default:
                    break;
            }
        }

        // Timecode
        public void OnTimecodeChanged(object sender, EventArgs args)
        {
            // Timecode bypasses the bindable properties and is pushed straight to the sink on
            // every change.
            _TimecodeSink.TimecodeTime = timecodeModel.Timecode;
        }

        public void OnFileTimeChanged(object sender, EventArgs args)
        {
            // While playing or paused, the text shows elapsed and remaining time: FileTime "01:02"
            // and TimeRemaining "03:00" give "01:02/-03:00". Otherwise it shows the file time with
            // frames, or empty text when that is null.
            if (transportModel.TransportState.IsPlayingOrPaused())
                _TimecodeSink.FileTime = timecodeModel.FileTime + "/-" + timecodeModel.TimeRemaining;
            else
                _TimecodeSink.FileTime = timecodeModel.FileTimeWithFrame ?? "";
        }

        public void OnFrameRateChanged(object sener, FrameRateChangeArgs args)
        {
            // The frame rate code is looked up in FrameRateDictionary, and only its display string
            // is kept.
            FrameRateInfo frameRateInfo = FrameRateDictionary.Get(args.FrameRate);
            FrameRate = frameRateInfo.DisplayString;
        }

        // Unit Settings
        public static readonly BindableProperty FrameRateProperty =
            BindableProperty.Create("FrameRate", typeof(string), typeof(string), "----");

        /// <summary>
        /// Shows "----" until the first frame rate change arrives.
        /// </summary>
        public string FrameRate
        {
            get { return (string)GetValue(FrameRateProperty); }
            set { SetValue(FrameRateProperty, value); }
        }

        public static readonly BindableProperty SampleRateProperty =
            BindableProperty.Create("SampleRate", typeof(string), typeof(string), "-----");

        public string SampleRate
        {
            get { return (string)GetValue(SampleRateProperty); }
            set { SetValue(SampleRateProperty, value); }
        }

        /// <summary>
        /// Shows sync source and bit depth as one "sync/depth" string. The default "---/--" matches
        /// the placeholder fields above.
        /// </summary>
        public static readonly BindableProperty SyncSourceProperty =
            BindableProperty.Create("SyncSource", typeof(string), typeof(string), "---/--");

        public string SyncSource
        {
            get { return (string)GetValue(SyncSourceProperty); }
            set { SetValue(SyncSourceProperty, value);  }
        }

        /// <summary>
        /// Placeholder shown until the device reports a filename.
        /// </summary>
        private static readonly string _defaultCurrentFilename = "------------";

        public static readonly BindableProperty CurrentFilenameProperty =
            BindableProperty.Create("CurrentFilename", typeof(string), typeof(MetaDataBarViewModel), _defaultCurrentFilename);

        public string CurrentFilename
        {
            get { return (string)GetValue(CurrentFilenameProperty); }
            set { SetValue(CurrentFilenameProperty, value); }
        }

        /// <summary>
        /// The four media time fields each default to "--:--" and are set only by their matching
        /// unit setting.
        /// </summary>
        public static readonly BindableProperty SSDTimeProperty =
            BindableProperty.Create("SSDTime", typeof(string), typeof(string), "--:--");

        public string SSDTime
        {
            get { return (string)GetValue(SSDTimeProperty); }
            set { SetValue(SSDTimeProperty, value); }
        }

        public static readonly BindableProperty SD1TimeProperty =
            BindableProperty.Create("SD1Time", typeof(string), typeof(string), "--:--");

        public string SD1Time
        {
            get { return (string)GetValue(SD1TimeProperty); }
            set { SetValue(SD1TimeProperty, value); }
        }

        public static readonly BindableProperty SD2TimeProperty =
            BindableProperty.Create("SD2Time", typeof(string), typeof(string), "--:--");

        public string SD2Time
        {
            get { return (string)GetValue(SD2TimeProperty); }
            set { SetValue(SD2TimeProperty, value); }
        }

        public static readonly BindableProperty USBTimeProperty =
            BindableProperty.Create("USBTime", typeof(string), typeof(string), "--:--");

        public string USBTime
        {
            get { return (string)GetValue(USBTimeProperty); }
            set { SetValue(USBTimeProperty, value); }
        }

        /// <summary>
        /// Each setting updates only its own property. Settings not listed are ignored, because the
        /// switch has no default.
        /// </summary>
        private void OnUnitSettingUpdated(object sender, UnitSettingsUpdatedArgs e)
        {
            switch (e.Setting)
            {
                case DisplayedUnitSettings.SampleRate:
                    // SampleRate shows empty text rather than null when the device sends no
                    // string.
                    sr = e.DisplayString;
                    SampleRate = sr ?? "";
                    break;
                case DisplayedUnitSettings.Sync:
                    // Sync and bit depth share one display. With sync "INT" and no bit depth yet,
                    // SyncSource reads "INT/--"; a later bit depth of "24" makes it "INT/24".
                    syncSource = e.DisplayString;
                    SyncSource = $"{syncSource}/{bd}";
                    break;
                case DisplayedUnitSettings.BitDepth:
                    bd = e.DisplayString;
                    SyncSource = $"{syncSource}/{bd}";
                    break;
                case DisplayedUnitSettings.SD1Time:
                    SD1Time = e.DisplayString;
                    break;
                case DisplayedUnitSettings.SD2Time:
                    SD2Time = e.DisplayString;
                    break;
                case DisplayedUnitSettings.SSDTime:
                    SSDTime = e.DisplayString;
                    break;
                case DisplayedUnitSettings.USBTime:
                    USBTime = e.DisplayString;
                    break;
                case DisplayedUnitSettings.CurrentFilename:
                    CurrentFilename = e.DisplayString;
                    break;
            }
        }

        // Transport

        public void OnTransportChangedByDevice(object sender, TransportStatusArgs args)
        {
            // Play and its pending state share the play colour, and rewind, fast forward and
            // Shuttle0 share blue. Every other status, stop included, falls to the stop colour.
            switch (args.TransportStatus)
            {
                case TransportStatus.Play:
                case TransportStatus.PlayPending:
                    TransportStatusColor = Art.TCPlayColor;
                    break;
                case TransportStatus.Record:
                    TransportStatusColor = Art.TCRecColor;
                    break;
                case TransportStatus.PlayStopPending2:
                    TransportStatusColor = Art.TCPendColor;
                    break;
                case TransportStatus.Rewind:
                case TransportStatus.FastForward:
                case TransportStatus.Shuttle0:
                    TransportStatusColor = Art.RewFFBlue;
                    break;
                default:
                    TransportStatusColor = Art.TCStopColor;
                    break;
            }
        }

        /// <summary>
        /// Defaults to the stop colour, matching the switch's fallback, so the bar starts out
        /// looking stopped.
        /// </summary>
        public static readonly BindableProperty TransportStatusColorProperty =
            BindableProperty.Create("TransportStatusColor", typeof(Color), typeof(Color), Art.TCStopColor, BindingMode.OneWay, null, null, null, null, null);

        public Color TransportStatusColor
        {
            get { return (Color)GetValue(TransportStatusColorProperty); }
            set { SetValue(TransportStatusColorProperty, value); }
        }

        // Displaying takes

        public static readonly BindableProperty CurrentTakeProperty =
            BindableProperty.Create("CurrentTake", typeof(Take), typeof(Take), null);

        /// <summary>
        /// Setting a take also sets editability: null locks the current take fields and any take
        /// unlocks them. This overrides the last value set by the connection handler.
        /// </summary>
        public Take CurrentTake
        {
            get { return (Take)GetValue(CurrentTakeProperty); }
            set
            {
                SetValue(CurrentTakeProperty, value);

                if (value == null)
                    CurrentTakeEditable = false;
                else
                    CurrentTakeEditable = true;
            }
        }

        public static readonly BindableProperty NextTakeProperty =
            BindableProperty.Create("NextTake", typeof(Take), typeof(Take), null);

        /// <summary>
        /// Unlike CurrentTake, setting the next take leaves NextTakeEditable alone; only connection
        /// status changes it.
        /// </summary>
        public Take NextTake
        {
            get { return (Take)GetValue(NextTakeProperty); }
            set { SetValue(NextTakeProperty, value); }
        }

        public static readonly BindableProperty CurrentTakeEditableProperty =
            BindableProperty.Create("CurrentTakeEditable", typeof(bool), typeof(bool), false);

        public bool CurrentTakeEditable
        {
            get { return (bool)GetValue(CurrentTakeEditableProperty); }
            set { SetValue(CurrentTakeEditableProperty, value); }
        }

        public static readonly BindableProperty NextTakeEditableProperty =
            BindableProperty.Create("NextTakeEditable", typeof(bool), typeof(bool), false);

        public bool NextTakeEditable
        {
           get { return (bool)GetValue(NextTakeEditableProperty); }
            set { SetValue(NextTakeEditableProperty, value); }
        }

        // Takes

        public event EventHandler<TakeParameterChangeArgs> TakeParamenterChangedFromApp;

        /// <summary>
        /// Only the current take is cleared, which also locks it through the setter. NextTake keeps
        /// its last value.
        /// </summary>
        internal void OnTakeListCleared(object sender, int e)
        {
            CurrentTake = null;
        }

        internal void OnTakeParameterChangedByApp(object sender, TakeParameterChangeArgs e)
        {
            // Edits to takes not shown in the bar are dropped. A match on either handle forwards
            // the change to the take list, which the constructor subscribed to
            // TakeParamenterChangedFromApp.
            if ((NextTake != null && NextTake.TakeHandle == e.TakeHandle) ||
               (CurrentTake != null && CurrentTake.TakeHandle == e.TakeHandle))
            {
                TakeParamenterChangedFromApp(this, e);
            }
        }

        private void OnTakeDeleted(object sender, TakeDeletedArgs e)
        {
            // Reads the list's current take again, which may be null and so lock editing. NextTake
            // is not refreshed.
            CurrentTake = _TakeList.Takes.CurrentTake;
        }

        public void OnUpdateNextandCurrent(object sender, EventArgs args)
        {
            // Null entries are skipped, so the bar keeps showing the previous take instead of
            // going blank when the list reports none.
            if (_TakeList.Takes.CurrentTake != null) 
            {
                CurrentTake = _TakeList.Takes.CurrentTake;
            }

            if (_TakeList.Takes.NextTake != null)
            {
                NextTake = _TakeList.Takes.NextTake;
            }
        }

        public void OnTakeParameterChangedByDevice(object sender, TakeParameterChangeArgs args)
        {
            // Both branches use ?. so a device change arriving while the list has no next or
            // current take falls through to the other branch.
            if (args.TakeHandle == _TakeList.Takes.NextTake?.TakeHandle)
            {
                // Only name, scene and take number edits refresh the display; the same Take instance is
                // kept, so PropertyChanged is raised by hand to make bindings re-read it.
                if (args.TakeParameter == TakeParameters.FileName || args.TakeParameter == TakeParameters.SceneName || args.TakeParameter == TakeParameters.TakeNumber)
                {
                    OnPropertyChanged(NextTakeProperty.PropertyName);
                }

            }
            else if (args.TakeHandle == _TakeList.Takes.CurrentTake?.TakeHandle)
            {
                // If the bar shows no take or a different one, it switches to the list's current
                // take first, which also sets editability through the setter.
                if (CurrentTake == null || CurrentTake.TakeHandle != _TakeList.Takes.CurrentTake.TakeHandle)
                {
                    CurrentTake = _TakeList.Takes.CurrentTake;
                }

                if (args.TakeParameter == TakeParameters.FileName || args.TakeParameter == TakeParameters.SceneName || args.TakeParameter == TakeParameters.TakeNumber)
                {
                    // Edits to other parameters of the current take still trigger the resync above
                    // but raise no notification.
                    OnPropertyChanged(CurrentTakeProperty.PropertyName);
                }
            }
        }

    }
}
