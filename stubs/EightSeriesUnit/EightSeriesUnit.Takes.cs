// Stand-in for the recorder/mixer unit (a device): its transport, take list and sound reports.
// Takes are kept newest first; handle 0 is the next take (what the next recording will be called,
// and the track names the strips show). A recording adds a take; a sound report is a CSV built from
// the takes and the report fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace EightSeries.Unit
{
    public partial class EightSeriesUnit
    {
        sealed class Take
        {
            public int Handle;
            public JObject Fields;
            public Dictionary<int, string> TrackNames = new Dictionary<int, string>();
        }

        const byte Stopped = 0, Record = 2, Play = 5, Paused = 6, PlayFF = 10, PlayFR = 11;

        readonly List<Take> _takes = new List<Take>();
        Take _next;
        int _nextHandle = 1, _fileNumber = 1;
        byte _transport;
        TimeSpan _timecode = TimeSpan.FromHours(1), _fileStart = TimeSpan.FromHours(1);
        DateTime _runningSince;
        Take _playing;                                      // the take being played or paused

        bool Recording => _transport == Record;
        bool Running => _transport == Record || _transport == Play;
        TimeSpan Timecode => _timecode + (Running ? DateTime.UtcNow - _runningSince : TimeSpan.Zero);
        TimeSpan Remaining
        {
            get
            {
                var left = TimeSpan.FromSeconds(_ssdSeconds) - (Recording ? Timecode - _fileStart : TimeSpan.Zero);
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }

        /// <summary>The third timecode block: while playing, what is left of the take; otherwise the record time left.</summary>
        TimeSpan TimeLeft => (_transport == Play || _transport == Paused) && _playing != null
            ? TcTime((int)_playing.Fields["duration"]) - (Timecode - _fileStart) : Remaining;

        static int TcValue(TimeSpan t) =>
            Math.Min((int)t.TotalHours, 23) << 24 | t.Minutes << 16 | t.Seconds << 8 | t.Milliseconds * 30 / 1000;

        static TimeSpan TcTime(int v) =>
            new TimeSpan(0, v >> 24 & 0xFF, v >> 16 & 0xFF, v >> 8 & 0xFF, (v & 0xFF) * 1000 / 30);

        /// <summary>Track numbers: 0/1 mix L/R, 2+i input i+1, 34/35 bus 1/2.</summary>
        static int TrackOf(int signal) =>
            signal < 32 ? signal + 2 : signal == BusL ? 0 : signal == BusR ? 1 : signal == Bus1 ? 34 : signal == Bus1 + 1 ? 35 : -1;

        static string DefaultTrackName(int track) =>
            track == 0 ? "Mix L" : track == 1 ? "Mix R" : track < 34 ? $"Input {track - 1}" : $"Bus {track - 33}";

        long ArmedTracks()
        {
            long tracks = 0;
            for (int s = 0; s < Signals; s++)
                if (_arm[s] && TrackOf(s) >= 0)
                    tracks |= 1L << TrackOf(s);
            return tracks;
        }

        JObject TakeFields(string name, int take) => new JObject
        {
            ["name"] = name, ["scene"] = "1", ["take"] = take, ["notes"] = "", ["proj"] = "Demo", ["tape"] = "A001",
            ["bit_depth"] = 24, ["samplerate"] = 48000, ["framerate"] = 5, ["drives"] = 1, ["filetypes"] = 2,
        };

        /// <summary>
        /// The three takes made here exist only in this stub, which starts with them in its list; a
        /// real unit lists the takes its media actually hold.
        /// </summary>
        void InitTakes()
        {
            for (int s = 0; s < 8; s++)
                _arm[s] = true;
            _arm[BusL] = _arm[BusR] = true;
            string[] notes = { "Line check", "", "Good" };
            for (int i = 0; i < 3; i++)
            {
                var take = new Take { Handle = _nextHandle++, Fields = TakeFields($"T{_fileNumber++:000}", i + 1) };
                take.Fields["notes"] = notes[i];
                take.Fields["circle"] = i == 2;
                take.Fields["datetime"] = DateTime.Now.AddMinutes(i * 5 - 30).ToString("MM/dd/yy HH:mm", CultureInfo.InvariantCulture);
                take.Fields["tc_start"] = TcValue(TimeSpan.FromHours(1) + TimeSpan.FromMinutes(i * 2));
                take.Fields["duration"] = TcValue(TimeSpan.FromSeconds(30 + i * 15));
                take.Fields["ubits"] = 0;
                take.Fields["tracks"] = ArmedTracks();
                foreach (int track in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 })
                    take.TrackNames[track] = DefaultTrackName(track);
                _takes.Insert(0, take);
            }
            _next = new Take { Handle = 0, Fields = TakeFields($"T{_fileNumber:000}", 4) };
            _next.Fields["sticky"] = 0;
            _timecode += TimeSpan.FromMinutes(10);
            _fileStart = _timecode;
        }

        Take FindTake(int handle) => handle == 0 ? _next : _takes.FirstOrDefault(t => t.Handle == handle);

        static byte[] Handle(int handle) => new[] { (byte)(handle >> 7 & 0x7F), (byte)(handle & 0x7F) };

        // ---- transport ----
        void SetTransport(byte state)
        {
            _timecode = Timecode;                           // fold the running time in, then switch
            _runningSince = DateTime.UtcNow;
            _transport = state;
            Send(H(0x01, 0x01, state));
            SendTimecode();
        }

        void OnTransportKey(int key)
        {
            switch (key)
            {
                case 0x5F:
                    Say("unit: transport record");
                    if (!Recording)
                        StartRecording();
                    else
                        Send(H(0x01, 0x01, _transport));
                    break;
                case 0x5E:
                    Say("unit: transport play");
                    if (Recording)
                        Send(H(0x01, 0x01, _transport));
                    else if (_transport == Play)
                        SetTransport(Paused);
                    else
                    {
                        if (_transport != Paused)
                        {
                            _fileStart = Timecode;
                            _playing = _takes.FirstOrDefault();
                        }
                        SetTransport(Play);
                    }
                    break;
                case 0x5D:
                    Say("unit: transport stop");
                    StopTransport();
                    break;
                case 0x5C:
                case 0x5B:
                    Say(key == 0x5C ? "unit: transport ff" : "unit: transport rewind");
                    if (Recording)
                        Send(H(0x01, 0x01, _transport));
                    else
                        SetTransport(key == 0x5C ? PlayFF : PlayFR);
                    break;
                default:
                    Say($"unit: transport key {key:X2} ignored");
                    break;
            }
        }

        /// <summary>
        /// A recording here only adds an entry to the take list and writes no audio, unlike a real
        /// unit, which writes the armed tracks to its media.
        /// </summary>
        void StartRecording()
        {
            var take = new Take { Handle = _nextHandle++, Fields = (JObject)_next.Fields.DeepClone() };
            take.Fields.Remove("sticky");
            take.Fields["circle"] = false;
            take.Fields["datetime"] = DateTime.Now.ToString("MM/dd/yy HH:mm", CultureInfo.InvariantCulture);
            take.Fields["tracks"] = ArmedTracks();
            take.Fields["ubits"] = 0;
            take.Fields["duration"] = 0;
            for (int track = 0; track < 36; track++)
                if ((ArmedTracks() >> track & 1) != 0)
                    take.TrackNames[track] = _next.TrackNames.TryGetValue(track, out var name) ? name : DefaultTrackName(track);
            _takes.Insert(0, take);
            _fileStart = Timecode;
            take.Fields["tc_start"] = TcValue(_fileStart);
            SetTransport(Record);
            Send(H(0x03, 0x08, Handle(take.Handle)));

            int.TryParse(take.Fields["take"].ToString(), out int number);
            _next.Fields["take"] = number + 1;
            _next.Fields["name"] = $"T{++_fileNumber:000}";
            Send(H(0x03, 0x06, Handle(0).Concat(Json(new JObject { ["name"] = _next.Fields["name"], ["take"] = _next.Fields["take"] }))));
            PushStatus();
        }

        void StopTransport()
        {
            bool wasRecording = Recording;
            var length = Timecode - _fileStart;
            SetTransport(Stopped);
            if (!wasRecording)
                return;
            _takes[0].Fields["duration"] = TcValue(length);
            _ssdSeconds = Math.Max(0, _ssdSeconds - (int)length.TotalSeconds);
            PushStatus();
        }

        // ---- take list (category 03) ----
        void OnTakeListMessage(int message, byte[] p)
        {
            int handle = p.Length >= 2 ? p[0] << 7 | p[1] : -1;
            switch (message)
            {
                case 0x01:
                    Say("unit: take list request");
                    Send(H(0x03, 0x02, Handle(_takes.Count)));
                    break;
                case 0x03:
                {
                    int count = p.Length > 2 ? p[2] : 0;
                    Say($"unit: take handles request {handle} {count}");
                    var handles = _takes.Skip(Math.Max(handle, 0)).Take(count).ToList();
                    var data = Handle(Math.Max(handle, 0)).Concat(new[] { (byte)handles.Count }).Concat(handles.SelectMany(t => Handle(t.Handle)));
                    Send(H(0x03, 0x04, data));
                    break;
                }
                case 0x05:
                {
                    Say($"unit: take info request {handle}");
                    var take = FindTake(handle);
                    if (take == null)
                    {
                        Send(H(0x03, 0x0A, Handle(Math.Max(handle, 0))));
                        break;
                    }
                    if (take == _next)
                        _next.Fields["tracks"] = ArmedTracks();
                    var asked = ParseJson(p.Skip(2).ToArray());
                    var reply = new JObject();
                    foreach (var field in take.Fields.Properties())
                        if (asked == null || asked.ContainsKey(field.Name))
                            reply[field.Name] = field.Value.DeepClone();
                    Send(H(0x03, 0x06, Handle(handle).Concat(Json(reply))));
                    break;
                }
                case 0x06:
                {
                    var update = ParseJson(p.Skip(2).ToArray());
                    var take = FindTake(handle);
                    Say($"unit: take update {handle} {(update == null ? "?" : Compact(update))}");
                    if (take == null || update == null)
                        break;
                    foreach (var field in update.Properties())
                        take.Fields[field.Name] = field.Value.DeepClone();
                    Send(H(0x03, 0x06, p));                  // echoed as kept: the take's row and circle follow it
                    break;
                }
                case 0x07:
                {
                    int track = p.Length > 2 ? p[2] : 0;
                    Say($"unit: track name request {handle} {track}");
                    var take = FindTake(handle);
                    string name = take != null && take.TrackNames.TryGetValue(track, out var n) ? n : DefaultTrackName(track);
                    Send(H(0x03, 0x09, Handle(Math.Max(handle, 0)).Concat(new[] { (byte)track }).Concat(Ascii(name))));
                    break;
                }
                case 0x09:
                {
                    int track = p.Length > 2 ? p[2] : 0;
                    string name = Ascii(p.Skip(3).ToArray());
                    Say($"unit: track name {handle} {track} = {name}");
                    var take = FindTake(handle);
                    if (take == null)
                        break;
                    take.TrackNames[track] = name;
                    Send(H(0x03, 0x09, p));
                    break;
                }
                case 0x0B:
                {
                    Say($"unit: play take {handle}");
                    var take = FindTake(handle);
                    if (take == null || take == _next || Recording)
                        break;
                    _transport = Stopped;
                    _timecode = _fileStart = TcTime((int)take.Fields["tc_start"]);
                    _playing = take;
                    SetTransport(Play);
                    break;
                }
                case 0x0C:
                    Say("unit: false take");
                    if (_takes.Count == 0 || Recording)
                        break;
                    var last = _takes[0];
                    _takes.RemoveAt(0);
                    Send(H(0x03, 0x0D, Handle(last.Handle).Concat(new byte[] { 0x01 })));
                    break;
                default:
                    Say($"unit: take list message {message:X2} ignored");
                    break;
            }
        }

        static JObject ParseJson(byte[] bytes)
        {
            try { return bytes.Length == 0 ? null : JObject.Parse(Ascii(bytes)); }
            catch (Exception) { return null; }
        }

        // ---- sound reports (category 04) ----
        readonly JObject _reportFields = new JObject
        {
            ["roll"] = "A001", ["session"] = "", ["producer"] = "", ["director"] = "", ["job"] = "", ["location"] = "",
            ["soundmixer"] = "", ["phone"] = "", ["email"] = "", ["client"] = "", ["boom"] = "", ["prodco"] = "",
            ["prodcophone"] = "", ["mic"] = "", ["comment"] = "", ["media"] = "",
            ["date"] = 0, ["ssd"] = 0, ["sd1"] = 0, ["sd2"] = 0, ["samplerate"] = 0, ["framerate"] = 0, ["bitdepth"] = 0, ["tone"] = 0,
        };
        readonly Queue<byte[]> _reportOut = new Queue<byte[]>();    // each goes out after the app's next ACK
        Timer _reportTimer;
        static readonly string[] DriveNames = { "SSD", "SD1", "SD2" };

        void OnReportMessage(int message, byte[] p)
        {
            switch (message)
            {
                case 0x00:
                {
                    var fields = ParseJson(p);
                    Say($"unit: report field {(fields == null ? "?" : Compact(fields))}");
                    if (fields != null)
                    {
                        foreach (var field in fields.Properties())
                            _reportFields[field.Name] = field.Value.DeepClone();
                        Send(H(0x04, 0x00, Json(fields)));  // echoed as kept
                    }
                    break;
                }
                case 0x02:
                {
                    int drives = p.Length > 0 ? p[0] : 0, flags = p.Length > 1 ? p[1] : 0;
                    Say($"unit: create report drives {drives} flags {flags}");
                    _reportTimer?.Dispose();
                    _reportTimer = new Timer(_ => Tick(() => CreateReports(drives, flags)), null, 300, Timeout.Infinite);
                    break;
                }
                case 0x05:
                    Say("unit: report ack");
                    if (_reportOut.Count > 0)
                        Send(_reportOut.Dequeue());
                    break;
                case 0x06:
                    Say("unit: report nak");
                    _reportOut.Clear();
                    break;
                default:
                    Say($"unit: report message {message:X2} ignored");
                    break;
            }
        }

        /// <summary>
        /// H(04,03) status drive for each drive asked for (0 ok, 2 no takes, 3 write-protected, 4 failed: drive offline).
        /// With flags bit 1 the reports are sent back: header, then data chunks, then status 5, each
        /// after the app's ACK.
        /// </summary>
        void CreateReports(int drives, int flags)
        {
            _reportOut.Clear();
            int lastDrive = 0;
            for (int drive = 0; drive < 3; drive++)
            {
                if ((drives >> drive & 1) == 0)
                    continue;
                var takes = _takes.Where(t => ((int)t.Fields["drives"] >> drive & 1) != 0).Reverse().ToList();
                byte status = (byte)(_driveStatus[drive] != 1 ? 4 : _writeProtected[drive] ? 3 : takes.Count == 0 ? 2 : 0);
                Send(H(0x04, 0x03, status, (byte)drive));
                if (status != 0 || (flags & 2) == 0)
                    continue;
                var csv = Ascii(ReportCsv(takes, DriveNames[drive]));
                string roll = new string(_reportFields["roll"].ToString().Where(char.IsLetterOrDigit).ToArray());
                var length = BitConverter.GetBytes((uint)csv.Length);
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(length);
                _reportOut.Enqueue(H(0x04, 0x07, SevenBit.Pack(length).Concat(Ascii($"{roll}_{DriveNames[drive]}.CSV"))));
                for (int i = 0; i < csv.Length; i += 512)
                    _reportOut.Enqueue(H(0x04, 0x08, csv.Skip(i).Take(512)));
                lastDrive = drive;
            }
            if (_reportOut.Count > 0)
                _reportOut.Enqueue(H(0x04, 0x03, 0x05, (byte)lastDrive));
        }

        string ReportCsv(List<Take> takes, string drive)
        {
            static string Cell(object value) =>
                new string((value?.ToString() ?? "").Select(c => c == ',' || c < ' ' || c > '~' ? ' ' : c).ToArray());
            var csv = new StringBuilder();
            csv.Append($"SOUND REPORT,Roll,{Cell(_reportFields["roll"])}\n");
            foreach (var (label, key) in new[]
            {
                ("Session", "session"), ("Producer", "producer"), ("Director", "director"), ("Job", "job"),
                ("Location", "location"), ("Sound Mixer", "soundmixer"), ("Phone", "phone"), ("Email", "email"),
                ("Client", "client"), ("Boom Op", "boom"), ("Prod Co", "prodco"), ("Prod Co Phone", "prodcophone"),
                ("Mic", "mic"), ("Comment", "comment"), ("Media", "media"),
            })
                csv.Append($"{label}:,{Cell(_reportFields[key])}\n");
            csv.Append($"Drive:,{drive}\n\n");
            csv.Append("File Name,Scene,Take,Start TC,Duration,Circled,Tracks,Notes\n");
            foreach (var take in takes)
            {
                var f = take.Fields;
                string Tc(string key) => TcTime((int)f[key]).ToString(@"hh\:mm\:ss") + $":{(int)f[key] & 0xFF:00}";
                string tracks = string.Join(" ", take.TrackNames.OrderBy(t => t.Key).Select(t => Cell(t.Value)));
                csv.Append($"{Cell(f["name"])},{Cell(f["scene"])},{Cell(f["take"])},{Tc("tc_start")},{Tc("duration")},"
                         + $"{((bool?)f["circle"] == true ? "Yes" : "")},{tracks},{Cell(f["notes"])}\n");
            }
            return csv.ToString();
        }
    }
}
