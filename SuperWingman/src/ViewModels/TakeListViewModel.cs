/*
 * Connects a take-list model, a connection model and a transport model to the views that show,
 * select, play and edit takes. The constructor subscribes handlers here to the take list's
 * device-driven events, which re-raise them to the views. It also connects this class's outgoing
 * events straight to the model's handlers, so raising PlayTake, TakeParameterChangedByApp,
 * RequestTrackNames, RequestSelectedTakeInfo or SetTakeUpdateSpeed calls into the model
 * synchronously. The current selection is held in DisplayedHandle, in the bindable SelectedTake
 * and in the model's SelectedTakeHandle, which the selection methods update together. Track labels
 * come from fixed tables chosen by device model and plugin flag, and are chosen again whenever the
 * device model changes.
 */
using System;
using SuperWingman.Models;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Views.TakeListView;
using Xamarin.Forms;
using System.Collections.Generic;
using SuperWingman.Models.Connection;
using SuperWingman.Views;
using SuperWingman.MidiCommunication;
using SuperWingman.Models.TransportModel;

namespace SuperWingman.ViewModels
{

    /// <summary>
    /// Derives from BindableObject so SelectedTake and TakeEditable can be stored as bindable
    /// properties and re-announced through OnPropertyChanged.
    /// </summary>
    public class TakeListViewModel : BindableObject
    {
        /// <summary>
        /// Read on every access of CurrentModelID and HasExtendedChannelPlugin, so both always
        /// reflect the connection model's present values.
        /// </summary>
        readonly IConnectionModel _ConnectionModel;
        /// <summary>
        /// Handle of the take the view shows; it is set by OnNewTakeSelected and zeroed by
        /// SelectNextTake. Device parameter changes are matched against it, and
        /// OnSelectedTakeUpdated uses it to decide whether app edits are sent.
        /// </summary>
        uint DisplayedHandle;
        /// <summary>
        /// Set only by UpdateTransportState from TransportStatus; it is independent of the
        /// TransportState property, which the constructor's transport subscription updates.
        /// </summary>
        public bool IsDeviceRecording;

        #region Track Names

        /// <summary>
        /// Each table pairs a display label with a signal, in display order: the mix pair, then
        /// channels, then the two buses. This one has 12 entries (2 + 8 + 2).
        /// </summary>
        readonly List<(string, EightSeriesSignals)> _833TrackNames = new List<(string, EightSeriesSignals)> {
            ("Mix L:", EightSeriesSignals.BusL),
            ("Mix R:", EightSeriesSignals.BusR),
            ("Ch 1:", EightSeriesSignals._1),
            ("Ch 2:", EightSeriesSignals._2),
            ("Ch 3:", EightSeriesSignals._3),
            ("Ch 4:", EightSeriesSignals._4),
            ("Ch 5:", EightSeriesSignals._5),
            ("Ch 6:", EightSeriesSignals._6),
            ("Ch 7:", EightSeriesSignals._7),
            ("Ch 8:", EightSeriesSignals._8),
            ("Bus 1:", EightSeriesSignals.Bus1),
            ("Bus 2:", EightSeriesSignals.Bus2),
        };

        /// <summary>
        /// Same layout with channels 9 to 12 added (16 entries); used for this model when the
        /// extended channel plugin flag is set.
        /// </summary>
        readonly List<(string, EightSeriesSignals)> _833TrackNamesPlus4 = new List<(string, EightSeriesSignals)> {
            ("Mix L:", EightSeriesSignals.BusL),
            ("Mix R:", EightSeriesSignals.BusR),
            ("Ch 1:", EightSeriesSignals._1),
            ("Ch 2:", EightSeriesSignals._2),
            ("Ch 3:", EightSeriesSignals._3),
            ("Ch 4:", EightSeriesSignals._4),
            ("Ch 5:", EightSeriesSignals._5),
            ("Ch 6:", EightSeriesSignals._6),
            ("Ch 7:", EightSeriesSignals._7),
            ("Ch 8:", EightSeriesSignals._8),
            ("Ch 9:", EightSeriesSignals._9),
            ("Ch 10:", EightSeriesSignals._10),
            ("Ch 11:", EightSeriesSignals._11),
            ("Ch 12:", EightSeriesSignals._12),
            ("Bus 1:", EightSeriesSignals.Bus1),
            ("Bus 2:", EightSeriesSignals.Bus2),
        };

