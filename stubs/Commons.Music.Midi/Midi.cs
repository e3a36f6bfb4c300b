// Stand-in for the forked Commons.Music.Midi library: the MIDI access the app opens its ports on.
// BLE units are opened through OblaNix's OblaNixDevice; USB ports are those of units the host attached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaNix;

namespace Commons.Music.Midi
{
    public enum MidiInterfaceType { Unknown, USB, BluetoothLE, Bluetooth = BluetoothLE }

    public interface IMidiPortDetails
    {
        string Id { get; }
        string Name { get; }
        int DeviceId { get; }
        MidiInterfaceType MidiInterfaceType { get; }
    }

    public interface IMidiPort : IDisposable
    {
        IMidiPortDetails Details { get; }
        Task CloseAsync();
    }

    public interface IMidiInput : IMidiPort
    {
        event EventHandler<MidiReceivedEventArgs> MessageReceived;
    }

    public interface IMidiOutput : IMidiPort
    {
        void Send(byte[] mevent, int offset, int length, long timestamp);
    }

    public interface IMidiAccess
    {
        IEnumerable<IMidiPortDetails> Inputs { get; }
        IEnumerable<IMidiPortDetails> Outputs { get; }
        Task<IMidiInput> OpenInputAsync(string portId);
        Task<IMidiOutput> OpenOutputAsync(string portId);
        event EventHandler<MidiConnectionEventArgs> StateChanged;
        void CloseDevices();
        void OpenBLEMidiDevice(BluetoothLE.Core.IAdapter adapter, BluetoothLE.Core.IDevice device);
    }

