/*
 * Event arguments holding three flags and one unsigned count; all four are set once in the
 * constructor and are read-only after that.
 */
using System;

namespace SuperWingman.Models.UnitSettingsModel
{
    public class EightSeriesInputExpander : EventArgs
    {
        public EightSeriesInputExpander(bool sl_2, bool sl_6, bool xlAES, uint nexusChannels )
        {
            HasSL2 = sl_2;
            HasSL6 = sl_6;
            HasXLAES = xlAES;
            NexusChannels = nexusChannels;
        }

        public bool HasSL2 { get; }

        public bool HasSL6 { get; }

        public bool HasXLAES { get; }

        public uint NexusChannels { get; }
    }
}