        /// <summary>
        /// 36 entries (2 + 32 + 2); SetTrackNamesForModel picks it for this model whatever the
        /// plugin flag says.
        /// </summary>
        readonly List<(string, EightSeriesSignals)> ScorpioTrackNames = new List<(string, EightSeriesSignals)> {
            ("Mix L:", EightSeriesSignals.BusL),
            ("Mix R:", EightSeriesSignals.BusR),
            ("Ch 1:", EightSeriesSignals._1),
            ("Ch 2:", EightSeriesSignals._2),
            ("Ch 3:", EightSeriesSignals._3),
            ("Ch 4:", EightSeriesSignals._4),
            ("Ch 5:", EightSeriesSignals._5),
            ("Ch 6:", EightSeriesSignals._6),
            ("Ch 7:", EightSeriesSignals._7),
            ("Ch 8:", EightSeriesSignals._8),
            ("Ch 9:", EightSeriesSignals._9),
            ("Ch 10:", EightSeriesSignals._10),
            ("Ch 11:", EightSeriesSignals._11),
            ("Ch 12:", EightSeriesSignals._12),
            ("Ch 13:", EightSeriesSignals._13),
            ("Ch 14:", EightSeriesSignals._14),
            ("Ch 15:", EightSeriesSignals._15),
            ("Ch 16:", EightSeriesSignals._16),
            ("Ch 17:", EightSeriesSignals._17),
            ("Ch 18:", EightSeriesSignals._18),
            ("Ch 19:", EightSeriesSignals._19),
            ("Ch 20:", EightSeriesSignals._20),
            ("Ch 21:", EightSeriesSignals._21),
            ("Ch 22:", EightSeriesSignals._22),
            ("Ch 23:", EightSeriesSignals._23),
            ("Ch 24:", EightSeriesSignals._24),
            ("Ch 25:", EightSeriesSignals._25),
            ("Ch 26:", EightSeriesSignals._26),
            ("Ch 27:", EightSeriesSignals._27),
            ("Ch 28:", EightSeriesSignals._28),
            ("Ch 29:", EightSeriesSignals._29),
            ("Ch 30:", EightSeriesSignals._30),
            ("Ch 31:", EightSeriesSignals._31),
            ("Ch 32:", EightSeriesSignals._32),
            ("Bus 1:", EightSeriesSignals.Bus1),
            ("Bus 2:", EightSeriesSignals.Bus2),
        };

        /// <summary>
        /// 20 entries (2 + 16 + 2), the table used without the plugin flag.
        /// </summary>
        readonly List<(string, EightSeriesSignals)> _888TrackNames = new List<(string, EightSeriesSignals)> {
            ("Mix L:", EightSeriesSignals.BusL),
            ("Mix R:", EightSeriesSignals.BusR),
            ("Ch 1:", EightSeriesSignals._1),
            ("Ch 2:", EightSeriesSignals._2),
            ("Ch 3:", EightSeriesSignals._3),
            ("Ch 4:", EightSeriesSignals._4),
            ("Ch 5:", EightSeriesSignals._5),
            ("Ch 6:", EightSeriesSignals._6),
            ("Ch 7:", EightSeriesSignals._7),
            ("Ch 8:", EightSeriesSignals._8),
            ("Ch 9:", EightSeriesSignals._9),
            ("Ch 10:", EightSeriesSignals._10),
            ("Ch 11:", EightSeriesSignals._11),
            ("Ch 12:", EightSeriesSignals._12),
            ("Ch 13:", EightSeriesSignals._13),
            ("Ch 14:", EightSeriesSignals._14),
            ("Ch 15:", EightSeriesSignals._15),
            ("Ch 16:", EightSeriesSignals._16),
            ("Bus 1:", EightSeriesSignals.Bus1),
            ("Bus 2:", EightSeriesSignals.Bus2),
        };
        /// <summary>
        /// 24 entries (2 + 20 + 2), the table used with the plugin flag.
        /// </summary>
        readonly List<(string, EightSeriesSignals)> _888TrackNamesPlus4 = new List<(string, EightSeriesSignals)> {
            ("Mix L:", EightSeriesSignals.BusL),
            ("Mix R:", EightSeriesSignals.BusR),
            ("Ch 1:", EightSeriesSignals._1),
            ("Ch 2:", EightSeriesSignals._2),
            ("Ch 3:", EightSeriesSignals._3),
            ("Ch 4:", EightSeriesSignals._4),
            ("Ch 5:", EightSeriesSignals._5),
            ("Ch 6:", EightSeriesSignals._6),
            ("Ch 7:", EightSeriesSignals._7),
            ("Ch 8:", EightSeriesSignals._8),
            ("Ch 9:", EightSeriesSignals._9),
            ("Ch 10:", EightSeriesSignals._10),
            ("Ch 11:", EightSeriesSignals._11),
            ("Ch 12:", EightSeriesSignals._12),
            ("Ch 13:", EightSeriesSignals._13),
            ("Ch 14:", EightSeriesSignals._14),
            ("Ch 15:", EightSeriesSignals._15),
            ("Ch 16:", EightSeriesSignals._16),
            ("Ch 17:", EightSeriesSignals._17),
            ("Ch 18:", EightSeriesSignals._18),
            ("Ch 19:", EightSeriesSignals._19),
            ("Ch 20:", EightSeriesSignals._20),
            ("Bus 1:", EightSeriesSignals.Bus1),
            ("Bus 2:", EightSeriesSignals.Bus2),
        };
        /// <summary>
        /// Starts as an empty list and is replaced by reference with one of the readonly tables, so
        /// changing its contents changes that shared table too.
        /// </summary>
        public List<(string, EightSeriesSignals)> TrackNames { get; set; } = new List<(string, EightSeriesSignals)>();
        #endregion

