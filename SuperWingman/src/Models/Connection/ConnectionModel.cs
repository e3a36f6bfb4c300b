/*
 * Declares the connection layer's contract and its enums. IConnectionModel takes UI actions
 * (connect button, device selection, identify, USB connect, password entry, cancel) through
 * methods with event-handler signatures. It holds connection status, protocol version, feature
 * support and device identity, and raises events for status, version and support changes and for
 * showing or hiding the device list and password screen. ConnectionType selects USB or Bluetooth.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

using Commons.Music.Midi;
using SuperWingman.Models.SoundReportsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.MidiCommunication.MidiPackets;
using SuperWingman.MidiCommunication.MidiMessageHandlers;
using Xamarin.Essentials;
using SuperWingman.Bluetooth;

namespace SuperWingman.Models.Connection
{
    public enum ConnectionType
    {
        USB,
        Bluetooth
    }

    public interface IConnectionModel
    {
        void OnConnectionButtonPressed(object sender, EventArgs args);
        void OnPasswordCancelled(object sender, EventArgs e);


        ConnectionStatus ConnectionStatus { get; }
        event EventHandler<ConnectStatusArgs> ConnectionStatusChanged;

        uint ProtocolVersion { get; }
        bool Version7FeaturesSupported { get; }
        bool FalseTakeSupported { get; }

        ModelID DeviceModel { get; }
        PluginIDs DevicePlugins { get; }
        event EventHandler ProtocolVersionChanged;
        event EventHandler Version7FeaturesSupportChanged;
        /// <summary>
        /// Unlike the other notifications, which are plain EventHandler, this one carries a bool
        /// payload.
        /// </summary>
        event EventHandler<bool> FalseTakeSupportChanged;
        event EventHandler DeviceModelUpdated;

        event EventHandler ShowDeviceList;
        event EventHandler HideDeviceList;

        /// <summary>
        /// An ObservableCollection, so a bound list updates as devices are added or removed.
        /// </summary>
        ObservableCollection<EightSeriesMidiDeviceInfo> MidiDevices { get; }
        bool IsBluetoothScanning { get; }
        event EventHandler EnableList;

        event EventHandler ShowPasswordScreen;
        event EventHandler HidePasswordScreen;

        void OnMidiDeviceSelected(object sender, EventArgs e);
        void OnIdentifyDevice(object sender, EventArgs e);
        void OnConnectUSB(object sender, EventArgs e);
        void OnDeviceListcanel(object sender, EventArgs e);
        void OnPasswordEntered(object sender, EventArgs e);
        void OnPasswordSwitchToggled(object sender, ToggledEventArgs e);
        void RestartScan();
        ConnectionType ConnectionType { get; set; }

        event EventHandler ConnectionTypeChanged;
        event EventHandler PasswordFailed;
    }

    /// <summary>
    /// Recorder model identity stored as a byte; Unknown is last, so known models are 0 to 2.
    /// </summary>
    public enum ModelID : byte
    {
        Scorpio,
        _888,
        _833,
        Unknown
    }

    /// <summary>
    /// Bit flags, so a device can report several plugins at once; for example ExtendedChannelPlugin
    /// | Cedar_4 is 33, and None (0) means no plugins.
    /// </summary>
    [Flags()]
    public enum PluginIDs
    {
        None = 0,
        ExtendedChannelPlugin = 1,
        NoiseAssist_2 = 2,
        NoiseAssist_4 = 4,
        NoiseAssist_8 = 8,
        Cedar_2 = 16,
        Cedar_4 = 32,
        Cedar_8 = 64
    }
}
