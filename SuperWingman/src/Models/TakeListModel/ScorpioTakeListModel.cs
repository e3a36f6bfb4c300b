/*
 * Keeps a local list of takes in step with a recorder over MIDI by reacting to the controller's
 * events, pulling the take list in batches of handles, then asking for each take's parameters and
 * turning the JSON replies into display text stored on Take objects. A connect asks for handle 0
 * and the full take list. The list-info reply resets all state and asks for the first batch of up
 * to 127 handles, and each handle batch both queues parameter requests and asks for the next
 * batch. Handles still awaiting their first reply sit in _pendingTakeHandles, and loading becomes
 * FinishedLoading when the last one answers; a cancellation token, replaced on every list reset,
 * stops a stale batch. Edits from the app go the other way as one-key JSON updates, and track
 * numbers are mapped to channel signals using a bus offset chosen by the device model.
 */
using Newtonsoft.Json.Linq;
using SuperWingman.MidiCommunication;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.Models.Timecode;
using SuperWingman.Models.Connection;
using SuperWingman.Views.TakeListView;
using SuperWingman.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using SuperWingman.Utilities;

namespace SuperWingman.Models.TakeListModel
{
    /// <summary>
    /// All device traffic goes through the MidiController given to the constructor; the public
    /// On... methods take app-side events and turn them into MIDI requests.
    /// </summary>
    public class ScorpioTakeListModel : ITakeListModel
    {
        /// <summary>
        /// Replaced with a fresh source on every take-list info reply; cancelling it stops a handle
        /// batch still running in OnTakeListHandlesReceived.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private CancellationToken cancelToken;
        const string NAME_KEY = "name";
        const string TAKE_KEY = "take";
        const string SCENE_KEY = "scene";
        const string NOTES_KEY = "notes";
        const string PROJECT_KEY = "proj";
        const string CIRCLE_KEY = "circle";
        const string TRACKS_KEY = "tracks";
        const string BIT_DEPTH_KEY = "bit_depth";
        const string SAMPLERATE_KEY = "samplerate";
        const string TAPE_KEY = "tape";
        const string DATETIME_KEY = "datetime";
        const string DRIVES_KEY = "drives";
        const string TC_START_KEY = "tc_start";
        const string DURATION_KEY = "duration";
        const string FRAMERATE_KEY = "framerate";
        const string UBITS_KEY = "ubits";
        const string FILETYPES_KEY = "filetypes";
        const string STICKY_KEY = "sticky";
        /// <summary>
        /// Two-way table between the device's JSON keys and TakeParameters: incoming keys not
        /// listed are ignored, and MakeJSON throws for a parameter with no key here, such as
        /// TimecodeLength.
        /// </summary>
        readonly static ReadOnlyDictionary<string, TakeParameters> ParameterMap = new ReadOnlyDictionary<string, TakeParameters>(new Dictionary<string, TakeParameters>()
        {
            { NAME_KEY, TakeParameters.FileName},
            { TAKE_KEY, TakeParameters.TakeNumber},
            { SCENE_KEY, TakeParameters.SceneName},
            { PROJECT_KEY, TakeParameters.Project},
            { CIRCLE_KEY, TakeParameters.CircleTake},
            { NOTES_KEY, TakeParameters.Notes},
            { TRACKS_KEY, TakeParameters.Tracks},
            { BIT_DEPTH_KEY, TakeParameters.BitDepth},
            { SAMPLERATE_KEY, TakeParameters.SampleRate},
            { TAPE_KEY, TakeParameters.Tape },
            { DATETIME_KEY, TakeParameters.DateTime},
            { TC_START_KEY, TakeParameters.TimecodeStart },
            { DURATION_KEY, TakeParameters.Duration },
            { FRAMERATE_KEY, TakeParameters.FrameRate },
            { DRIVES_KEY, TakeParameters.Drives},
            { UBITS_KEY, TakeParameters.UBits },
            { FILETYPES_KEY, TakeParameters.FileType },
            { STICKY_KEY, TakeParameters.Sticky },
        });
        private readonly MidiController midiComm;
        /// <summary>
        /// Handles whose batch has been queued but whose first parameter reply has not come back;
        /// every access locks on the set itself.
        /// </summary>
        private readonly HashSet<uint> _pendingTakeHandles = new HashSet<uint>();
        /// <summary>
        /// Handles the device still holds beyond the batches already asked for, sent out at most
        /// 127 per RequestTakeHandles call.
        /// </summary>
        private uint _NumUnRequestedTakes;
        /// <summary>
        /// Handles received so far in the current load, used as the start index of the next batch;
        /// reset to 0 with the last batch or by ClearPending.
        /// </summary>
        private uint _RequestCount;
        private TakeListStatus _TakeListStatus;
        /// <summary>
        /// When true, the selected take's missing parameters are requested once, as soon as loading
        /// finishes, and the flag is cleared.
        /// </summary>
        private bool _RequestSelectedTakeAfterLoad = false;
        /// <summary>
        /// Track slots per take, always _BusStart + 2 after a model update; 36 matches the default
        /// _BusStart of 34. Each new Take gets the value current at its creation.
        /// </summary>
        private int _MaxTrackCount = 36;
        /// <summary>
        /// Keys with null values name the parameters to fetch for an ordinary take in a batch; the
        /// rest can be fetched on demand through RequestTakeInfo.
        /// </summary>
        private readonly JObject InitialParams = new JObject()
         {
             { NAME_KEY, null },
             { TC_START_KEY, null },
             { NOTES_KEY, null }
         };
        /// <summary>
        /// Used for the first handle of each batch and for new or newly current takes; adds scene
        /// and take number to the InitialParams keys.
        /// </summary>
        private readonly JObject InitialCurrentParams = new JObject()
         {
             { SCENE_KEY, null },
             { TAKE_KEY, null },
             { NAME_KEY, null },
             { TC_START_KEY, null },
             { NOTES_KEY, null },
         };
        /// <summary>
        /// Sent for handle 0, which MakeTakeRequest also treats apart: it gets sticky but no
        /// timecode, date or file fields.
        /// </summary>
        private readonly JObject InitialNextParams = new JObject()
         {
             { NAME_KEY, null },
             { SCENE_KEY, null },
             { NOTES_KEY, null },
             { STICKY_KEY, null}
         };
        /// <summary>
        /// Pause between per-take parameter requests inside a batch; with 127 handles and the
        /// default 1000 ms a batch takes about two minutes (126 gaps).
        /// </summary>
        int _TakeUpdateSpeedms = 1000;