        public TakeListViewModel(ITakeListModel tlm, IConnectionModel connectionModel, ITransportModel transportModel)
        {
            // Must be assigned before the subscriptions below, which all go through TakeList.
            TakeList = tlm;

            TakeList.TakeListChangedByDevice += OnTakeListChangedByDevice;
            TakeList.TakeParameterChangedByDevice += OnTakeParameterChangedByDevice;
            TakeList.TakeListCleared += OnTakeListCleared;
            TakeList.RecordTakeUpdated += OnRecordUpdated;
            TakeList.TakeDeleted += OnTakeDeleted;
            // Connects this class's event to the model, so OnTabSelected sets the model's update
            // speed directly.
            SetTakeUpdateSpeed += TakeList.OnUpdatedTakeRequestSpeed;
            // Re-raises with this view model as sender while passing the model's event arguments
            // through unchanged.
            TakeList.TakeListStatusUpdated += (s, e) => TakeStatusUpdated(this, e);

            PlayTake += TakeList.OnPlayTake;

            TakeParameterChangedByApp += TakeList.OnTakeParameterChangedFromApp;

            RequestTrackNames += TakeList.OnRequestTrackName;
            RequestSelectedTakeInfo += TakeList.OnRequestSelectedTrackInfo;

            _ConnectionModel = connectionModel;
            _ConnectionModel.ConnectionStatusChanged += OnConnectionStatusChanged;
            _ConnectionModel.DeviceModelUpdated += OnDeviceModelUpdated;

            // Stores the new state before raising TransportStateChanged with empty arguments, so
            // listeners read the state from the TransportState property.
            transportModel.TransportStateChanged += (sender, TransportStatusArgs) =>
            {
                TransportState = TransportStatusArgs.TransportState;
                TransportStateChanged.Invoke(this, new EventArgs());
            };

            // Runs last because CurrentModelID and HasExtendedChannelPlugin read _ConnectionModel,
            // which is assigned above.
            SetTrackNamesForModel();
        }

        public TakeListStatus TakeListState => TakeList.TakeListState;

        public ModelID CurrentModelID => _ConnectionModel.DeviceModel;

        void OnDeviceModelUpdated(object sender, EventArgs args)
        {
            SetTrackNamesForModel();
        }
        public event EventHandler TransportStateChanged;

        public TransportState TransportState { get; private set; }
        public ITakeListModel TakeList { get; }

        public event EventHandler TakeStatusUpdated;
        public event EventHandler<NewTakeSelectedArgs> RequestTrackNames;
        public event EventHandler<NewTakeSelectedArgs> RequestSelectedTakeInfo;
        public event EventHandler<NewTakeSelectedArgs> RecordTakeUpdated;
        public event EventHandler<TakeDeletedArgs> TakeDeleted;

        /// <summary>
        /// True when the extended channel plugin flag is set among the device's reported plugins.
        /// </summary>
        public bool HasExtendedChannelPlugin => _ConnectionModel.DevicePlugins.HasFlag(PluginIDs.ExtendedChannelPlugin);

