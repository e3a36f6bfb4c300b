// Stand-in for the phone's Bluetooth radio and the BluetoothLE library's platform adapter.
// Peripherals switched on in this process (the unit stand-ins) are found by scanning, about once a
// second, and their GATT characteristic carries the bytes written and notified both ways.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BluetoothLE.Core;
using BluetoothLE.Core.Events;

namespace BluetoothLE.Core
{
    /// <summary>A BLE peripheral in range: one service with one characteristic.</summary>
    public interface IPeripheral
    {
        string Name { get; }
        string AdvertisementName { get; }
        string ServiceUuid { get; }
        string CharacteristicUuid { get; }
        /// <summary>A central wrote this value to the characteristic.</summary>
        void Written(byte[] value);
        /// <summary>The peripheral notifies the central of a new characteristic value.</summary>
        event Action<byte[]> Notified;
        void Connected();
        void Disconnected();
    }

    /// <summary>The air between this phone and the peripherals that are switched on.</summary>
    public static class Radio
    {
        static readonly List<IPeripheral> _peripherals = new List<IPeripheral>();
        internal static event Action<IPeripheral> SwitchedOff;

        public static void SwitchOn(IPeripheral peripheral)
        {
            lock (_peripherals)
                if (!_peripherals.Contains(peripheral))
                    _peripherals.Add(peripheral);
        }

        public static void SwitchOff(IPeripheral peripheral)
        {
            lock (_peripherals)
                _peripherals.Remove(peripheral);
            SwitchedOff?.Invoke(peripheral);
        }

        /// <summary>
        /// Where scan results are delivered: Android calls a scan callback on the app's main
        /// thread, so the host points this at its main thread.
        /// </summary>
        public static Action<Action> ScanCallbackDispatcher { get; set; } = action => action();

        internal static IPeripheral[] InRange
        {
            get { lock (_peripherals) return _peripherals.ToArray(); }
        }
    }
}

namespace BluetoothLE.Platform
{
    public class Adapter : IAdapter
    {
        readonly Dictionary<IPeripheral, Device> _devices = new Dictionary<IPeripheral, Device>();
        Timer _scanTimer;
        string[] _serviceUuids;
        LogErrorDelegate _logError;
        LogInfoDelegate _logInfo;

        /// <summary>
        /// The autoConnect argument is ignored in this stub. A connection attempt runs once on the
        /// GATT thread and fails at once when the peripheral is not switched on, whereas Android's
        /// connectGatt with autoConnect set waits for the device to come into range.
        /// </summary>
        public Adapter(bool autoConnect)
        {
            Radio.SwitchedOff += peripheral =>
            {
                Device device;
                lock (_devices) _devices.TryGetValue(peripheral, out device);
                if (device != null && device.IsConnected)
                    device.Disconnect();
            };
        }

        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnected;
        public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceConnectionEventArgs> DeviceFailedToConnect;
        public event EventHandler AdapterEnabledChanged;

        /// <summary>
        /// In this stub this is fixed at true and AdapterEnabledChanged is never raised, whereas a
        /// real adapter follows the phone's Bluetooth setting, which the user can switch off at any
        /// time.
        /// </summary>
        public bool IsEnabled => true;
        public bool IsScanning => _scanTimer != null;
        /// <summary>
        /// In this stub this value is stored but never used. An attempt ends only by connecting or
        /// by failing with "out of range", and never by timing out.
        /// </summary>
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Both delegates are kept and never called in this stub, so nothing is logged through
        /// them.
        /// </summary>
        public void SetLogErrorDelegate(LogErrorDelegate logError) => _logError = logError;
        public void SetLogInfoDelegate(LogInfoDelegate logInfo) => _logInfo = logInfo;

        Device DeviceFor(IPeripheral peripheral)
        {
            lock (_devices)
            {
                if (!_devices.TryGetValue(peripheral, out var device))
                    _devices[peripheral] = device = new Device(this, peripheral);
                return device;
            }
        }

        public void StartScanningForDevices(string[] serviceUuids)
        {
            _serviceUuids = serviceUuids;
            _scanTimer?.Dispose();
            _scanTimer = new Timer(_ => Scan(), null, 0, 1000);
        }

        public void StopScanningForDevices()
        {
            _scanTimer?.Dispose();
            _scanTimer = null;
        }