        public event EventHandler<ChannelNameArgs> ChannelNameChanged;
        public event EventHandler<NewTakeSelectedArgs> TakeListChangedByDevice;
        public event EventHandler<TakeParameterChangeArgs> TakeParameterChangedByDevice;
        public event EventHandler<NewTakeSelectedArgs> RecordTakeUpdated;
        public event EventHandler<TakeDeletedArgs> TakeDeleted;
        public event EventHandler UpdateNextAndCurrent;

        public uint SelectedTakeHandle { get; set; }

        /// <summary>
        /// The handlers run on whatever thread MidiController raises its events on; only list info,
        /// state changes and track names are moved to the main thread here.
        /// </summary>
        public ScorpioTakeListModel(MidiController midi)
        {
            midiComm = midi;
            midiComm.ConnectionStatusUpdated += OnConnectionStatusChange;
            midiComm.TakeListInfoUpdated += OnTakeListInfoReceived;
            midiComm.TakeListHandlesReceived += OnTakeListHandlesReceived;
            midiComm.TakeUpdated += OnTakeInfoReceived;
            midiComm.RecordTakeUpdated += OnRecordTakeUpdated;
            midiComm.TakeDeleted += OnTakeDeleted;
            midiComm.TakeTrackNameUpdated += OnTakeTrackNameReceived;
            midiComm.DeviceModelUpdated += OnDeviceModelUpdated;

            Takes = new TakeList();

            tokenSource = new CancellationTokenSource();
            cancelToken = tokenSource.Token;
        }

        /// <summary>
        /// Called on every connection change, list reset and empty handle batch, so a new load
        /// starts with nothing pending and a start index of 0.
        /// </summary>
        private void ClearPending()
        {
            Utilities.Threads.Locked(() => 
            {
                _pendingTakeHandles.Clear();
                _RequestCount = 0;
            }, _pendingTakeHandles);
        }

        public TakeList Takes { get; private set; }

