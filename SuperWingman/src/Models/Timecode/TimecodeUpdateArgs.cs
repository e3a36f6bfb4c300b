/*
 * Event data for one device timecode message. It carries the timecode mode, the frame rate and
 * three time values (generator timecode, elapsed file time and remaining file time), which the
 * timecode model copies into its counters and formats for display.
 */
using System;


namespace SuperWingman.Models.Timecode
{
    public class TimecodeUpdateArgs : EventArgs
    {
        public TimecodeUpdateArgs(
            TimecodeMode mode,
            SupportedFrameRates framerate,
            TimecodeUpdate timecode,
            TimecodeUpdate filetime,
            TimecodeUpdate fileRemaining)
        {
            TimecodeMode = mode;
            FrameRate = framerate;
            Timecode = timecode;
            Filetime = filetime;
            FileRemaining = fileRemaining;
        }
        
        public TimecodeMode TimecodeMode { get; }
        public SupportedFrameRates FrameRate { get; }
        public TimecodeUpdate Timecode { get; }
        public TimecodeUpdate Filetime { get; }
        public TimecodeUpdate FileRemaining { get; }
    }
}
