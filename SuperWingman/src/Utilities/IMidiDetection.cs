/*
 * Contract reporting whether USB is connected and whether it is a MIDI connection.
 */
namespace SuperWingman.Utilities
{
    public interface IMidiDetection
    {
        bool HasUSBConnection { get; }

        bool IsMidiConnection { get; }
    }
}
