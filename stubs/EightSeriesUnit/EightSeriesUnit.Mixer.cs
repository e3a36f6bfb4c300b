// Stand-in for the recorder/mixer unit (a device): its mixer. Faders, trims, pans, mutes, solos,
// arms, channel and bus settings, link types, sources, phantom power and routing, kept per signal
// and echoed back; meters for the current meter group.
// Signals are numbered as the app numbers them: 0-31 inputs, 32/33 bus L/R, 34-43 buses 1-10,
// 44/45 out L/R, 46-55 X1-X10, 56/57 HP L/R, 58-65 returns 1-8. Channel messages carry a bank index
// that counts from the start of the meter group the app last asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EightSeries.Unit
{
    public partial class EightSeriesUnit
    {
        const int Signals = 66;
        const int BusL = 32, BusR = 33, Bus1 = 34, OutL = 44;

        readonly int[] _fader = Enumerable.Repeat(12000, Signals).ToArray();
        readonly int[] _trim = new int[Signals];
        readonly int[] _fineTrim = new int[Signals];
        readonly int[] _pan = Enumerable.Repeat(64, Signals).ToArray();
        readonly bool[] _mute = new bool[Signals];
        readonly bool[] _solo = new bool[Signals];
        readonly bool[] _arm = new bool[Signals];
        readonly bool[] _off = new bool[Signals];
        readonly int[] _linkType = new int[Signals];
        readonly int[] _source = new int[Signals];
        readonly bool[] _phantom = new bool[Signals];
        readonly Dictionary<(int signal, string key), int> _settings = new Dictionary<(int, string), int>();
        readonly Dictionary<(int signal, string key), string> _names = new Dictionary<(int, string), string>();
        readonly Dictionary<(int bus, int channel), int> _channelToBus = new Dictionary<(int, int), int>();
        readonly Dictionary<(int bus, int source), bool> _busToBus = new Dictionary<(int, int), bool>();
        readonly Dictionary<(int bus, int comReturn), bool> _comReturnToBus = new Dictionary<(int, int), bool>();
        readonly Dictionary<(int kind, int output), (int type, int source, int route)> _outputs =
            new Dictionary<(int, int), (int, int, int)>();
        int _group;

        static string SignalName(int s) =>
            s < 0 ? "?" :
            s < 32 ? $"input {s + 1}" :
            s == BusL ? "bus L" : s == BusR ? "bus R" :
            s < 44 ? $"bus {s - 33}" :
            s == OutL ? "out L" : s == OutL + 1 ? "out R" :
            s < 56 ? $"X{s - 45}" :
            s == 56 ? "HP L" : s == 57 ? "HP R" :
            s < Signals ? $"return {s - 57}" : $"signal {s}";

        static string OnOff(bool on) => on ? "on" : "off";

        /// <summary>Bank index → signal for a meter group (-1: not in it); null for a group with no channels.</summary>
        static int[] GroupMap(int group)
        {
            var map = Enumerable.Repeat(-1, 32).ToArray();
            void Run(int firstSignal, int count, int firstIndex = 0)
            {
                for (int i = 0; i < count; i++)
                    map[firstIndex + i] = firstSignal + i;
            }
            switch (group)
            {
                case 0x01: Run(0, 8); break;
                case 0x02: Run(8, 8); break;
                case 0x03: Run(16, 8); break;
                case 0x04: Run(24, 8); break;
                case 0x05: Run(0, 16); break;
                case 0x06: Run(16, 16); break;
                case 0x07: Run(0, 32); break;
                case 0x08: Run(58, 8); break;                               // returns 1-8
                case 0x09: Run(Bus1, 10); Run(BusL, 2, 14); break;          // buses 1-10, L/R at 14/15
                case 0x0A: Run(OutL, 12); break;                            // out L/R, X1-X10
                case 0x12: Run(4, 8); break;
                case 0x13: Run(12, 8); break;
                case 0x14: Run(4, 16); break;
                case 0x15: Run(Bus1, 4); Run(OutL, 6, 4); Run(BusL, 2, 14); break;
                default: return null;
            }
            return map;
        }

        /// <summary>The signal a bank index stands for in the current group (no group: the index itself).</summary>
        int Signal(int index)
        {
            if (index >= 32)
                return -1;
            var map = GroupMap(_group);
            return map == null ? (_group == 0 ? index : -1) : map[index];
        }

        int BankIndex(int signal) => GroupMap(_group) is int[] map ? Array.IndexOf(map, signal) : -1;

        /// <summary>The other input of a linked pair (its fader, trim, mute and arm follow), or -1.</summary>
        int Partner(int signal) => signal < 32 && _linkType[signal] != 0 ? signal ^ 1 : -1;

        static byte[] Note(int index, int baseKey, bool on) =>
            new[] { (byte)(0x90 | index / 8), (byte)(baseKey + index % 8), (byte)(on ? 0x7F : 0x00) };

        static byte[] Control(int index, int baseController, int value) =>
            new[] { (byte)(0xB0 | index / 8), (byte)(baseController + index % 8), (byte)(value & 0x7F) };

        // ---- channel messages ----
        void OnChannelMessage(byte[] m)
        {
            if (m.Length < 3)
                return;
            int n = m[0] & 0x0F;
            switch (m[0] & 0xF0)
            {
                case 0x90: OnNote(n, m[1], m[2]); break;
                case 0xB0: OnControl(n, m[1], m[2]); break;
                case 0xE0: OnFader(n, m[1] | m[2] << 7); break;
            }
        }

        void OnFader(int index, int value)
        {
            int s = Signal(index);
            if (s < 0)
            {
                Say($"unit: fader bank index {index} not in group {_group:X2}");
                return;
            }
            foreach (int t in new[] { s, Partner(s) })
            {
                if (t < 0)
                    continue;
                int i = t == s ? index : BankIndex(t);
                _fader[t] = value;
                Say($"unit: fader {SignalName(t)} = {value}");
                if (i >= 0 && i < 16)
                    Send(new[] { (byte)(0xE0 | i), (byte)(value & 0x7F), (byte)(value >> 7 & 0x7F) });
            }
        }

        void OnControl(int n, int controller, int value)
        {
            int offset = controller >= 0x38 ? 0x38 : controller >= 0x18 ? 0x18 : 0x10;
            int index = n * 8 + controller - offset;
            int s = controller >= 0x10 && controller < 0x40 && controller - offset < 8 ? Signal(index) : -1;
            if (s < 0)
            {
                Say($"unit: control {controller} on channel {n} ignored");
                return;
            }
            if (offset == 0x38)
                _fineTrim[s] = value;                       // the coarse half that follows completes it
            else if (offset == 0x18)
            {
                int trim = value << 7 | _fineTrim[s];
                foreach (int t in new[] { s, Partner(s) })
                {
                    if (t < 0)
                        continue;
                    int i = t == s ? index : BankIndex(t);
                    _trim[t] = trim;
                    Say($"unit: trim {SignalName(t)} = {trim}");
                    if (i >= 0)
                    {
                        Send(Control(i, 0x38, trim));
                        Send(Control(i, 0x18, trim >> 7));
                    }
                }
            }
            else
            {
                _pan[s] = value;
                Say($"unit: pan {SignalName(s)} = {value}");
                Send(Control(index, 0x10, value));
            }
        }

        /// <summary>The app sends a press (7F) and a release (00); each press toggles.</summary>
        void OnNote(int n, int key, int velocity)
        {
            if (velocity == 0)
                return;
            if (key >= 0x58 && key <= 0x5F)
            {
                OnTransportKey(key);
                return;
            }
            if (key >= 0x78)
            {
                if (n == 0 && (key == 0x7C || key == 0x7D))
                {
                    int lr = key == 0x7C ? BusL : BusR;
                    _solo[lr] = !_solo[lr];
                    Say($"unit: solo {SignalName(lr)} = {OnOff(_solo[lr])}");
                    Send(new byte[] { 0x90, (byte)key, (byte)(_solo[lr] ? 0x7F : 0) });
                    return;
                }
                int v = n * 8 + key - 0x78;                 // 0/1 bus L/R, then bus 1…
                int bus = v < 2 ? BusL + v : Bus1 + v - 2;
                if (bus >= OutL)
                {
                    Say($"unit: note {key:X2} on channel {n} ignored");
                    return;
                }
                _arm[bus] = !_arm[bus];
                Say($"unit: arm {SignalName(bus)} = {OnOff(_arm[bus])}");
                EchoBusArm(bus);
                return;
            }
            int index = n * 8 + (key & 7);
            int kind = key & 0xF8;
            string what = kind == 0x00 ? "arm" : kind == 0x08 ? "solo" : kind == 0x10 ? "mute" : kind == 0x70 ? "off" : null;
            if (what == null)
            {
                Say($"unit: note {key:X2} ignored");
                return;
            }
            // In the Outputs group the arm notes at index 0/1 stand for bus L/R.
            int s = kind == 0x00 && _group == 0x0A ? (index < 2 ? BusL + index : -1) : Signal(index);
            if (s < 0)
            {
                Say($"unit: {what} bank index {index} not in group {_group:X2}");
                return;
            }
            var state = kind == 0x00 ? _arm : kind == 0x08 ? _solo : kind == 0x10 ? _mute : _off;
            state[s] = !state[s];
            Say($"unit: {what} {SignalName(s)} = {OnOff(state[s])}");
            // An input's solo (PFL) is one at a time: the input soloed before lets go.
            if (kind == 0x08 && s < 32 && _solo[s])
                for (int other = 0; other < 32; other++)
                    if (other != s && _solo[other])
                    {
                        _solo[other] = false;
                        Say($"unit: solo {SignalName(other)} = off");
                        if (BankIndex(other) >= 0)
                            Send(Note(BankIndex(other), 0x08, false));
                    }
            if (kind == 0x00 && s >= BusL)
                EchoBusArm(s);
            else
                Send(Note(index, key - index % 8, state[s]));
            if ((kind == 0x00 || kind == 0x10) && Partner(s) is int partner && partner >= 0)
            {
                state[partner] = state[s];
                Say($"unit: {what} {SignalName(partner)} = {OnOff(state[partner])}");
                if (BankIndex(partner) >= 0)
                    Send(Note(BankIndex(partner), kind, state[partner]));
            }
        }

        /// <summary>
        /// A bus arm goes back as the fixed L/R/bus 1/bus 2 arm notes (78-7B) the app reads in any
        /// view, and as the arm note at the bus's bank index when the current group shows it.
        /// </summary>
        void EchoBusArm(int bus)
        {
            bool on = _arm[bus];
            if (bus <= Bus1 + 1)
                Send(new byte[] { 0x90, (byte)(0x78 + bus - BusL), (byte)(on ? 0x7F : 0) });
            int index = _group == 0x0A ? (bus <= BusR ? bus - BusL : -1) : BankIndex(bus);
            if (index >= 0)
                Send(Note(index, 0x00, on));
        }

        /// <summary>After a group change: the bank's faders, notes and trims (fine, then coarse) and pans.</summary>
        void ResendBank()
        {
            var map = GroupMap(_group);
            if (map == null)
                return;
            for (int index = 0; index < 32; index++)
            {
                int s = map[index];
                if (s < 0)
                    continue;
                if (index < 16)
                    Send(new[] { (byte)(0xE0 | index), (byte)(_fader[s] & 0x7F), (byte)(_fader[s] >> 7 & 0x7F) });
                Send(Note(index, 0x08, _solo[s]));
                Send(Note(index, 0x10, _mute[s]));
                if (_group != 0x0A)
                    Send(Note(index, 0x00, _arm[s]));
                else if (index < 2)
                    Send(Note(index, 0x00, _arm[BusL + index]));
                if (s < 32)
                {
                    Send(Note(index, 0x70, _off[s]));
                    Send(Control(index, 0x38, _trim[s]));
                    Send(Control(index, 0x18, _trim[s] >> 7));
                    Send(Control(index, 0x10, _pan[s]));
                }
            }
        }

        // ---- meters (category 02) ----
        void OnMeterMessage(int message, byte[] p)
        {
            if (message != 0x01 || p.Length < 1)
            {
                Say($"unit: meter message {message:X2} ignored");
                return;
            }
            _group = p[0];
            Say($"unit: meter group {_group:X2}");
            ResendBank();
        }

        /// <summary>H(02,00) grp, then peak/rms/automix/flags for bus L, bus R and the group's signals.</summary>
        void SendMeters()
        {
            var map = GroupMap(_group);
            if (map == null)
                return;
            double t = Environment.TickCount / 1000.0;
            var data = new List<byte> { (byte)_group };
            foreach (int s in new[] { BusL, BusR }.Concat(map.Where(s => s >= 0 && s != BusL && s != BusR)))
            {
                bool silent = _mute[s] || _off[s];
                int peak = silent ? 0 : (int)(20 + 200 * (0.5 + 0.5 * Math.Sin(t * 2 + s)) * Math.Min(_fader[s], 16383) / 16383);
                int rms = peak * 3 / 4;
                int flags = (peak > 127 ? 0x08 : 0) | (rms > 127 ? 0x10 : 0);
                data.AddRange(new[] { (byte)(peak & 0x7F), (byte)(rms & 0x7F), (byte)0, (byte)flags });
            }
            Send(H(0x02, 0x00, data));
        }

        // ---- channel and bus settings (category 20, message 04): ch, three-letter key, value ----
        static readonly string[] InputKeys = { "PHI", "LIM", "LCE", "ISO", "LCF", "DLY" };
        static readonly string[] BusKeys = { "BNM", "BLM", "BML" };
        static readonly string[] OutputKeys = { "ONM", "ODL", "AOL", "OSM", "OPM", "ORM" };
        static readonly string[] NumberKeys = { "LCF", "DLY", "ODL" };

        void OnChannelSetting(int message, byte[] p)
        {
            if (message != 0x04 || p.Length < 4)
            {
                Say($"unit: setting message {message:X2} ignored");
                return;
            }
            int ch = p[0];
            string key = Encoding.ASCII.GetString(p, 1, 3);
            var value = p.Skip(4).ToArray();
            // Input keys carry the absolute channel, bus and output keys the bus/output bank index.
            var banks = GroupMap(ModelId == 2 ? 0x15 : BusKeys.Contains(key) ? 0x09 : 0x0A);
            int s = InputKeys.Contains(key) ? (ch < 32 ? ch : -1)
                  : BusKeys.Contains(key) || OutputKeys.Contains(key) ? (ch < 32 ? banks[ch] : -1) : -1;
            if (s < 0)
            {
                Say($"unit: setting {key} {ch} ignored");
                return;
            }
            var echo = new List<byte> { (byte)ch };
            echo.AddRange(Encoding.ASCII.GetBytes(key));
            if (key == "BNM" || key == "ONM")
            {
                _names[(s, key)] = Ascii(value);
                Say($"unit: setting {key} {SignalName(s)} = {Ascii(value)}");
                echo.AddRange(value);
            }
            else if (NumberKeys.Contains(key))
            {
                int number = (value.Length > 0 ? value[0] : 0) | (value.Length > 1 ? value[1] << 7 : 0);
                _settings[(s, key)] = number;
                Say($"unit: setting {key} {SignalName(s)} = {number}");
                echo.Add((byte)(number & 0x7F));
                echo.Add((byte)(number >> 7 & 0x7F));
            }
            else
            {
                bool on = value.Length > 0 && value[0] != 0;    // the app sends the new state, lsb first
                _settings[(s, key)] = on ? 1 : 0;
                Say($"unit: setting {key} {SignalName(s)} = {OnOff(on)}");
                echo.Add((byte)(on ? 1 : 0));                   // one value byte: the app reads the last
            }
            Send(H(0x20, 0x04, echo));
        }

        // ---- routing (category 07); channels are 1-based here ----
        static int BusSignal(int bus) => bus < 2 ? BusL + bus : bus < 12 ? Bus1 + bus - 2 : 56 + bus - 12;
        static string BusName(int bus) => SignalName(BusSignal(bus));
        static string SourceName(int source) => source >= 1 && source <= 16 ? $"Mic {source}" : source >= 17 && source <= 32 ? $"Line {source - 16}" : $"Source {source}";
        static string ComReturnName(int r) => r < 2 ? $"com {r + 1}" : $"return {r - 1}";
        static readonly string[] OutputKinds = { "analog", "AES", "Dante", "USB" };

        void OnRoutingMessage(int message, byte[] p)
        {
            if (p.Length < 2)
                return;
            switch (message)
            {
                case 0x00:                                  // source: ch+1 lsb msb force
                {
                    int ch = p[0] - 1, source = p.Length > 2 ? p[1] | p[2] << 7 : p[1];
                    bool force = p.Length > 3 && p[3] != 0;
                    // A source another input already takes is refused unless forced; the user may force it.
                    int user = Array.FindIndex(_source, 0, 32, s => s == source);
                    if (source != 0 && user >= 0 && user != ch && !force)
                    {
                        Say($"unit: source {SignalName(ch)} = {source} refused, {SignalName(user)} has it");
                        Send(H(0x07, 0x02, Json(new JObject
                        {
                            ["chan"] = p[0], ["src"] = source, ["code"] = 1, ["can_force"] = true,
                            ["msg"] = $"{SourceName(source)} is already the source of {SignalName(user)}. Use it for {SignalName(ch)} too?",
                        })));
                        break;
                    }
                    if (ch >= 0 && ch < Signals)
                        _source[ch] = source;
                    Say($"unit: source {SignalName(ch)} = {source}{(force ? " (forced)" : "")}");
                    Send(H(0x07, 0x00, p[0], (byte)(source & 0x7F), (byte)(source >> 7 & 0x7F)));
                    break;
                }
                case 0x01:                                  // phantom: ch+1 0/1
                {
                    int ch = p[0] - 1;
                    bool on = p[1] != 0;
                    if (ch >= 0 && ch < Signals)
                        _phantom[ch] = on;
                    Say($"unit: phantom {SignalName(ch)} = {OnOff(on)}");
                    Send(H(0x07, 0x01, p[0], (byte)(on ? 1 : 0)));
                    break;
                }
                case 0x06:                                  // cycle channel → bus: unrouted, pre, post, post-send
                {
                    var key = (bus: (int)p[0], channel: p[1] - 1);
                    _channelToBus.TryGetValue(key, out int route);
                    _channelToBus[key] = route = (route + 1) % 4;
                    Say($"unit: route {SignalName(key.channel)} to {BusName(key.bus)} = {route}");
                    Send(H(0x07, 0x03, p[0], p[1], (byte)route));
                    break;
                }
                case 0x07:                                  // toggle bus → bus: dst src
                {
                    var key = (bus: (int)p[0], source: (int)p[1]);
                    _busToBus.TryGetValue(key, out bool on);
                    _busToBus[key] = on = !on;
                    Say($"unit: route {BusName(key.source)} to {BusName(key.bus)} = {OnOff(on)}");
                    Send(H(0x07, 0x04, p[0], p[1], (byte)(on ? 1 : 0)));
                    break;
                }
                case 0x08:                                  // toggle com/return → bus: dst comret
                {
                    var key = (bus: (int)p[0], comReturn: (int)p[1]);
                    _comReturnToBus.TryGetValue(key, out bool on);
                    _comReturnToBus[key] = on = !on;
                    Say($"unit: route {ComReturnName(key.comReturn)} to {BusName(key.bus)} = {OnOff(on)}");
                    Send(H(0x07, 0x05, p[0], p[1], (byte)(on ? 1 : 0)));
                    break;
                }
                case 0x0A: case 0x0C: case 0x0E: case 0x10:
                    CycleOutput(message, p);
                    break;
                default:
                    Say($"unit: routing message {message:X2} ignored");
                    break;
            }
        }

        /// <summary>
        /// out type src: an output carries one source. Choosing its current source again steps the
        /// route (channel: 0-3, bus/com-return: on/off); another source replaces it, routed.
        /// Analog sends a channel source +1, AES/Dante/USB 0-based; the answer (H(07, message-1))
        /// always carries ch+1.
        /// </summary>
        void CycleOutput(int message, byte[] p)
        {
            if (p.Length < 3)
                return;
            int output = p[0], type = p[1];
            int source = type == 1 && message == 0x0A ? p[2] - 1 : p[2];
            var key = (kind: (message - 0x0A) / 2, output);
            _outputs.TryGetValue(key, out var current);
            int route = type == 0 ? 0
                : current.type == type && current.source == source
                    ? (type == 1 ? (current.route + 1) % 4 : current.route == 0 ? 1 : 0)
                    : 1;
            _outputs[key] = (type, source, route);
            string from = type == 0 ? "silence" : type == 1 ? SignalName(source) : type == 2 ? BusName(source) : ComReturnName(source);
            string to = key.kind == 0 ? SignalName(OutL + output) : $"{OutputKinds[key.kind]} out {output + 1}";
            Say($"unit: route {from} to {to} = {route}");
            Send(H(0x07, message - 1, (byte)output, (byte)type, (byte)(type == 1 ? source + 1 : source), (byte)route));
        }
    }
}