    public class MidiReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public long Timestamp { get; set; }
    }

    public class MidiConnectionEventArgs : EventArgs
    {
        public enum NotificationType { Add, Remove, Open }
        public NotificationType Type { get; set; }
        public IMidiPortDetails Port { get; set; }
    }

    /// <summary>
    /// A MIDI device plugged in over USB (a unit whose cable the host plugged): it takes the bytes
    /// the app sends and raises the bytes it sends back.
    /// </summary>
    public interface IUsbMidiDevice
    {
        string Name { get; }
        void Receive(byte[] data, int offset, int length);
        event Action<byte[]> Transmit;
    }

    public static class MidiAccessManager
    {
        public static IMidiAccess Default { get; } = new MidiAccess();
    }

    class PortDetails : IMidiPortDetails
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int DeviceId { get; set; }
        public MidiInterfaceType MidiInterfaceType { get; set; }
    }

    /// <summary>One connected device: its input and output port and how bytes reach it.</summary>
    class MidiDevice
    {
        public PortDetails InDetails, OutDetails;
        public Action<byte[], int, int> Send;
        public Port Input, Output;
        public event Action<byte[], int, int> Received;
        public void Raise(byte[] data, int offset, int length) => Received?.Invoke(data, offset, length);
    }

    class Port : IMidiInput, IMidiOutput
    {
        readonly MidiDevice _device;
        public Port(MidiDevice device, IMidiPortDetails details)
        {
            _device = device;
            Details = details;
            if (details == device.InDetails)
                device.Received += OnReceived;
        }
        public IMidiPortDetails Details { get; }
        public event EventHandler<MidiReceivedEventArgs> MessageReceived;
        void OnReceived(byte[] data, int offset, int length) =>
            MessageReceived?.Invoke(this, new MidiReceivedEventArgs { Data = data, Start = offset, Length = length });
        /// <summary>
        /// The timestamp is ignored in this stub and the bytes reach the device at once, whereas
        /// Android's MIDI API can hold a send until a later timestamp.
        /// </summary>
        public void Send(byte[] mevent, int offset, int length, long timestamp) => _device.Send(mevent, offset, length);
        public Task CloseAsync()
        {
            _device.Received -= OnReceived;
            if (_device.Input == this)
                _device.Input = null;
            if (_device.Output == this)
                _device.Output = null;
            return Task.CompletedTask;
        }
        public void Dispose() => CloseAsync();
    }

    public class MidiAccess : IMidiAccess
    {
        readonly List<MidiDevice> _devices = new List<MidiDevice>();
        int _nextDeviceId = 1;

        public event EventHandler<MidiConnectionEventArgs> StateChanged;

        public IEnumerable<IMidiPortDetails> Inputs { get { lock (_devices) return _devices.Select(d => d.InDetails).ToList(); } }
        public IEnumerable<IMidiPortDetails> Outputs { get { lock (_devices) return _devices.Select(d => d.OutDetails).ToList(); } }

        MidiDevice Find(string portId)
        {
            lock (_devices)
                return _devices.FirstOrDefault(d => d.InDetails.Id == portId || d.OutDetails.Id == portId)
                    ?? throw new InvalidOperationException($"No MIDI port {portId}");
        }

        public Task<IMidiInput> OpenInputAsync(string portId)
        {
            var device = Find(portId);
            device.Input = new Port(device, device.InDetails);
            NotifyIfOpen(device);
            return Task.FromResult<IMidiInput>(device.Input);
        }

        public Task<IMidiOutput> OpenOutputAsync(string portId)
        {
            var device = Find(portId);
            device.Output = new Port(device, device.OutDetails);
            NotifyIfOpen(device);
            return Task.FromResult<IMidiOutput>(device.Output);
        }

        /// <summary>
        /// Once both ports of a device are open, the device reports Open a moment later from its
        /// own thread, as the link's open callback does.
        /// </summary>
        void NotifyIfOpen(MidiDevice device)
        {
            if (device.Input != null && device.Output != null)
                Task.Delay(20).ContinueWith(_ => Raise(MidiConnectionEventArgs.NotificationType.Open, device.InDetails));
        }

        void Raise(MidiConnectionEventArgs.NotificationType type, IMidiPortDetails port) =>
            StateChanged?.Invoke(this, new MidiConnectionEventArgs { Type = type, Port = port });

        MidiDevice Add(string name, MidiInterfaceType type)
        {
            var id = _nextDeviceId++;
            var device = new MidiDevice
            {
                InDetails = new PortDetails { Id = $"in-{id}", Name = name, DeviceId = id, MidiInterfaceType = type },
                OutDetails = new PortDetails { Id = $"out-{id}", Name = name, DeviceId = id, MidiInterfaceType = type },
            };
            lock (_devices) _devices.Add(device);
            return device;
        }

        /// <summary>A device's port pair appears with one notification, as it goes with one.</summary>
        void Announce(MidiDevice device) => Raise(MidiConnectionEventArgs.NotificationType.Add, device.InDetails);

        void Remove(MidiDevice device)
        {
            lock (_devices)
                if (!_devices.Remove(device))
                    return;
            Raise(MidiConnectionEventArgs.NotificationType.Remove, device.InDetails);
        }

        /// <summary>The BLE devices opened and not yet closed, connected or still connecting.</summary>
        readonly List<OblaNixDevice> _ble = new List<OblaNixDevice>();

        public void OpenBLEMidiDevice(BluetoothLE.Core.IAdapter adapter, BluetoothLE.Core.IDevice bleDevice)
        {
            var ble = new OblaNixDevice(adapter, bleDevice);
            lock (_ble) _ble.Add(ble);
            MidiDevice device = null;
            int opened = 0;
            void OnStatus(OblaNixDevice.ConnectionStatus status)
            {
                if (status == OblaNixDevice.ConnectionStatus.Opened && Interlocked.Exchange(ref opened, 1) == 0)
                {
                    device = Add(bleDevice.Name, MidiInterfaceType.BluetoothLE);
                    device.Send = (data, offset, length) => ble.Send(data, offset, length, 0);
                    ble.DataReceived += (_, e) => device.Raise(e.Data, 0, e.Length);
                    Announce(device);
                }
                else if (status == OblaNixDevice.ConnectionStatus.Disconnected || status == OblaNixDevice.ConnectionStatus.FailedToConnect)
                {
                    // A lost link's device is done with: it is closed and its ports go away.
                    lock (_ble) _ble.Remove(ble);
                    ble.Close();
                    if (device != null)
                        Remove(device);
                }
            }
            ble.ConnectionChanged += (s, status) => OnStatus(status);
            // The device starts connecting as it is made, so its link may be open already.
            if (OblaNixDevice.OpenDevice == ble)
                OnStatus(OblaNixDevice.ConnectionStatus.Opened);
        }

        /// <summary>The host plugs a unit's USB cable: its ports appear.</summary>
        public static void AttachUsb(IUsbMidiDevice usb)
        {
            var access = (MidiAccess)MidiAccessManager.Default;
            var device = access.Add(usb.Name, MidiInterfaceType.USB);
            device.Send = usb.Receive;
            Action<byte[]> transmit = data => device.Raise(data, 0, data.Length);
            usb.Transmit += transmit;
            access._usb[usb] = (device, transmit);
            access.Announce(device);
        }

        /// <summary>The host unplugs a unit's USB cable: its ports go away.</summary>
        public static void DetachUsb(IUsbMidiDevice usb)
        {
            var access = (MidiAccess)MidiAccessManager.Default;
            if (!access._usb.Remove(usb, out var entry))
                return;
            usb.Transmit -= entry.transmit;
            access.Remove(entry.device);
        }

        readonly Dictionary<IUsbMidiDevice, (MidiDevice device, Action<byte[]> transmit)> _usb = new();

        /// <summary>Closes every BLE device opened, connected or still connecting; their ports go away.</summary>
        public void CloseDevices()
        {
            List<OblaNixDevice> ble;
            lock (_ble)
            {
                ble = _ble.ToList();
                _ble.Clear();
            }
            foreach (var device in ble)
                device.Close();
            List<MidiDevice> open;
            lock (_devices)
                open = _devices.Where(d => d.InDetails.MidiInterfaceType == MidiInterfaceType.BluetoothLE).ToList();
            foreach (var device in open)
                Remove(device);
        }
    }
}