        public void OnConnectionStatusChange(object sender, ConnectStatusArgs e)
        {
            ClearPending();

            if (e.Status == ConnectionStatus.Connected)
            {
                TakeListState = TakeListStatus.Loading;

                // Handle 0 is asked for before the take list, with a 10 ms pause between the two
                // MIDI messages.
                midiComm.RequestTakeParameters(0, InitialNextParams);
                Task.Delay(10).Wait();

                midiComm.RequestFullTakeList();
            }
            else
            {
                // Stops any batch still running in the background before the list is emptied.
                CancelTakeListFetching();
                Takes.Clear(true);

                // The count passed here is 0, whereas a list-info reset passes the number of takes
                // removed.
                TakeListCleared(this, 0);

                UpdateNextAndCurrent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Forwards the handle to the device; nothing local changes.
        /// </summary>
        public void OnPlayTake(object sender, NewTakeSelectedArgs args)
        {
            midiComm.SendPlayTake(args.NewHandle);
        }

        public void OnTakeListChangedFromApp(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only the one changed parameter is sent, and its value is read back from the local Take,
        /// so the Take must already hold the new value.
        /// </summary>
        public void OnTakeParameterChangedFromApp(object sender, TakeParameterChangeArgs paramArgs)
        {
            midiComm.SendTakeUpdate(paramArgs.TakeHandle, MakeJSON(paramArgs));
        }

        /// <summary>
        /// Finds the JSON key by scanning ParameterMap for the parameter, then builds a one-key
        /// object. Circle is sent as a JSON boolean from Circled; every other parameter as its
        /// stored text, e.g. notes "wind" give {"notes":"wind"}.
        /// </summary>
        private JObject MakeJSON(TakeParameterChangeArgs updates)
        {
            JObject root = new JObject();

            string name = string.Empty;
            foreach (KeyValuePair<string, TakeParameters> kvp in ParameterMap)
            {
                if (kvp.Value == updates.TakeParameter)
                {
                    name = kvp.Key;
                }
            }

            // Reached for any parameter missing from ParameterMap, such as TimecodeLength.
            if (name == string.Empty)
            {
                throw new Exception("Unable to find JSON Key");
            }

            if (updates.TakeParameter == TakeParameters.CircleTake) 
            {
                root.Add(name, Takes.GetTakeByHandle(updates.TakeHandle).Circled);
            }
            else
            {
                root.Add(name, Takes.GetTakeByHandle(updates.TakeHandle).GetPropertyValue(updates.TakeParameter));
            }

            return root;
        }

        /// <summary>
        /// Builds null-valued requests for every mapped parameter the take has not yet received,
        /// split into objects of at most 4 keys. Handle 0 skips circle, date, duration, timecode
        /// start, user bits and file type; other handles skip sticky. On a take with nothing
        /// received, a normal handle gives 17 keys (chunks of 4, 4, 4, 4, 1) and handle 0 gives 12
        /// (three chunks of 4). The handle must be in Takes, since its Take supplies the updated
        /// flags.
        /// </summary>
        private List<JObject> MakeTakeRequest(uint handle)
        {
            List<JObject> requests = new List<JObject>();

            JObject request = new JObject();

            Take take = Takes.GetTakeByHandle(handle);

            foreach (KeyValuePair<string, TakeParameters> kvp in ParameterMap)
            {
                if (handle != 0 && kvp.Value == TakeParameters.Sticky)
                {
                    continue;
                }
                else if (handle == 0 && (kvp.Value == TakeParameters.CircleTake || 
                    kvp.Value == TakeParameters.DateTime || 
                    kvp.Value == TakeParameters.Duration ||
                    kvp.Value == TakeParameters.TimecodeLength ||
                    kvp.Value == TakeParameters.TimecodeStart ||
                    kvp.Value == TakeParameters.UBits ||
                    kvp.Value == TakeParameters.FileType)) 
                {
                    continue;
                }
                else if (!take.GetUpdateValue(kvp.Value))
                {
                    request.Add(kvp.Key, null);
                }

                // The full chunk is copied before clearing, because RemoveAll would otherwise
                // empty the object already added to the list.
                if (request.Count >= 4)
                {
                    requests.Add(new JObject(request));
                    request.RemoveAll();
                }
            }
            // Adds the last partial chunk; the list comes back empty when every parameter is
            // already known.
            if (request.HasValues)
                requests.Add(request);

            return requests;
        }

        public event EventHandler<int> TakeListCleared;

        /// <summary>
        /// Handles the device's take count: on the main thread it stops any running load, empties
        /// the list, swaps in a new token source and asks for the first batch. With a count of 300
        /// it asks for 127 handles from index 0 and leaves 173, which later batches take as 127 and
        /// then 46.
        /// </summary>
        private void OnTakeListInfoReceived(object sender, TakeListInfoArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                CancelTakeListFetching();

                // Read before Clear so listeners learn how many takes were removed.
                var takeCount = this.Takes.Takes.Count;
                Takes.Clear(false);
                ClearPending();

                if (tokenSource != null)
                {
                    tokenSource.Dispose();
                }

                // New batches capture this token; a batch already running keeps its own, cancelled
                // one.
                tokenSource = new CancellationTokenSource();
                cancelToken = tokenSource.Token;

                TakeListCleared(this, takeCount);

                _NumUnRequestedTakes = args.Count;

                if (args.Count != 0)
                {
                    // Under 128 fits in one request and the remainder drops to 0; otherwise 127
                    // are asked for and the rest wait for the handle reply.
                    if (_NumUnRequestedTakes < 128)
                    {
                        midiComm.RequestTakeHandles(0, (byte)_NumUnRequestedTakes);
                        _NumUnRequestedTakes = 0;
                    }
                    else
                    {
                        midiComm.RequestTakeHandles(0, 127);
                        _NumUnRequestedTakes -= 127;
                    }
                }
                else
                {
                    // No takes, so loading ends at once with an empty list.
                    TakeListState = TakeListStatus.FinishedLoading;
                }
            });
        }

        /// <summary>
        /// A running batch reads the field before each pause, so the new speed applies from its
        /// next request.
        /// </summary>
        public void OnUpdatedTakeRequestSpeed(object sender, TakeUpdateSpeedArgs args)
        {
            _TakeUpdateSpeedms = args.MilliSeconds;
        }

        /// <summary>
        /// Only cancels; the source is replaced in OnTakeListInfoReceived, so after a disconnect
        /// the token stays cancelled until the next list info arrives.
        /// </summary>
        private void CancelTakeListFetching()
        {
            tokenSource.Cancel();
        }

        /// <summary>
        /// The set is deferred to the main thread, so a read straight after a set can still return
        /// the old state; the event and the deferred selected-take request run there too.
        /// </summary>
        public TakeListStatus TakeListState
        {
            get => _TakeListStatus;
            set
            {
                Device.BeginInvokeOnMainThread(() => {
                    _TakeListStatus = value;
                    TakeListStatusUpdated(this, new EventArgs());
                    if (_TakeListStatus == TakeListStatus.FinishedLoading && _RequestSelectedTakeAfterLoad)
                    {
                        RequestTakeInfo(SelectedTakeHandle);
                        _RequestSelectedTakeAfterLoad = false;
                    }
                });
            }
        }

        public event EventHandler TakeListStatusUpdated;

        /// <summary>
        /// Works through one handle batch on a worker thread: records the handles as pending, asks
        /// for the first with InitialCurrentParams and the rest with InitialParams spaced by
        /// _TakeUpdateSpeedms, then asks for the next batch from _RequestCount. The token is read
        /// once at the start, so a list reset stops this batch at its next check; an empty batch
        /// ends loading. Exceptions inside the task are caught here and go no further.
        /// </summary>
        private async void OnTakeListHandlesReceived(object sender, TakeListHandlesRecievedArgs e)
        {
            CancellationToken ct;

            try
            {
                ct = cancelToken;

                await Task.Run(() =>
                {
                    if (e.Count >= 1 && e.Handles.Count >= 1)
                    {
                        TakeListState = TakeListStatus.Loading;

                        uint[] handles = new uint[1];
                        bool shouldReturn = false;

                        Utilities.Threads.Locked(() =>
                        {
                            foreach (uint handle in e.Handles)
                            {
                                // A cancelled batch adds no more handles and sends nothing;
                                // handles already added stay pending until ClearPending.
                                if (ct.IsCancellationRequested)
                                {
                                    shouldReturn = true;
                                    break;
                                }

                                _pendingTakeHandles.Add(handle);
                            }

                            handles = e.Handles.ToArray();
                            // Grows by the handles actually received, so the next start index
                            // follows the device's reply rather than the size asked for.
                            _RequestCount += (uint)handles.Length;
                        }, _pendingTakeHandles);

                        if (shouldReturn)
                            return;

                        // Only the first handle gets the fuller current-take key set; the check
                        // above ensures there is at least one handle.
                        midiComm.RequestTakeParameters(handles[0], InitialCurrentParams);

                        for (int i = 1; i < handles.Length; i++)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                return;
                            }

                            // The wait blocks this worker thread, not the MIDI caller; the first
                            // request goes out without a pause.
                            Task.Delay(_TakeUpdateSpeedms).Wait();
                            midiComm.RequestTakeParameters(handles[i], InitialParams);
                        }

                        if (_NumUnRequestedTakes > 0)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                return;
                            }

                            // Continuing 300 takes: after the first batch _RequestCount is 127 and
                            // 173 remain, so 127 more are asked for from 127; after that batch 46
                            // are asked for from 254 and both counters reset.
                            if (_NumUnRequestedTakes < 128)
                            {
                                midiComm.RequestTakeHandles(_RequestCount, (byte)_NumUnRequestedTakes);
                                _NumUnRequestedTakes = 0;
                                _RequestCount = 0;
                            }
                            else
                            {
                                midiComm.RequestTakeHandles(_RequestCount, 127);
                                _NumUnRequestedTakes -= 127;
                            }
                        }
                    }
                    else
                    {
                        // An empty batch drops every pending handle, so loading is marked finished
                        // without waiting for replies.
                        ClearPending();
                        TakeListState = TakeListStatus.FinishedLoading;
                    }
                });
            }

            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Used on deletion so a deleted handle no longer counts as pending.
        /// </summary>
        private void RemovePendingTakeHandle(uint handle)
        {
            Utilities.Threads.Locked(() =>
            {
                _pendingTakeHandles.Remove(handle);
            }, _pendingTakeHandles);
        }

        /// <summary>
        /// Applies one parameter reply: an unknown handle is first added as a new Take, then each
        /// recognised key is converted to the text the Take stores, raising
        /// TakeParameterChangedByDevice once per changed key. Unknown keys and values of an
        /// unexpected JSON type are skipped without an event.
        /// </summary>
        private void OnTakeInfoReceived(object sender, TakeUpdateArgs args)
        {
            Take take = Takes.GetTakeByHandle(args.Which);

            Utilities.Threads.Locked(() =>
            {
                if (_pendingTakeHandles.Count != 0) 
                { 
                    _pendingTakeHandles.Remove(args.Which); 
                }

                if (take == null)
                {
                    take = new Take(args.Which, _MaxTrackCount);

                    Takes.Takes.Add(take);
                    TakeListChangedByDevice(this, new NewTakeSelectedArgs(args.Which, false));

                    // Loading finishes only when a reply for a take not yet in the list empties
                    // the pending set; replies for known takes never end it.
                    if (_pendingTakeHandles.Count == 0)
                    {
                        TakeListState = TakeListStatus.FinishedLoading;
                    }
                }
            }, _pendingTakeHandles);

            if (take != null)
            {
                // Properties() is enumerated again on each pass; the index walk visits each
                // property once, in order.
                for (int i = 0; i < args.Update.Properties().Count(); i++)
                {
                    var jsonPackage = args.Update.Properties().ElementAt(i);

                    if (ParameterMap.ContainsKey(jsonPackage.Name))
                    {
                        var dirty = false;
                        var paramKey = ParameterMap[jsonPackage.Name];

                        switch (paramKey)
                        {
                            case TakeParameters.CircleTake:
                                {
                                    // Stored as "true" or "false", the text Take.Circled compares
                                    // against.
                                    if (jsonPackage.Value.Type == JTokenType.Boolean)
                                    {
                                        take.SetPropertyValue(paramKey, jsonPackage.Value.ToString().ToLower());
                                        dirty = true;
                                    }
                                }
                                break;
                            case TakeParameters.DateTime:
                                {
                                    try
                                    {
                                        // Only the exact month/day/two-digit-year with 24-hour
                                        // time parses; other text is dropped without an event.
                                        DateTime datetime = DateTime.ParseExact(jsonPackage.Value.ToString(), "MM/dd/yy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None);
                                        
                                        take.SetPropertyValue(datetime);
                                        dirty = true;
                                    }
                                    catch (Exception )
                                    {

                                    }
                                }
                                break;
                            case TakeParameters.FileName:
                            case TakeParameters.TakeNumber:
                            case TakeParameters.SceneName:
                            case TakeParameters.Notes:
                            case TakeParameters.Project:
                            case TakeParameters.BitDepth:
                            case TakeParameters.SampleRate:
                            case TakeParameters.Tape:
                            case TakeParameters.Sticky:
                                {
                                    // Integers become plain text, except take numbers, which are
                                    // padded to two digits: 7 becomes "07", 123 stays "123".
                                    if (jsonPackage.Value.Type == JTokenType.Integer)
                                    {
                                        ulong val = (ulong)jsonPackage.Value;

                                        string s;
                                        if (paramKey == TakeParameters.TakeNumber)
                                        {
                                            s = val.ToString("D2");
                                        }
                                        else
                                        {
                                            s = val.ToString();
                                        }

                                        take.SetPropertyValue(paramKey, s);
                                        dirty = true;
                                    }
                                    else if (jsonPackage.Value.Type == JTokenType.String)
                                    {
                                        string val = jsonPackage.Value.ToString();
                                        take.SetPropertyValue(paramKey, val);
                                        dirty = true;
                                    }
                                }
                                break;
                            case TakeParameters.FileType:
                                {
                                    if (jsonPackage.Value.Type == JTokenType.Integer)
                                    {
                                        ulong filetype = (ulong)jsonPackage.Value;
                                        string typeVal = string.Empty;

                                        // Codes 1, 2 and 3 give (Mono), (Poly) and (Mono/Poly).
                                        // Any other code, including 0, whose minus 1 wraps to the
                                        // largest ulong, stores an empty string and still raises
                                        // the change event.
                                        switch (filetype - 1)
                                        {
                                            case 0:{
                                                    typeVal = "(Mono)";
                                                }
                                                break;
                                            case 1:
                                                {
                                                    typeVal = "(Poly)";
                                                }
                                                break;
                                            case 2:
                                                {
                                                typeVal = "(Mono/Poly)";
                                                }
                                                break;
                                            default:
                                                {
                                                }
                                                break;
                                        }

                                        take.SetPropertyValue(paramKey, typeVal);
                                        dirty = true;
                                    }
                                }
                                break;
                            case TakeParameters.Drives:
                                {
                                    if (jsonPackage.Value.Type == JTokenType.Integer)
                                    {
                                        ulong driveVal = (ulong)jsonPackage.Value;
                                        // Bit 0 is SSD, bit 1 SD1 and bit 2 SD2, joined with
                                        // commas in that order: 5 gives "SSD, SD2", 0 gives an
                                        // empty string.
                                        string driveString = (driveVal & 0x01) != 0 ? "SSD" : "";
                                        if ((driveVal & 0x02) != 0)
                                        {
                                            if (driveString == "")
                                            {
                                                driveString = "SD1";
                                            }
                                            else
                                            {
                                                driveString += ", SD1";
                                            }
                                        }
                                        if ((driveVal & 0x04) != 0)
                                        {
                                            if (driveString == "")
                                            {
                                                driveString = "SD2";
                                            }
                                            else
                                            {
                                                driveString += ", SD2";
                                            }
                                        }

                                        take.SetPropertyValue(paramKey, driveString);
                                        dirty = true;
                                    }
                                }
                                break;
                            case TakeParameters.FrameRate:
                                {
                                    if(jsonPackage.Value.Type == JTokenType.Integer)
                                    
                                    {
                                        ulong framerateVal = (ulong)jsonPackage.Value;
                                        // Values 0 to 6 become SupportedFrameRates members by
                                        // number; anything larger is turned into 255 before the
                                        // lookup.
                                        SupportedFrameRates framerate = (SupportedFrameRates)((byte)(framerateVal < 7 ? framerateVal : 255));

                                        take.SetPropertyValue(paramKey, FrameRateDictionary.Get(framerate).DisplayString);
                                        dirty = true;
                                    }
                                }
                                break;
                            case TakeParameters.TimecodeStart:
                            case TakeParameters.Duration:
                            case TakeParameters.UBits:
                                {
                                    if (jsonPackage.Value.Type == JTokenType.Integer)
                                    {
                                        // On a little-endian platform bits[0] is the lowest byte,
                                        // so the low four bytes print highest first: start and
                                        // duration as two decimal digits each, user bits as two
                                        // hex digits. 0x01020304 shows as 01:02:03:04, and
                                        // 0x0A0B0C0D as user bits 0A:0B:0C:0D.
                                        byte[] bits = BitConverter.GetBytes((ulong)jsonPackage.Value);
                                        string tcText;

                                        if (paramKey == TakeParameters.UBits)
                                        {
                                            tcText = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}", bits[3], bits[2], bits[1], bits[0]);
                                        }
                                        else
                                        {
                                            tcText = string.Format("{0:D2}:{1:D2}:{2:D2}:{3:D2}", bits[3], bits[2], bits[1], bits[0]);
                                        }

                                        take.SetPropertyValue(paramKey, tcText);
                                        dirty = true;
                                    }
                                }
                                break;
                            case TakeParameters.Tracks:
                                {
                                    if (jsonPackage.Value.Type == JTokenType.Integer)
                                    {
                                        ulong tracks = (ulong)jsonPackage.Value;

                                        UpdateTakeTracks(take, tracks);

                                        dirty = true;
                                    }
                                }
                                break;
                            default:
                                {
                                    dirty = false;
                                }
                                break;
                        } // switch (ParameterMap[jsonPackage.Name])

                        if (dirty)
                        {
                            // Raised on the thread that delivered the MIDI reply.
                            TakeParameterChangedByDevice(this, new TakeParameterChangeArgs(take.TakeHandle, paramKey));
                        }
                    }
                }
            } // if take != null
        } // void OnTakeInfoReceived()

        /// <summary>
        /// Stores a new, non-zero bitmap and adds a slot for each set bit below _MaxTrackCount,
        /// e.g. 0b1011 adds tracks 0, 1 and 3; a zero or unchanged bitmap does nothing. Slots are
        /// only ever added, so ChannelCount keeps every track seen. Names are requested at once, 10
        /// ms apart, only for the next take or the selected take; others wait for
        /// FetchTrackNamesForTake.
        /// </summary>
        private void UpdateTakeTracks(Take take, ulong tracks)
        {
            if (tracks == 0)
            {
                return; // don't do anything if there are no signals
            }

            if (take.TracksBitmap != tracks)
            {
                take.TracksBitmap = tracks;

                for (byte i = 0; i < _MaxTrackCount; i++)
                {
                    // i stays below _MaxTrackCount, at most 40, so the shift stays within the 64
                    // bits of a ulong.
                    ulong mask = 1ul << i;
                    if ((tracks & mask) != 0)
                    {
                        take.AddTrack(i);

                        if(take.TakeHandle == Takes.NextTake.TakeHandle || SelectedTakeHandle == take.TakeHandle)
                        {
                            midiComm.RequestTakeTrackName(take.TakeHandle, i);
                            Task.Delay(10).Wait();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new recording goes to the front of the list with no values, so the current-take key
        /// set is requested for it before listeners are told.
        /// </summary>
        private void OnRecordTakeUpdated(object sender, NewTakeSelectedArgs args)
        {
            Takes.Takes.Insert(0, new Take(args.NewHandle, _MaxTrackCount));
            midiComm.RequestTakeParameters(args.NewHandle, InitialCurrentParams); // Request the full parameter list since we don't have any values
            RecordTakeUpdated(this, args);
        }

        private void OnTakeDeleted(object sender, TakeDeletedArgs args)
        {
            try
            {
                // Checked before removal, since afterwards CurrentTake may refer to another take.
                bool wasCurrentTake = args.Handle == Takes.CurrentTake.TakeHandle;
                RemovePendingTakeHandle(args.Handle);

                if (Takes.RemoveTakeByHandle(args.Handle))
                {
                    if (wasCurrentTake)
                    {
                        // Whichever take is current after the removal has its scene, take number,
                        // name, timecode start and notes fetched again.
                        midiComm.RequestTakeParameters(Takes.CurrentTake.TakeHandle, InitialCurrentParams);
                    }

                    TakeDeleted?.Invoke(this, args);
                }
            } 
            catch (Exception exc)
            {
                // Failures are reported to App Center instead of being thrown back to the MIDI
                // event source.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(exc);
            }
        }

        /// <summary>
        /// Requests names only for tracks in the bitmap whose name has not yet arrived, 20 ms
        /// apart. GetTrackUpdatedValue is true for tracks with no slot, so bits without a slot are
        /// skipped; the handle must be in Takes.
        /// </summary>
        private void FetchTrackNamesForTake(uint handle)
        {
            Take take = Takes.GetTakeByHandle(handle);
            for (byte i = 0; i < _MaxTrackCount; i++)
            {
                ulong mask = 1ul << i;
                if ((take.TracksBitmap & mask) != 0 && !take.GetTrackUpdatedValue(i))
                {
                    midiComm.RequestTakeTrackName(take.TakeHandle, i);
                    Task.Delay(20).Wait();
                }
            }
        }

        public void OnRequestTrackName(object sender, NewTakeSelectedArgs args)
        {
            FetchTrackNamesForTake(args.NewHandle);
        }

        public void OnRequestSelectedTrackInfo(object sender, NewTakeSelectedArgs args)
        {
            RequestTakeInfo(args.NewHandle);
        }

        /// <summary>
        /// Does nothing while disconnected; otherwise sends each non-empty chunk from
        /// MakeTakeRequest 20 ms apart on the calling thread, so parameters already known are not
        /// asked for again.
        /// </summary>
        private void RequestTakeInfo(uint handle)
        {
            if (midiComm.AppConnectionStatus == ConnectionStatus.Connected)
            {
                List<JObject> requests = MakeTakeRequest(handle);

                for (int i = 0; i < requests.Count; i++)
                {
                    var messagePack = requests[i];

                    if (messagePack.HasValues)
                    {
                        midiComm.RequestTakeParameters(handle, messagePack);
                        Task.Delay(20).Wait();
                    }
                }
            }
        }
        
        /// <summary>
        /// On the main thread the name is stored on its take (ignored if the handle is unknown),
        /// then, if the track maps to a channel, ChannelNameChanged is raised with the take handle.
        /// </summary>
        private void OnTakeTrackNameReceived(object sender, TakeTrackNameUpdateArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateTakeTrackName(args.Which, args.Track, args.Name);

                if(GetChannelForTrackNumber(args.Track, out EightSeriesSignals channel))
                {
                    ChannelNameChanged(this, new ChannelNameArgs(
                        args.Which,
                        channel,
                        SignalType.Channel_asActual,
                        args.Name));
                }
            });
        }

        private void UpdateTakeTrackName(uint handle, byte track, string name)
        {
            Take take = Takes.GetTakeByHandle(handle);

            if (take != null)
            {
                take.SetTrackName(track, name);
            }
        }

        /// <summary>
        /// The channel renamed in the app is turned back into a track number before sending.
        /// </summary>
        public void ChannelNameUpdateRequest(object sender, ChannelNameArgs e)
        {
            midiComm.SendTakeTrackNameUpdate(e.TakeHandle, GetTrackNumberForChannel(e.Channel), e.Name);
        }

        /// <summary>
        /// Tracks 0 and 1 are BusL and BusR, 2 to _BusStart - 1 are channels counted from 0, and
        /// _BusStart and _BusStart + 1 are Bus1 and Bus2. With _BusStart 34: track 2 gives channel
        /// value 0, 33 gives 31, 34 Bus1, 35 Bus2, and 36 or above returns false with channel set
        /// to _1.
        /// </summary>
        private bool GetChannelForTrackNumber( byte track, out EightSeriesSignals channel )
        {
            if( track > 1 && track < _BusStart )
            {
                channel = (EightSeriesSignals)( (byte)(track - 2) );
                return true;
            }
            else if( track == 0 )
            {
                channel = EightSeriesSignals.BusL;
                return true;
            }
            else if( track == 1 )
            {
                channel = EightSeriesSignals.BusR;
                return true;
            }
            else if( track == _BusStart )
            {
                channel = EightSeriesSignals.Bus1;
                return true;
            }
            else if( track == _BusStart + 1 )
            {
                channel = EightSeriesSignals.Bus2;
                return true;
            }
            channel = EightSeriesSignals._1;
            return false;
        }

        /// <summary>
        /// Inverse of GetChannelForTrackNumber: any channel other than the four busses is taken as
        /// numbered and offset by 2, so channel value 5 gives track 7.
        /// </summary>
        private byte GetTrackNumberForChannel( EightSeriesSignals channel )
        {
            if( channel == EightSeriesSignals.BusL )
            {
                return 0;
            }
            else if( channel == EightSeriesSignals.BusR )
            {
                return 1;
            }
            else if( channel == EightSeriesSignals.Bus1 )
            {
                return (byte)_BusStart;
            }
            else if( channel == EightSeriesSignals.Bus2 )
            {
                return (byte)(_BusStart + 1);
            }
            return (byte)( (byte)(channel) + 2 );
        }

        /// <summary>
        /// Track number of Bus1; holds the Scorpio value until a model update arrives.
        /// </summary>
        int _BusStart = 34;
        /// <summary>
        /// Picks the bus offset from the device model and adds 4 when the extended channel plugin
        /// flag is set: an 888 with it gives _BusStart 22 and 24 tracks. Takes already created keep
        /// their old track limit.
        /// </summary>
        private void OnDeviceModelUpdated(object sender, EventArgs args)
        {
            bool extended = midiComm.PluginIDs.HasFlag(PluginIDs.ExtendedChannelPlugin);
            switch (midiComm.Model)
            {
                case ModelID._833:
                    _BusStart = 10;
                    break;
                case ModelID._888:
                    _BusStart = 18;
                    break;
                case ModelID.Scorpio:
                default:
                    _BusStart = 34;
                    break;
            }
            _BusStart += extended ? 4 : 0;
            _MaxTrackCount = _BusStart + 2; // busses
        }
    }
}
