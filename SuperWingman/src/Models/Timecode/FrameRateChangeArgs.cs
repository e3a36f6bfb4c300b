/*
 * Event data that carries one SupportedFrameRates value, set once in the constructor and read-only
 * afterwards.
 */
using System;

using SuperWingman.Models.TransportModel;

namespace SuperWingman.Models.Timecode
{
    public class FrameRateChangeArgs : EventArgs
    {
        public FrameRateChangeArgs(SupportedFrameRates frameRate)
        {
            FrameRate = frameRate;
        }

        public SupportedFrameRates FrameRate { get; }
    }
}
