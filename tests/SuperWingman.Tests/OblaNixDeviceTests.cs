/*
 * Checks OblaNixDevice's BLE-MIDI framing in both directions against a scripted peripheral. Open
 * switches a Peripheral on through Radio and scans for its service UUID. It builds the device from
 * the advertisement whose name matches, then waits until that device is OblaNixDevice.OpenDevice.
 * Notify pushes hex packets into the device and DataReceived collects what it decodes. What Send
 * produces lands in Writes, whose first entry is the handshake. Each test switches its peripheral
 * off at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BluetoothLE.Core;
using OblaNix;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>OblaNixDevice's BLE-MIDI packets, both ways, over the stand-in radio.</summary>
    public class OblaNixDeviceTests
    {
        class Peripheral : IPeripheral
        {
            public string Name => "test unit";
            public string AdvertisementName => "0-TESTTESTTEST";
            public string ServiceUuid => "03B80E5A-EDE8-4B33-A751-6CE34EC4C700";
            public string CharacteristicUuid => "7772E5DB-3868-4112-A1A9-F2669D106BF3";
            /// <summary>
            /// Every value the device writes, in order; Written adds to it under the list's lock.
            /// </summary>
            public readonly List<byte[]> Writes = new List<byte[]>();
            public event Action<byte[]> Notified;
            public void Written(byte[] value) { lock (Writes) Writes.Add(value); }
            /// <summary>
            /// Turns a space-separated hex string into the bytes of one notification.
            /// </summary>
            public void Notify(string hex) => Notified?.Invoke(hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray());
            public void Connected() { }
            public void Disconnected() { }
        }

        static (OblaNixDevice device, Peripheral peripheral, List<string> received) Open()
        {
            var peripheral = new Peripheral();
            Radio.SwitchOn(peripheral);
            var adapter = new BluetoothLE.Platform.Adapter(true);
            IDevice found = null;
            using var discovered = new ManualResetEventSlim();
            // Only the advertisement whose name matches this peripheral's sets the event.
            adapter.DeviceDiscovered += (s, e) => { if (e.AdvertisementData.DeviceName == peripheral.AdvertisementName) { found = e.Device; discovered.Set(); } };
            adapter.StartScanningForDevices(new[] { peripheral.ServiceUuid });
            Assert.True(discovered.Wait(5000));
            adapter.StopScanningForDevices();

            var device = new OblaNixDevice(adapter, found);
            var received = new List<string>();
            // Records only the first e.Length bytes of each delivery, as uppercase hex joined by
            // spaces.
            device.DataReceived += (s, e) => { lock (received) received.Add(string.Join(" ", e.Data.Take(e.Length).Select(b => b.ToString("X2")))); };
            // The constructor starts the connection, which may open before a handler could be added.
            Assert.True(SpinWait.SpinUntil(() => OblaNixDevice.OpenDevice == device, 5000));
            return (device, peripheral, received);
        }

        [Fact]
        public void DecodesChannelMessagesAndASysExSpreadOverPackets()
        {
            var (device, peripheral, received) = Open();
            // The raw handshake 01 00 goes out first, without a BLE-MIDI header.
            Assert.Equal(new byte[] { 0x01, 0x00 }, peripheral.Writes[0]);

            // Header 80, timestamp 81 and a note-on, then timestamp 82 before a control change;
            // both messages arrive as one delivery.
            peripheral.Notify("80 81 90 3C 7F 82 B0 07 64");
            // A SysEx that starts here is delivered up to the packet's end. The next packet
            // continues it with data bytes 22 7D, and then timestamp 81 comes before the closing
            // F7.
            peripheral.Notify("80 81 F0 00 02 2B 00 04 00 7B");
            peripheral.Notify("80 22 7D 81 F7");
            // A message cut short by the end of its packet is not delivered.
            peripheral.Notify("80 81 90 3C");

            // Three deliveries, with the timestamps and headers removed; the cut-short note-on
            // adds none.
            Assert.Equal(new[] { "90 3C 7F B0 07 64", "F0 00 02 2B 00 04 00 7B", "22 7D F7" }, received);
            Radio.SwitchOff(peripheral);
        }

        [Fact]
        public void SendsPacketsOfAtMostTwentyBytesWithATimestampBeforeEachStatus()
        {
            var (device, peripheral, _) = Open();
            // A 31-byte SysEx plus two 3-byte note-ons make 37 bytes, which forces more than one
            // 20-byte packet.
            var sysex = new byte[] { 0xF0, 0x00, 0x02, 0x2B, 0x03, 0x09 }.Concat(Enumerable.Repeat((byte)0x41, 24)).Append((byte)0xF7).ToArray();
            var notes = new byte[] { 0x90, 0x5F, 0x7F, 0x90, 0x5F, 0x00 };
            device.Send(sysex.Concat(notes).ToArray(), 0, sysex.Length + notes.Length, 0);

            var packets = peripheral.Writes.Skip(1).ToList();
            // Every packet after the handshake must fit in 20 bytes and start with the 0x80
            // header.
            Assert.All(packets, p => Assert.True(p.Length <= 20 && p[0] == 0x80));
            // Stripping the header and the timestamp before each status byte gives the stream back.
            var stream = packets.SelectMany(p => p.Skip(1).Where((b, i) => !(b == 0x80 && i + 1 < p.Length - 1 && p[i + 2] >= 0x80))).ToArray();
            Assert.Equal(sysex.Concat(notes).ToArray(), stream);

            // A message taken from the middle of a buffer is sent from its offset.
            peripheral.Writes.Clear();
            // Offset 31, the SysEx length, and length 3 select the first note-on, 90 5F 7F. It
            // goes out in one packet as header 80, timestamp 80, then the message.
            device.Send(sysex.Concat(notes).ToArray(), sysex.Length, 3, 0);
            Assert.Equal(new byte[] { 0x80, 0x80, 0x90, 0x5F, 0x7F }, Assert.Single(peripheral.Writes));
            // Per MIDI, E0 (pitch bend) takes 3 bytes and C5 (program change) takes 2. 0x45 is a
            // data byte and not a status byte, so it gives 0.
            Assert.Equal(3, OblaNixDevice.GetBytesPerMessage(0xE0));
            Assert.Equal(2, OblaNixDevice.GetBytesPerMessage(0xC5));
            Assert.Equal(0, OblaNixDevice.GetBytesPerMessage(0x45));
            Radio.SwitchOff(peripheral);
        }
    }
}
