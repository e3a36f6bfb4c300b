/*
 * Checks the MIDI layer without the app or a unit: MidiFramer cutting incoming byte chunks into
 * messages, and MidiDataConverter's 7-bit packing and 14-bit splitting. Each check runs against
 * fixed hex bytes, and the conversions are round-tripped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperWingman.MidiCommunication;
using SuperWingman.MidiCommunication.MidiMessageHandlers;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>The framing and 7-bit packing every message to and from the unit rests on.</summary>
    public class MidiRulesTests
    {
        /// <summary>
        /// The end of the handler chain: it records each message the framer hands on and reports it
        /// handled.
        /// </summary>
        class Collector : IMidiMessageHandler
        {
            public readonly List<byte[]> Messages = new List<byte[]>();
            public IMidiMessageHandler Next { get; set; }
            public bool HandleMessage(IReadOnlyList<byte> data)
            {
                // ToArray makes a new array, so later changes to the list passed in can't alter
                // what was recorded.
                Messages.Add(data.ToArray());
                return true;
            }
        }

        static string Hex(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));
        /// <summary>
        /// Parses single-space-separated hex, as in "F0 01 F7".
        /// </summary>
        static byte[] Bytes(string hex) => hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

        [Fact]
        public void FramerPassesASysExSplitAcrossChunksOnInOrderAndKeepsRunningStatus()
        {
            var collector = new Collector();
            var framer = new MidiFramer(collector);
            // The SysEx opens in this chunk and closes in the next; each chunk's part is passed on
            // when it arrives, not held until F7.
            framer.ReceiveData(Bytes("F0 00 02 2B 00 04"), 0, 6, 0);
            // After F7, "3D 00" comes with no status byte; running status reuses 90, so the
            // handler gets "90 3D 00".
            framer.ReceiveData(Bytes("01 02 F7 90 3C 7F 3D 00"), 0, 8, 0);

            Assert.Equal(new[] { "F0 00 02 2B 00 04", "01 02 F7", "90 3C 7F", "90 3D 00" }, collector.Messages.Select(Hex));
        }

        [Fact]
        public void FramerSendsARealtimeByteInsideASysExBetweenItsParts()
        {
            var collector = new Collector();
            var framer = new MidiFramer(collector);
            // A realtime F8 inside a SysEx is passed on alone at once, cutting the SysEx into "F0
            // 01" and "02 F7".
            framer.ReceiveData(Bytes("F0 01 F8 02 F7"), 0, 5, 0);

            Assert.Equal(new[] { "F0 01", "F8", "02 F7" }, collector.Messages.Select(Hex));

            // Two in a row, or one opening the next chunk, stay out of the SysEx parts.
            collector.Messages.Clear();
            // F8 F8 gives two single messages, and this chunk ends on 02 inside the still open
            // SysEx, so "02" goes on by itself.
            framer.ReceiveData(Bytes("F0 01 F8 F8 02"), 0, 5, 0);
            framer.ReceiveData(Bytes("F8 03 F7"), 0, 3, 0);
            Assert.Equal(new[] { "F0 01", "F8", "F8", "02", "F8", "03 F7" }, collector.Messages.Select(Hex));
        }

        [Fact]
        public void SwizzleMatchesTheUnitsPackingBothWays()
        {
            var nonce = Bytes("81 02 A3 04");
            // One leading byte holds the top bits of up to 7 bytes: 81 and A3, the first and third
            // bytes, set bits 6 and 4, giving 50; the bytes follow with bit 7 cleared, as 01 02 23
            // 04.
            Assert.Equal("50 01 02 23 04", Hex(MidiDataConverter.SwizzleTo7Bits(nonce)));
            Assert.Equal(Hex(nonce), Hex(MidiDataConverter.SwizzleTo8Bits(Bytes("50 01 02 23 04"))));

            // 20 bytes pack into groups of 7, 7 and 6, each behind its top-bit byte.
            var hash = Enumerable.Range(0, 20).Select(i => (byte)(0x80 | i)).ToArray();
            var packed = MidiDataConverter.SwizzleTo7Bits(hash);
            // 7+7+6 data bytes plus three leading bytes make 23.
            Assert.Equal(23, packed.Count);
            Assert.All(packed, b => Assert.True(b < 0x80));
            Assert.Equal(Hex(hash), Hex(MidiDataConverter.SwizzleTo8Bits(packed)));
        }

        [Fact]
        public void FourteenBitValuesSplitIntoTwoDataBytesAndBack()
        {
            // 8193 is 64 × 128 + 1, so the high data byte is 0x40 and the low one 0x01.
            MidiDataConverter.DataBytesFrom14Bits(8193, out var msb, out var lsb);
            Assert.Equal((0x40, 0x01), (msb, lsb));
            Assert.Equal(8193, MidiDataConverter.To14BitValue(msb, lsb));
            // Values past 14 bits are clamped to their low 14 bits, data bytes to 7.
            MidiDataConverter.DataBytesFrom14Bits(0x7FFFF, out msb, out lsb);
            Assert.Equal((0x7F, 0x7F), (msb, lsb));
            // Each byte is cut to 7 bits first, so FF FF reads as 127 × 128 + 127 = 16383.
            Assert.Equal(16383, MidiDataConverter.To14BitValue(0xFF, 0xFF));
        }
    }
}
