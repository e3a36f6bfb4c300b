/*
 * Event data for a reported trim range: the channel, its SignalType and integer Min and Max. The
 * channel settings model copies Min and Max into its per-channel range arrays before raising it
 * again.
 */
using System;

namespace SuperWingman.Models.ChannelSettingsModel
{
    public class TrimRangeEventArgs : EventArgs
    {
        public TrimRangeEventArgs(EightSeriesSignals channel, SignalType signalType, int min, int max)
        {
            Channel = channel;
            SignalType = signalType;
            Min = min;
            Max = max;
        }

        public EightSeriesSignals Channel { get; private set; }

        public SignalType SignalType { get; private set; }

        public int Min { get; private set; }

        public int Max { get; private set; }
    }
}
