/*
 * Reasons a device connection attempt can fail, from unsupported hardware to firmware.
 */
namespace SuperWingman.MidiCommunication
{
    public enum ConnectionFailureReason
    {
        UnsupportedDevice,
        ConnectionRefused,
        NoResponse,
        UnsupportedFirmware
    }
}
