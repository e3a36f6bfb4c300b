/*
 * Wraps a byte array as hour, minute, second and frame, read from indices 0 to 3, so the array
 * needs at least four bytes.
 */
namespace SuperWingman.Models.Timecode
{
    public class TimecodeUpdate
    {

        public TimecodeUpdate( byte[] info )
        {
            Hour = info[0];
            Minute = info[1];
            Second = info[2];
            Frame = info[3];
        }

        public byte Hour { get; }
        public byte Minute { get; }
        public byte Second { get; }
        public byte Frame { get; }
    }
}
