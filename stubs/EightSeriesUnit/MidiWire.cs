// Stand-in for the recorder/mixer unit (a device): the wire side of its MIDI ports. A byte-stream
// parser that cuts raw MIDI into whole messages, the BLE-MIDI packet framing the unit's Bluetooth
// characteristic carries, and the 7-bit packing its SysEx payloads use for 8-bit data.
using System;
using System.Collections.Generic;

namespace EightSeries.Unit
{
    /// <summary>
    /// Cuts a raw MIDI byte stream into whole messages: SysEx from F0 through F7, channel messages
    /// by their length. A message may arrive split over any number of calls.
    /// </summary>
    public sealed class MidiParser
    {
        readonly Action<byte[]> _message;
        readonly List<byte> _sysEx = new List<byte>();
        readonly byte[] _channel = new byte[3];
        bool _inSysEx;
        int _count, _length;

        public MidiParser(Action<byte[]> message) => _message = message;

        public void Reset()
        {
            _inSysEx = false;
            _sysEx.Clear();
            _length = 0;
        }

        public void Feed(byte b)
        {
            if (b >= 0xF8)
                return;                                     // real-time bytes: the app sends none
            if (b == 0xF7)
            {
                if (_inSysEx)
                {
                    _sysEx.Add(b);
                    _message(_sysEx.ToArray());
                }
                Reset();
            }
            else if (b == 0xF0)
            {
                Reset();
                _inSysEx = true;
                _sysEx.Add(b);
            }
            else if (b >= 0xF0)
                Reset();                                    // other system common messages: unused
            else if (b >= 0x80)
            {
                Reset();                                    // a status byte also ends an unfinished SysEx
                _channel[0] = b;
                _count = 1;
                _length = (b & 0xE0) == 0xC0 ? 2 : 3;       // Cn and Dn carry one data byte
            }
            else if (_inSysEx)
                _sysEx.Add(b);
            else if (_length > 0)
            {
                _channel[_count++] = b;
                if (_count == _length)
                {
                    var message = new byte[_length];
                    Array.Copy(_channel, message, _length);
                    _count = 1;                             // running status: more data may follow
                    _message(message);
                }
            }
        }
    }

    /// <summary>
    /// BLE-MIDI packets: a header byte, then a timestamp byte before every status byte; a SysEx that
    /// does not fit goes on in the next packet as header + raw data, and ends with timestamp + F7.
    /// </summary>
    public static class BleMidi
    {
        public const int MaxPacket = 20;

        /// <summary>Feeds the MIDI bytes of one packet to the parser; a packet without a header byte
        /// (the raw <c>01 00</c> the app writes on connect) carries no MIDI and is ignored.</summary>
        public static void Decode(byte[] packet, MidiParser parser)
        {
            if (packet == null || packet.Length < 2 || (packet[0] & 0x80) == 0)
                return;
            bool afterTimestamp = false;
            for (int i = 1; i < packet.Length; i++)
            {
                byte b = packet[i];
                if ((b & 0x80) != 0 && !afterTimestamp)
                {
                    afterTimestamp = true;                  // a timestamp; the status byte follows it
                    continue;
                }
                afterTimestamp = false;
                parser.Feed(b);
            }
        }

        /// <summary>
        /// Packs whole messages into packets. A channel message never straddles two packets, the
        /// first packet of a SysEx holds at least its first six bytes (the app's receiver picks its
        /// handler from that chunk), and the timestamp before F7 is never parted from the F7.
        /// </summary>
        public static List<byte[]> Encode(IEnumerable<byte[]> messages, int milliseconds)
        {
            var packets = new List<byte[]>();
            byte header = (byte)(0x80 | ((milliseconds >> 7) & 0x3F));
            byte timestamp = (byte)(0x80 | (milliseconds & 0x7F));
            var packet = new List<byte>(MaxPacket) { header };

            void Room(int bytes)
            {
                if (packet.Count + bytes <= MaxPacket)
                    return;
                packets.Add(packet.ToArray());
                packet.Clear();
                packet.Add(header);
            }

            foreach (var message in messages)
            {
                if (message[0] != 0xF0)
                {
                    Room(1 + message.Length);
                    packet.Add(timestamp);
                    packet.AddRange(message);
                    continue;
                }
                int body = message.Length - 1;              // everything before the F7
                Room(1 + Math.Min(body, 6));
                packet.Add(timestamp);
                for (int i = 0; i < body; i++)
                {
                    Room(1);
                    packet.Add(message[i]);
                }
                Room(2);
                packet.Add(timestamp);
                packet.Add(0xF7);
            }
            if (packet.Count > 1)
                packets.Add(packet.ToArray());
            return packets;
        }
    }

    /// <summary>
    /// 8-bit data in 7-bit SysEx bytes: each group of up to seven bytes is led by one byte holding
    /// their top bits, bit 6 for the group's first byte down to bit 0 for its seventh.
    /// </summary>
    public static class SevenBit
    {
        public static byte[] Pack(IReadOnlyList<byte> data)
        {
            var packed = new List<byte>();
            for (int start = 0; start < data.Count; start += 7)
            {
                int lead = packed.Count;
                packed.Add(0);
                for (int k = 0; k < 7 && start + k < data.Count; k++)
                {
                    if ((data[start + k] & 0x80) != 0)
                        packed[lead] |= (byte)(0x40 >> k);
                    packed.Add((byte)(data[start + k] & 0x7F));
                }
            }
            return packed.ToArray();
        }

        public static byte[] Unpack(IReadOnlyList<byte> data)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < data.Count;)
            {
                byte top = data[i++];
                for (int k = 0; k < 7 && i < data.Count; k++)
                    bytes.Add((byte)((data[i++] & 0x7F) | ((top & (0x40 >> k)) != 0 ? 0x80 : 0)));
            }
            return bytes.ToArray();
        }
    }
}