        /// <summary>
        /// Only the first two model cases depend on the plugin flag. Any unlisted model leaves
        /// TrackNames as it was, which is the empty initial list if no model has matched yet.
        /// </summary>
        void SetTrackNamesForModel()
        {

            switch (CurrentModelID)
            {
                case ModelID._833:
                    TrackNames = HasExtendedChannelPlugin ? _833TrackNamesPlus4 : _833TrackNames;
                    break;
                case ModelID._888:
                    TrackNames = HasExtendedChannelPlugin ? _888TrackNamesPlus4 : _888TrackNames;
                    break;
                case ModelID.Scorpio:
                    TrackNames = ScorpioTrackNames;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// TakeEditable becomes true only for Connected and false for every other status; each
        /// assignment also raises UpdateEditable.
        /// </summary>
        void OnConnectionStatusChanged(object sender, ConnectStatusArgs e)
        {
            if (e.Status == ConnectionStatus.Connected)
            {
                TakeEditable = true;
            }
            else
            {
                TakeEditable = false;
            }
        }

        /// <summary>
        /// Relays the model's event with this view model as sender.
        /// </summary>
        void OnRecordUpdated(object sender, NewTakeSelectedArgs args)
        {
            RecordTakeUpdated(this, args);
        }

        /// <summary>
        /// Relays the model's deletion event with this view model as sender.
        /// </summary>
        void OnTakeDeleted(object sender, TakeDeletedArgs args)
        {
            TakeDeleted(this, args);
        }

        /// <summary>
        /// Stores the handle locally and in the model before setting SelectedTake, which raises the
        /// selection events. It then asks the model for take info and track names, and starts
        /// playback when requested. The take looked up by handle can be null, and the SelectedTake
        /// setter accepts that.
        /// </summary>
        public void OnNewTakeSelected(object sender, NewTakeSelectedArgs args)
        {
            DisplayedHandle = args.NewHandle;

            TakeList.SelectedTakeHandle = args.NewHandle;
            SelectedTake = TakeList.Takes.GetTakeByHandle(DisplayedHandle);

            RequestSelectedTakeInfo(this, args);
            RequestTrackNames(this, args);

            if (args.IsPlay)
            {
                // Playback is requested for the same handle, with isPlay false in the args passed
                // on.
                PlayTake(this, new NewTakeSelectedArgs(args.NewHandle, isPlay: false));
            }
        }

        public void UpdateTransportState(object sender, TransportStatusArgs e)
        {
            IsDeviceRecording = e.TransportStatus == TransportStatus.Record;
        }

        public event EventHandler<int> TakeListCleared;

        /// <summary>
        /// Relays the model's cleared event and its integer argument, with this view model as
        /// sender.
        /// </summary>
        public void OnTakeListCleared(object sender, int e)
        {
            TakeListCleared(this, e);
        }

        public event EventHandler<TakeSelectedArgs> TakeSelectionChanging;
        public event EventHandler<TakeSelectedArgs> TakeSelected;

        /// <summary>
        /// Backing store for SelectedTake, defaulting to null.
        /// </summary>
        public static readonly BindableProperty SelectedTakeProperty = BindableProperty.Create(
            "SelectedTake", typeof(Take), typeof(Take), default(Take));

        /// <summary>
        /// Selects the model's NextTake and zeroes both stored handles. Afterwards, device
        /// parameter changes and app edits are matched and checked against handle 0.
        /// </summary>
        public void SelectNextTake()
        {
            SelectedTake = TakeList.Takes.NextTake;
            DisplayedHandle = 0;
            TakeList.SelectedTakeHandle = 0;
        }

        public Take SelectedTake
        {
            get { return (Take)GetValue(SelectedTakeProperty); }
            set
            {
                // TakeSelectionChanging is raised before the null check on value; a null value
                // passes here and is then handled like any take other than NextTake below.
                TakeSelectionChanging?.Invoke(this, new TakeSelectedArgs(value));

                // The order differs by case. For NextTake the value is stored before TakeSelected
                // is raised. For any other take, or null, TakeSelected is raised first, so its
                // handlers still read the previous take from the getter.
                if (value != null && value.TakeHandle == TakeList.Takes.NextTake.TakeHandle)
                {
                    SetValue(SelectedTakeProperty, value);
                    TakeSelected(this, new TakeSelectedArgs(value));
                    return;
                }
                // this triggers UI update
                TakeSelected(this, new TakeSelectedArgs(value));
                SetValue(SelectedTakeProperty, value);
            }
        }

        public event EventHandler<NewTakeSelectedArgs> PlayTake;

        /// <summary>
        /// Does nothing with no selection. If NextTake is selected, it plays the model's
        /// CurrentTake if there is one and otherwise nothing. Any other take plays by its own
        /// handle.
        /// </summary>
        public void OnPlaySelectedTake(object sender, EventArgs args)
        {
            if (SelectedTake == null)
            {
                return;
            }

            if (SelectedTake.TakeHandle == TakeList.Takes.NextTake.TakeHandle)
            {
                if (TakeList.Takes.CurrentTake != null)
                {
                    PlayTake(this, new NewTakeSelectedArgs(TakeList.Takes.CurrentTake.TakeHandle, isPlay: false));
                }
            }
            else
            {
                PlayTake(this, new NewTakeSelectedArgs(SelectedTake.TakeHandle, isPlay: false));
            }
        }


        public event EventHandler<NewTakeSelectedArgs> TakeListChangedByDevice;

        /// <summary>
        /// Unlike the other relays, this one passes the take list model as sender rather than this
        /// view model.
        /// </summary>
        void OnTakeListChangedByDevice(object sender, NewTakeSelectedArgs args)
        {
            TakeListChangedByDevice(TakeList, args);
        }

        public event EventHandler<TakeParameterChangeArgs> TakeParameterUpdatedByDevice;

        /// <summary>
        /// The two checks are independent. A change to the displayed take re-announces SelectedTake
        /// whatever parameter changed, while only the five listed parameters are forwarded, with
        /// the changed take as sender.
        /// </summary>
        void OnTakeParameterChangedByDevice(object sender, TakeParameterChangeArgs args)
        {
            if (DisplayedHandle == args.TakeHandle)
            {
                // Re-notifies bindings without changing the stored value, so views re-read the
                // take's updated fields.
                OnPropertyChanged(SelectedTakeProperty.PropertyName);
            }

            if (args.TakeParameter == TakeParameters.FileName ||
                args.TakeParameter == TakeParameters.TimecodeStart ||
                args.TakeParameter == TakeParameters.Notes ||
                args.TakeParameter == TakeParameters.CircleTake ||
                args.TakeParameter == TakeParameters.Tracks)
            {
                TakeParameterUpdatedByDevice(TakeList.Takes.GetTakeByHandle(args.TakeHandle), args);
            }
        }

        public event EventHandler<TakeUpdateSpeedArgs> SetTakeUpdateSpeed;

        /// <summary>
        /// Raising SetTakeUpdateSpeed calls the model's handler, which receives the value through
        /// the constructor's subscription.
        /// </summary>
        internal void OnTabSelected(object sender, NewTabSelectedArgs e)
        {
            // We speed up take list parameter updates if the takelist or preferences tabs are selected
            // wit this event.
            if (e.SelectedTab == Tabs.TakeList || e.SelectedTab == Tabs.Prefs)
            {
                SetTakeUpdateSpeed(this, new TakeUpdateSpeedArgs(20));
            }
            else // otherwise we use a slow refresh to minimuze traffic
            {
                SetTakeUpdateSpeed(this, new TakeUpdateSpeedArgs(1000));
            }
        }

        /// <summary>
        /// Edits from the view reach the model only through TakeParameterChangedByApp, raised here
        /// after the displayed take is confirmed to still exist.
        /// </summary>
        public void OnSelectedTakeUpdated(object sender, TakeParameterChangeArgs args)
        {
            // If the selected take is null, this means the entire take list has been cleared(with recents in the Apollo context).
            // and the selected take is set to null. This can happen waaay after a new take is currently recording. We don't want to
            // send take updates in this case.
            if (TakeList.Takes.GetTakeByHandle(DisplayedHandle) == null)
            {
                return;
            }

            // Calls the model's OnTakeParameterChangedFromApp through the constructor's
            // subscription.
            TakeParameterChangedByApp(this, args);
        }

        public event EventHandler<TakeParameterChangeArgs> TakeParameterChangedByApp;

        public event EventHandler UpdateEditable;

        /// <summary>
        /// Defaults to false, so editing stays off until a connection status of Connected arrives.
        /// </summary>
        public static readonly BindableProperty TakeEditableProperty = BindableProperty.Create(
            propertyName: "TakeEditable",
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false);

        /// <summary>
        /// The setter stores the value before raising UpdateEditable, so handlers read the new
        /// value; it raises the event even when the value is unchanged.
        /// </summary>
        public bool TakeEditable
        {
            get { return (bool)GetValue(TakeEditableProperty); }
            set
            {
                SetValue(TakeEditableProperty, value);
                UpdateEditable(this, new EventArgs());
            }
        }
    }
}
