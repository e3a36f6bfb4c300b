/*
 * Bridges a Bluetooth LE MIDI peripheral to byte-level MIDI send and receive. The constructor
 * hooks adapter events and starts a connection with a five-second timeout. Each later step starts
 * from the event of the one before: connect, discover services, match the service UUID, discover
 * characteristics, then match the data characteristic. At that point notifications start, sending
 * is enabled, a handshake is written, the instance becomes the static OpenDevice and Opened is
 * raised. Outgoing bytes are framed into packets of at most 20 bytes with header and timestamp
 * bytes added; incoming packets have those bytes removed before DataReceived is raised.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using BluetoothLE.Core.Events;

namespace OblaNix
{
    public class OblaNixDevice
    {
        BluetoothLE.Core.IAdapter _bleAdapter;
        BluetoothLE.Core.IDevice _bleDevice;
        BluetoothLE.Core.IService? _service;
        BluetoothLE.Core.ICharacteristic? _characteristic;
        private const string BleMidiServiceUUID = "03B80E5A-EDE8-4B33-A751-6CE34EC4C700";
        private const string BleMidiDataCharacteristicUUID = "7772E5DB-3868-4112-A1A9-F2669D106BF3";
        private const byte HEADER_BIT = 0x80;             // bit 7 of first byte
        private const byte STATUS_BIT_MASK = 0x80;             // bit 7 of subsequent bytes
        private const int MaxPacketLength = 20;
        /// <summary>
        /// Process-wide counters changed only through Interlocked; the constructor and finalizer
        /// keep _instances in step with live objects.
        /// </summary>
        static long _instances = 0;
        static long _connections = 0;

        /// <summary>
        /// Data may be the shared receive buffer, so only the first Length bytes are meaningful and
        /// the array can be overwritten by the next notification.
        /// </summary>
        public class DataReceivedEventArgs : EventArgs
        {
            public DataReceivedEventArgs(byte[] data, int length, long timestamp)
            {
                Data = data;
                Length = length;
                Timestamp = timestamp;
            }

            public byte[] Data { get; private set; }
            public int Length { get; private set; }
            public long Timestamp { get; private set; }
        }

        public enum ConnectionStatus { Connected, FailedToConnect, Opened, Disconnected };
        public EventHandler<ConnectionStatus> ConnectionChanged;
        /// <summary>
        /// Set only after the data characteristic is found, and cleared by Close.
        /// </summary>
        public static OblaNixDevice? OpenDevice { get; private set; } = null;
        public EventHandler<DataReceivedEventArgs> DataReceived;

        public OblaNixDevice(BluetoothLE.Core.IAdapter adapter, BluetoothLE.Core.IDevice bleDevice)
        {
            // Adapter events are shared by every device, so each handler below compares the
            // event's device Id with _bleDevice before acting.
            Interlocked.Increment(ref _instances);
            _bleAdapter = adapter;
            _bleDevice = bleDevice;
            _bleAdapter.AdapterEnabledChanged += OnAdapterEnabledChanged;
            _bleAdapter.DeviceConnected += OnDeviceConnected;
            _bleAdapter.DeviceFailedToConnect += OnDeviceFailedToConnect;
            _bleAdapter.DeviceDisconnected += OnDeviceDisconnected;
            _bleAdapter.ConnectionTimeout = TimeSpan.FromSeconds(5);
            _bleAdapter.ConnectToDevice(_bleDevice);
        }

        ~OblaNixDevice()
        {
            Interlocked.Decrement(ref _instances);
        }

        /// <summary>
        /// Each packet starts with one 0x80 header, and every status byte gets its own 0x80
        /// timestamp byte in front. For example, {0x90,0x3C,0x64} becomes the 5-byte packet
        /// {0x80,0x80,0x90,0x3C,0x64}. A length of zero sends nothing.
        /// </summary>
        public void Send(byte[] mevent, int offset, int length, long timestamp)
        {
            int index = offset;
            List<byte> outMidi = new List<byte>(MaxPacketLength);
            while (index < offset + length)
            {
                // _canSend is false until the characteristic is open, and again after a disconnect
                // or a failed write, so any remaining input is dropped.
                if (!_canSend)
                    return;
                outMidi.Add(HEADER_BIT);                // Add the bluetooth header, ignore timestamps
                while (outMidi.Count < MaxPacketLength && index < offset + length)
                {
                    if ((mevent[index] & STATUS_BIT_MASK) != 0 )
                    {
                        // A status byte needs two free slots (timestamp plus status); if only one
                        // is left, the packet is closed and the status byte opens the next packet.
                        if (outMidi.Count + 2 > MaxPacketLength)       // there's not room for a byte + a timestamp, so quit
                            break;
                        outMidi.Add(HEADER_BIT);        // add a timestamp in front of a status byte
                    }
                    outMidi.Add(mevent[index++]);
                }
                if (_canSend)
                {
                    try
                    {
                        _characteristic.Write(outMidi.ToArray());
                    }
                    catch(InvalidOperationException)
                    {
                        // Later loop passes still build packets but skip the write, and the next
                        // pass returns at the _canSend check.
                        _canSend = false;
                    }
                }
                outMidi.Clear();
            }
        }

        /// <summary>
        /// DeviceDisconnected is left subscribed here; OnDeviceDisconnected removes itself when the
        /// disconnect for this device arrives.
        /// </summary>
        public void Close()
        {
            _bleDevice.Disconnect();
            _bleAdapter.AdapterEnabledChanged -= OnAdapterEnabledChanged;
            _bleAdapter.DeviceConnected -= OnDeviceConnected;
            _bleAdapter.DeviceFailedToConnect -= OnDeviceFailedToConnect;
            if (_characteristic != null)
                _characteristic.ValueUpdated -= OnValueUpdated;
            OpenDevice = null;
        }

        private void OnAdapterEnabledChanged(object sender, EventArgs e)
        {
        }

        private void OnDeviceDisconnected(object sender, DeviceConnectionEventArgs e)
        {
            // Clears _canSend first, so a Send running at the same time stops before its next
            // write.
            if (e.Device.Id == _bleDevice.Id)
            {
                _canSend = false;
                Interlocked.Read(ref _instances);
                ConnectionChanged?.Invoke(this, ConnectionStatus.Disconnected);
                _bleAdapter.DeviceDisconnected -= OnDeviceDisconnected;
            }
        }

        private void OnDeviceFailedToConnect(object sender, DeviceConnectionEventArgs e)
        {
            if (e.Device.Id == _bleDevice.Id)
            {
                // Removes the disconnect handler because no connection was made, so no
                // Disconnected status follows a FailedToConnect.
                _bleAdapter.DeviceDisconnected -= OnDeviceDisconnected;
                ConnectionChanged?.Invoke(this, ConnectionStatus.FailedToConnect);
            }
        }

        private void OnDeviceConnected(object sender, DeviceConnectionEventArgs e)
        {
            if (e.Device.Id == _bleDevice.Id)
            {
                Interlocked.Increment(ref _connections);
                Interlocked.Read(ref _instances);
                ConnectionChanged?.Invoke(this, ConnectionStatus.Connected);
                // Subscribes before DiscoverServices so that discovery results arriving right away
                // are not missed.
                _bleDevice.ServiceDiscovered += OnServiceDiscovered;
                _bleDevice.DiscoverServices();
            }
        }

        private void OnServiceDiscovered(object sender, BluetoothLE.Core.Events.ServiceDiscoveredEventArgs e)
        {
            // Adapter UUID strings are upper-cased before comparing, because the constants are
            // upper case.
            if (e.Service.Uuid.ToUpperInvariant() == BleMidiServiceUUID)
            {
                // Unsubscribes after the first match, so later services are ignored.
                _bleDevice.ServiceDiscovered -= OnServiceDiscovered;
                _service = e.Service;
                _service.CharacteristicDiscovered += OnCharacteristicDiscovered;
                _service.DiscoverCharacteristics();
            }
        }

        private void OnCharacteristicDiscovered(object sender, BluetoothLE.Core.Events.CharacteristicDiscoveredEventArgs e)
        {
            if (e.Characteristic.Uuid.ToUpperInvariant() == BleMidiDataCharacteristicUUID)
            {
                if (_service != null)
                {
                    _service.CharacteristicDiscovered -= OnCharacteristicDiscovered;
                    // Once the characteristic is found the service reference is no longer needed.
                    _service = null;
                }

                _characteristic = e.Characteristic;
                _characteristic.ValueUpdated += OnValueUpdated;
                _characteristic.StartUpdates();
                // Enabled before the handshake write and before Opened is raised, so handlers of
                // Opened can call Send right away.
                _canSend = true;
                // Send the connection handshake sequence
                _characteristic.Write(new byte[] { 0x01, 0x00 });
                OpenDevice = this;
                ConnectionChanged?.Invoke(this, ConnectionStatus.Opened);
            }
        }

        private void OnValueUpdated(object sender, CharacteristicReadEventArgs e)
        {
            // Note: There are some pecularities with midi over the wire
            // Microsoft Bluetooth implementation has some bugs in it right now, so we need manually decode
            // See the spec : https://www.midi.org/specifications/item/bluetooth-le-midi-specification
            if (_rxBuffer.Length < e.Value.Length)
                _rxBuffer = new byte[e.Value.Length];
            // The first byte is a header that must have bit 7 set. After it, a timestamp byte is
            // skipped before each new status. For {0x80,0x80,0x90,0x3C,0x64}: index 0 is the
            // header, index 1 is skipped, 0x90 is copied, GetBytesPerMessage gives 3, so two more
            // bytes are copied, and DataReceived gets length 3.
            bool validPacket = false;
            int outIndex = 0;
            byte statusByte;
            int bytesPerMessage;
            int inIndex = 0;
            // _rxSysEx persists across notifications, so a continuation packet goes straight into
            // sysex data with no timestamp skipped.
            bool expectingStatusByte = !_rxSysEx;         // expecting a status byte if we're not in the middle of a sysex
            while (inIndex < e.Value.Length)
            {
                if (inIndex == 0)        // first byte has to be the header
                {
                    if ((e.Value[inIndex] & HEADER_BIT) == 0)       // no header?  Invalid
                        break;
                    validPacket = true;
                    inIndex++;
                    continue;
                }
                if (expectingStatusByte)                            // indicated by sysex and running messages
                {
                    inIndex++;
                    expectingStatusByte = false;
                    continue;
                }
                if (_rxSysEx)                // rxing sysex?  gather all bytes until EOX
                {
                    // Inside sysex, the first byte with bit 7 set is taken as the timestamp before
                    // the end byte; it is skipped and the end status is handled on the next pass.
                    if ((e.Value[inIndex] & STATUS_BIT_MASK) != 0)       // next byte is a status byte
                    {
                        inIndex++;
                        _rxSysEx = false;
                    }
                    else
                        _rxBuffer[outIndex++] = e.Value[inIndex++];
                    continue;
                }
                statusByte = e.Value[inIndex++];
                _rxBuffer[outIndex++] = statusByte;
                // A sysex start is copied to the buffer and its data follows with no timestamp
                // between.
                _rxSysEx = STATUS_SYSTEM_EXCLUSIVE == statusByte;
                if (_rxSysEx)
                {
                    continue;
                }
                if (STATUS_END_SYSEX == statusByte)         // there's no data to put into the buffer
                {
                    expectingStatusByte = true;
                    continue;
                }
                bytesPerMessage = GetBytesPerMessage(statusByte);
                bytesPerMessage--;              // one less byte to copy because the statusByte is already in the buffer
                // A message cut off by the end of the packet marks the whole packet invalid, and
                // nothing is raised for it.
                if ((bytesPerMessage + inIndex) > e.Value.Length )
                {
                    validPacket = false;
                    break;
                }
                while (bytesPerMessage-- > 0)
                    _rxBuffer[outIndex++] = e.Value[inIndex++];
                expectingStatusByte = true;         // if buffer is full, expect a new status byte next
            }
            // The timestamp passed on is always 0; the received timestamp bytes are discarded.
            if (validPacket && outIndex > 0)
                DataReceived?.Invoke( this, new DataReceivedEventArgs(_rxBuffer, outIndex, 0));
            else
            {
                StringBuilder sb = new StringBuilder(e.Value.Length*2);
                foreach(byte b in e.Value)
                    sb.AppendFormat("{0:x2} ", b);
                if(outIndex > 0)
                {
                    sb.Clear();
                    for(int index = 0;index < outIndex;index++)
                        sb.AppendFormat("{0:x2} ", _rxBuffer[index]);
                }
            }
        }
        const byte STATUS_SYSTEM_EXCLUSIVE = 0xF0;
        const byte STATUS_END_SYSEX = 0xF7;
        private static readonly int[] CHANNEL_BYTE_LENGTHS = { 3, 3, 3, 3, 2, 2, 3 };
        private static readonly int[] SYSTEM_BYTE_LENGTHS = { 1, 2, 3, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Grown to the largest notification seen and reused, so receive does not allocate on each
        /// packet.
        /// </summary>
        private byte[] _rxBuffer = new byte[MaxPacketLength];
        private bool _rxSysEx = false;
        private bool _canSend = false;

        /// <summary>
        /// Returns the full message length including the status byte. For 0x90, (144&gt;&gt;4)-8 =
        /// 1 gives 3; for 0xC0, index 4 gives 2; for 0xF8, low nibble 8 gives 1. Any byte below 128
        /// returns 0.
        /// </summary>
        public static int GetBytesPerMessage(byte statusByte)
        {
            int statusInt = (int)statusByte & 0xFF;

            if (statusInt >= 240)
            {
                // System messages use low nibble for size.
                return SYSTEM_BYTE_LENGTHS[statusInt & 0x0f];
            }
            else if (statusInt >= 128)
            {
                // Channel voice messages use high nibble for size.
                return CHANNEL_BYTE_LENGTHS[(statusInt>>4) - 8];
            }
            // A return of 0 here makes OnValueUpdated's copy count -1, so no bytes follow.
            return 0;  // data byte
        }


    }
}
