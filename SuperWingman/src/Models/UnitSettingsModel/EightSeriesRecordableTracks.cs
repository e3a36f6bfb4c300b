/*
 * Event arguments wrapping a long bit mask; CanTrackRecord tests the bit at the signal's byte
 * value, e.g. mask 5 (binary 101) gives true at positions 0 and 2 and false at 1.
 */
using System;

namespace SuperWingman.Models.UnitSettingsModel
{
    public class EightSeriesRecordableTracks : EventArgs
    {
        long _recordableValue;

        public EightSeriesRecordableTracks( long value )
        {
            _recordableValue = value;
        }

        public bool CanTrackRecord( EightSeriesSignals channel )
        {
            return ((_recordableValue >> (byte)channel) & 0x01) != 0;
        }
    }
}
