/*
 * Event arguments that wrap one long value, passed to the constructor and returned unchanged by
 * the read-only PhantomVoltage property.
 */
using System;

namespace SuperWingman.Models.UnitSettingsModel
{
    public class EightSeriesPhantomVoltage : EventArgs
    {
        long _recordableValue;

        public EightSeriesPhantomVoltage(long value)
        {
            _recordableValue = value;
        }

        public long PhantomVoltage
        {
            get => _recordableValue;
        }
    }
}
