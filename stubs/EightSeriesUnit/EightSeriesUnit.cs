// Stand-in for the recorder/mixer unit (a device): it is found and connected as a BLE-MIDI
// peripheral (BluetoothLE.Core.IPeripheral) or plugged in as a USB-MIDI device
// (Commons.Music.Midi.IUsbMidiDevice), answers the remote app's handshake, keeps the state the app's
// commands change, echoes each change in the app's own message format, pushes status, transport,
// timecode and meters, and prints one line for each command it receives.
// This file: configuration, the two links, the sending thread, the connection handshake, status and
// timecode. EightSeriesUnit.Mixer.cs: channels, buses, routing, meters. EightSeriesUnit.Takes.cs:
// transport, takes, sound reports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BluetoothLE.Core;
using Commons.Music.Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EightSeries.Unit
{
    public partial class EightSeriesUnit : IPeripheral, IUsbMidiDevice
    {
        // ---- configuration ----
        public string Name { get; set; } = "8-Series Unit";
        /// <summary>12 characters; advertised and reported as serial_num.</summary>
        public string Serial { get; set; } = "A1B2C3D4E5F6";
        public int ModelId { get; set; }
        /// <summary>null: no password is asked for.</summary>
        public string Password { get; set; }
        /// <summary>Send an authentication challenge after the connection request.</summary>
        public bool Challenge { get; set; }
        public int FirmwareMajor { get; set; } = 7;
        public int FirmwareMinor { get; set; } = 20;
        public int ProtocolMajor { get; set; }
        public int ProtocolMinor { get; set; } = 2;
        public int ProductFamily { get; set; }

        /// <summary>The signals that can record now (bit per signal; by default inputs 1-32, bus L/R and buses 1-10).
        /// Changing it, as routing tracks to media on the unit does, pushes the status.</summary>
        public long Recordable
        {
            get { lock (_lock) return _recordable; }
            set
            {
                lock (_lock)
                {
                    _recordable = value;
                    if (_session == Session.Connected)
                        PushStatus();
                }
            }
        }
        long _recordable = (1L << 44) - 1;

        public string AdvertisementName => $"{ModelId}-{Serial}";
        public string ServiceUuid => "03B80E5A-EDE8-4B33-A751-6CE34EC4C700";
        public string CharacteristicUuid => "7772E5DB-3868-4112-A1A9-F2669D106BF3";

        /// <summary>One line per command received (also written to the console and kept in Log).</summary>
        public event Action<string> Printed;
        public List<string> Log { get; } = new List<string>();
        /// <summary>The handshake has completed on the current link.</summary>
        public bool IsConnected { get { lock (_lock) return _session == Session.Connected; } }

        enum Session { Idle, AwaitChallengeResponse, AwaitPassword, Connected }

        readonly object _lock = new object();
        readonly BlockingCollection<byte[]> _out = new BlockingCollection<byte[]>();
        readonly MidiParser _bleIn, _usbIn;
        volatile bool _bleUp;
        Action<byte[]> _transmit;
        Session _session;
        byte[] _nonce;
        Timer _meterTimer, _secondTimer;
        int _fileTransferMode;

        public EightSeriesUnit()
        {
            _bleIn = new MidiParser(OnMessage);
            _usbIn = new MidiParser(OnMessage);
            InitTakes();
            new Thread(SendLoop) { IsBackground = true, Name = "unit sender" }.Start();
        }

        // ---- BLE: the app's central connects, writes packets and gets notifications ----
        public event Action<byte[]> Notified;

        public void Connected()
        {
            lock (_bleIn)
                _bleIn.Reset();
            lock (_lock)
            {
                _bleUp = true;
                Say("unit: bluetooth connected");
                EndSession();
            }
        }

        public void Disconnected()
        {
            lock (_lock)
            {
                _bleUp = false;
                Say("unit: bluetooth disconnected");
                EndSession();
            }
        }

        public void Written(byte[] value)
        {
            lock (_bleIn)
                BleMidi.Decode(value, _bleIn);
        }

        // ---- USB: the host attaches the unit (subscribes Transmit) and detaches it (unsubscribes) ----
        public event Action<byte[]> Transmit
        {
            add
            {
                lock (_usbIn)
                    _usbIn.Reset();
                lock (_lock)
                {
                    bool plugged = _transmit == null;
                    _transmit += value;
                    if (plugged)
                    {
                        Say("unit: usb attached");
                        EndSession();
                    }
                }
            }
            remove
            {
                lock (_lock)
                {
                    _transmit -= value;
                    if (_transmit == null)
                    {
                        Say("unit: usb detached");
                        EndSession();
                    }
                }
            }
        }

        public void Receive(byte[] data, int offset, int length)
        {
            lock (_usbIn)
                for (int i = 0; i < length; i++)
                    _usbIn.Feed(data[offset + i]);
        }

        // ---- sending: one thread raises Notified/Transmit, so packets never interleave ----
        void Send(byte[] message)
        {
            if (_bleUp || _transmit != null)
                _out.Add(message);
        }

        void SendLoop()
        {
            foreach (var first in _out.GetConsumingEnumerable())
            {
                var batch = new List<byte[]> { first };
                while (batch.Count < 32 && _out.TryTake(out var more))
                    batch.Add(more);
                try
                {
                    if (_bleUp)
                        foreach (var packet in BleMidi.Encode(batch, Environment.TickCount & 0x1FFF))
                            Notified?.Invoke(packet);
                    var usb = _transmit;
                    if (usb != null)
                        foreach (var message in batch)
                            usb(message);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"unit: sending failed: {e.Message}");
                }
            }
        }

        void Say(string line)
        {
            lock (Log) Log.Add(line);
            Console.WriteLine(line);
            Printed?.Invoke(line);
        }

        // ---- message helpers ----
        /// <summary>F0 00 02 2B cat msg data… F7</summary>
        static byte[] H(int category, int message, IEnumerable<byte> data)
        {
            var bytes = new List<byte> { 0xF0, 0x00, 0x02, 0x2B, (byte)category, (byte)message };
            bytes.AddRange(data);
            bytes.Add(0xF7);
            return bytes.ToArray();
        }

        static byte[] H(int category, int message, params byte[] data) => H(category, message, (IEnumerable<byte>)data);

        static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text ?? "");
        static string Ascii(byte[] bytes) => Encoding.ASCII.GetString(bytes);
        static byte[] Json(JObject json) => Ascii(json.ToString(Formatting.None));
        static string Compact(JObject json) => json.ToString(Formatting.None);

        /// <summary>Everything between the six header bytes and F7.</summary>
        static byte[] Payload(byte[] m) => m.Skip(6).Take(m.Length - 7).ToArray();

        void OnMessage(byte[] m)
        {
            lock (_lock)
            {
                bool ours = m[0] == 0xF0 && m.Length >= 7 && m[1] == 0x00 && m[2] == 0x02 && m[3] == 0x2B;
                if (ours && m[4] == 0x00)
                {
                    OnConnectionMessage(m[5], Payload(m));
                    return;
                }
                if (_session != Session.Connected)
                    return;                                 // before Connected the app sends only category 00
                if (m[0] != 0xF0)
                {
                    OnChannelMessage(m);
                    return;
                }
                if (!ours)
                    return;
                var p = Payload(m);
                switch (m[4])
                {
                    case 0x01: OnInfoMessage(m[5], p); break;
                    case 0x02: OnMeterMessage(m[5], p); break;
                    case 0x03: OnTakeListMessage(m[5], p); break;
                    case 0x04: OnReportMessage(m[5], p); break;
                    case 0x07: OnRoutingMessage(m[5], p); break;
                    case 0x20: OnChannelSetting(m[5], p); break;
                    default: Say($"unit: message {m[4]:X2} {m[5]:X2} ignored"); break;
                }
            }
        }

        // ---- connection (category 00) ----
        void OnConnectionMessage(int message, byte[] p)
        {
            switch (message)
            {
                case 0x03:
                    Say("unit: device info request");
                    if (p.Length > 0 && p[0] != 0x00)
                        Send(H(0x00, 0x04, 0x7F));           // only the JSON format is known
                    else
                        Send(H(0x00, 0x04, new byte[] { 0x00 }.Concat(Json(DeviceInfo()))));
                    break;
                case 0x00:
                    Say("unit: connect");
                    EndSession();                           // a new request starts the handshake again
                    if (Challenge)
                    {
                        _nonce = RandomNumberGenerator.GetBytes(4);
                        _session = Session.AwaitChallengeResponse;
                        Send(H(0x00, 0x05, SevenBit.Pack(_nonce)));
                    }
                    else
                        AfterChallenge();
                    break;
                case 0x06:
                    if (_session != Session.AwaitChallengeResponse)
                    {
                        Say("unit: challenge response not expected");
                        break;
                    }
                    var expected = SevenBit.Pack(SHA1.HashData(_nonce.Concat(new byte[8]).ToArray()));
                    bool right = p.SequenceEqual(expected);
                    Say($"unit: challenge response {(right ? "ok" : "wrong")}");
                    if (right)
                        AfterChallenge();
                    else
                    {
                        _session = Session.Idle;
                        Send(H(0x00, 0x01, 0x01));          // refused
                    }
                    break;
                case 0x0A:
                    if (_session != Session.AwaitPassword)
                    {
                        Say("unit: password not expected");
                        break;
                    }
                    bool match = p.SequenceEqual(SevenBit.Pack(SHA1.HashData(Encoding.UTF8.GetBytes(Password))));
                    Say($"unit: password {(match ? "ok" : "wrong")}");
                    if (match)
                        Confirm();
                    else
                        Send(H(0x00, 0x0B));                // the app may try again
                    break;
                case 0x07:
                    break;                                  // keep-alive: no answer, not printed
                case 0x08:
                    Say($"unit: identify {Ascii(p)}");
                    break;
                case 0x0D:
                    _fileTransferMode = p.Length > 0 ? p[0] : 0;
                    Say($"unit: file transfer mode {_fileTransferMode}");
                    Send(H(0x00, 0x0C, (byte)_fileTransferMode));
                    break;
                default:
                    Say($"unit: connection message {message:X2} ignored");
                    break;
            }
        }

        JObject DeviceInfo() => new JObject
        {
            ["product_family"] = ProductFamily,
            ["model_id"] = ModelId,
            ["fw_ver_maj"] = FirmwareMajor,
            ["fw_ver_min"] = FirmwareMinor,
            ["protocol_ver_maj"] = ProtocolMajor,
            ["protocol_ver_min"] = ProtocolMinor,
            ["serial_num"] = Serial,
        };

        void AfterChallenge()
        {
            if (Password == null)
            {
                Confirm();
                return;
            }
            _session = Session.AwaitPassword;
            Send(H(0x00, 0x09));
        }

        void Confirm()
        {
            _session = Session.Connected;
            Send(H(0x00, 0x01, 0x00));
            PushStatus();
            Send(H(0x01, 0x01, _transport));
            SendTimecode();
            Send(H(0x04, 0x00, Json(_reportFields)));
            _meterTimer = new Timer(_ => Tick(SendMeters), null, 200, 200);
            _secondTimer = new Timer(_ => Tick(SendTimecode), null, 1000, 1000);
        }

        void Tick(Action action)
        {
            lock (_lock)
                if (_session == Session.Connected)
                    action();
        }

        /// <summary>Back to not connected: timers stopped, nothing pending. The unit's own state stays.</summary>
        void EndSession()
        {
            _session = Session.Idle;
            _meterTimer?.Dispose();
            _secondTimer?.Dispose();
            _reportTimer?.Dispose();
            _meterTimer = _secondTimer = _reportTimer = null;
            _reportOut.Clear();
            _group = 0;
            while (_out.TryTake(out _)) { }
        }

        // ---- info (category 01): status and timecode ----
        readonly int[] _driveStatus = { 1, 0, 0 };          // ssd online, sd1/sd2 offline
        readonly bool[] _writeProtected = new bool[3];
        int _ssdSeconds = 36000;
        int _phantomVoltage = 48;
        bool _faderDisplay = true;
        (bool sl2, bool sl6, bool xlAes, int nexus) _inputExpander;

        /// <summary>Set on the unit's own menu (or by plugging an expander); the unit pushes its status at once.</summary>
        public int PhantomVoltage { get { lock (_lock) return _phantomVoltage; } set => ChangeSetting(() => _phantomVoltage = value); }
        public bool FaderDisplay { get { lock (_lock) return _faderDisplay; } set => ChangeSetting(() => _faderDisplay = value); }
        public (bool sl2, bool sl6, bool xlAes, int nexus) InputExpander { get { lock (_lock) return _inputExpander; } set => ChangeSetting(() => _inputExpander = value); }

        /// <summary>Puts an empty card into SD1 (drive 1) or SD2 (drive 2), its lock switch on or off, or takes it out.</summary>
        public void SetCard(int drive, bool inserted, bool writeProtected = false) => ChangeSetting(() =>
        {
            _driveStatus[drive] = inserted ? 1 : 0;
            _writeProtected[drive] = inserted && writeProtected;
        });

        void ChangeSetting(Action change)
        {
            lock (_lock)
            {
                change();
                if (_session == Session.Connected)
                    PushStatus();
            }
        }

        void PushStatus()
        {
            JObject Drive(int i) => new JObject
            {
                ["status"] = _driveStatus[i],
                ["time"] = (int)Remaining.TotalSeconds,
                ["drv_recordable"] = true,
            };
            // The sample rate, bit depth, sync source and the whole power block are fixed values
            // in this stub, so they never change between pushes, whereas a real unit reports its
            // actual clock settings and battery state.
            var status = new JObject
            {
                ["recordable"] = _recordable,
                ["ssd"] = Drive(0),
                ["sd1"] = Drive(1),
                ["sd2"] = Drive(2),
                ["samplerate"] = 48000,
                ["bitdepth"] = 24,
                ["isofloat"] = 0,
                ["sync_source"] = "INT",
                ["curr_filename"] = Recording ? (string)_takes[0].Fields["name"] : (string)_next.Fields["name"],
                ["power"] = new JObject
                {
                    ["charging"] = false, ["smart"] = true, ["percent"] = 87, ["remain"] = 312,
                    ["qual"] = 4, ["voltage"] = 15.4, ["name"] = "Battery",
                },
                ["phantom_v"] = _phantomVoltage,
                ["input_exp"] = new JObject
                {
                    ["sl2"] = _inputExpander.sl2, ["sl6"] = _inputExpander.sl6, ["xl_aes"] = _inputExpander.xlAes, ["nexus"] = _inputExpander.nexus,
                },
                ["fader_display"] = _faderDisplay,
            };
            Send(H(0x01, 0x02, Json(status)));
        }

        /// <summary>H(01,00): mode 1 (rec run), 30 fps, then timecode, file time and time left (of the take played, or to record).</summary>
        void SendTimecode()
        {
            static IEnumerable<byte> Hmsf(TimeSpan t)
            {
                if (t < TimeSpan.Zero)
                    t = TimeSpan.Zero;
                return new[] { (byte)Math.Min((int)t.TotalHours, 127), (byte)t.Minutes, (byte)t.Seconds, (byte)(t.Milliseconds * 30 / 1000) };
            }
            var data = new List<byte> { 0x01, 0x05, 0x00 };
            data.AddRange(Hmsf(Timecode));
            data.AddRange(Hmsf(Timecode - _fileStart));
            data.AddRange(Hmsf(TimeLeft));
            Send(H(0x01, 0x00, data));
        }

        void OnInfoMessage(int message, byte[] p)
        {
            if (message == 0x04 && p.Length >= 2)
            {
                int ch = p[0];
                if (ch < Signals)
                    _linkType[ch] = p[1];
                if (ch < 32)
                    _linkType[ch ^ 1] = p[1];               // inputs link in pairs: 1-2, 3-4, …
                Say($"unit: link type {SignalName(ch)} = {p[1]}");
                Send(H(0x01, 0x04, p[0], p[1]));
            }
            else
                Say($"unit: info message {message:X2} ignored");
        }
    }
}
