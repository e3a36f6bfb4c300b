/*
 * Bluetooth LE service UUIDs for the device information and MIDI services.
 */
namespace SuperWingman.Bluetooth
{
    public static class EightSeriesUUIDs
    {
        internal const string DeviceInfoService = "0000180A-0000-1000-8000-00805f9b34fb";
        internal const string MidiDeviceService = "03b80e5a-ede8-4b33-a751-6ce34ec4c700";
    }
}