        void Scan()
        {
            foreach (var peripheral in Radio.InRange)
            {
                if (_serviceUuids != null && _serviceUuids.Length > 0 &&
                    !_serviceUuids.Any(u => string.Equals(u, peripheral.ServiceUuid, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var args = new DeviceDiscoveredEventArgs
                {
                    Device = DeviceFor(peripheral),
                    AdvertisementData = new AdvertisementData { DeviceName = peripheral.AdvertisementName },
                };
                Radio.ScanCallbackDispatcher(() => DeviceDiscovered?.Invoke(this, args));
            }
        }

        public void ConnectToDevice(IDevice device)
        {
            var dev = (Device)device;
            dev.Connecting = true;
            Gatt(() =>
            {
                // A disconnect before the link is up cancels the connection attempt.
                if (!dev.Connecting)
                    return;
                dev.Connecting = false;
                if (!Radio.InRange.Contains(dev.Peripheral))
                {
                    DeviceFailedToConnect?.Invoke(this, new DeviceConnectionEventArgs { Device = dev, ErrorMessage = "out of range" });
                    return;
                }
                dev.IsConnected = true;
                dev.Peripheral.Connected();
                DeviceConnected?.Invoke(this, new DeviceConnectionEventArgs { Device = dev });
            });
        }

        static readonly object _gatt = new object();

        /// <summary>Link callbacks come one at a time from the stack's own thread, as Android's do.</summary>
        internal static void Gatt(Action callback) => Task.Run(() => { lock (_gatt) callback(); });

        internal void OnDisconnected(Device device) =>
            DeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs { Device = device });
    }

    class Device : IDevice
    {
        readonly Adapter _adapter;
        Characteristic _characteristic;
        Service _service;

        public Device(Adapter adapter, IPeripheral peripheral)
        {
            _adapter = adapter;
            Peripheral = peripheral;
        }

        public IPeripheral Peripheral { get; }
        public bool IsConnected { get; set; }
        public bool Connecting { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name => Peripheral.Name;
        public event EventHandler<ServiceDiscoveredEventArgs> ServiceDiscovered;

        public void DiscoverServices()
        {
            if (!IsConnected)
                return;
            // A connected device reports the same service and characteristic each time.
            _characteristic ??= new Characteristic(this);
            var service = _service ??= new Service(Peripheral.ServiceUuid.ToLowerInvariant(), _characteristic);
            Adapter.Gatt(() => ServiceDiscovered?.Invoke(this, new ServiceDiscoveredEventArgs { Service = service }));
        }

        public void Disconnect()
        {
            Connecting = false;
            if (!IsConnected)
                return;
            IsConnected = false;
            _characteristic?.Detach();
            _characteristic = null;
            _service = null;
            Peripheral.Disconnected();
            _adapter.OnDisconnected(this);
        }

        public override string ToString() => $"{Name} ({Id})";
    }

    class Service : IService
    {
        readonly Characteristic _characteristic;
        public Service(string uuid, Characteristic characteristic)
        {
            Uuid = uuid;
            _characteristic = characteristic;
        }
        public string Uuid { get; }
        public event EventHandler<CharacteristicDiscoveredEventArgs> CharacteristicDiscovered;
        public void DiscoverCharacteristics() =>
            Adapter.Gatt(() => CharacteristicDiscovered?.Invoke(this, new CharacteristicDiscoveredEventArgs { Characteristic = _characteristic }));
    }

    class Characteristic : ICharacteristic
    {
        readonly Device _device;
        bool _updating;

        public Characteristic(Device device)
        {
            _device = device;
            _device.Peripheral.Notified += OnNotified;
        }

        public string Uuid => _device.Peripheral.CharacteristicUuid.ToLowerInvariant();
        public event EventHandler<CharacteristicReadEventArgs> ValueUpdated;

        /// <summary>
        /// In this stub this only sets a flag: nothing is written to the peripheral and no callback
        /// follows. On Android, turning on notifications also means writing the characteristic's
        /// client configuration descriptor on the peripheral.
        /// </summary>
        public void StartUpdates() => _updating = true;

        public void Write(byte[] data)
        {
            if (!_device.IsConnected)
                throw new InvalidOperationException("Not connected");
            _device.Peripheral.Written(data);
        }

        void OnNotified(byte[] value)
        {
            if (_updating)
                ValueUpdated?.Invoke(this, new CharacteristicReadEventArgs { Value = value });
        }

        public void Detach() => _device.Peripheral.Notified -= OnNotified;
    }
}

namespace BluetoothLE.Droid
{
    /// <summary>Asks the user to switch Bluetooth on; this radio is always on, so there is nothing to ask.</summary>
    public static class PermissionUIPresenter
    {
        public static void AskUserForBluetooth() { }
    }
}
