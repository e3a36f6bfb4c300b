// Stand-in for the BluetoothLE.Core library (BLE abstractions), with only the members the app calls.
using System;
using System.Collections.Generic;
using BluetoothLE.Core.Events;

namespace BluetoothLE.Core
{
    public delegate void LogErrorDelegate(Exception exception);
    public delegate void LogInfoDelegate(string name, IDictionary<string, string> properties);

    public interface IAdapter
    {
        event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;
        event EventHandler<DeviceConnectionEventArgs> DeviceConnected;
        event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        event EventHandler<DeviceConnectionEventArgs> DeviceFailedToConnect;
        event EventHandler AdapterEnabledChanged;
        bool IsEnabled { get; }
        bool IsScanning { get; }
        TimeSpan ConnectionTimeout { get; set; }
        void ConnectToDevice(IDevice device);
        void SetLogErrorDelegate(LogErrorDelegate logError);
        void SetLogInfoDelegate(LogInfoDelegate logInfo);
        void StartScanningForDevices(string[] serviceUuids);
        void StopScanningForDevices();
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        event EventHandler<ServiceDiscoveredEventArgs> ServiceDiscovered;
        void DiscoverServices();
        void Disconnect();
    }

    public interface IService
    {
        string Uuid { get; }
        event EventHandler<CharacteristicDiscoveredEventArgs> CharacteristicDiscovered;
        void DiscoverCharacteristics();
    }

    public interface ICharacteristic
    {
        string Uuid { get; }
        event EventHandler<CharacteristicReadEventArgs> ValueUpdated;
        void StartUpdates();
        void Write(byte[] data);
    }
}

namespace BluetoothLE.Core.Events
{
    public class DeviceConnectionEventArgs : EventArgs
    {
        public IDevice Device { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AdvertisementData
    {
        public string DeviceName { get; set; }
    }

    public class DeviceDiscoveredEventArgs : EventArgs
    {
        public IDevice Device { get; set; }
        public AdvertisementData AdvertisementData { get; set; }
    }

    public class ServiceDiscoveredEventArgs : EventArgs
    {
        public IService Service { get; set; }
    }

    public class CharacteristicDiscoveredEventArgs : EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }

    public class CharacteristicReadEventArgs : EventArgs
    {
        public byte[] Value { get; set; }
    }
}
