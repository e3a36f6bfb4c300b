/*
 * Lists USB connection states; the default value zero is mtp, not NoConnection.
 */
namespace SuperWingman.USBDetection
{
    public enum USBState
    {
        mtp,
        ptp,
        midi,
        charge,
        other,
        Audio,
        NoConnection,
    }
}
