using System.Collections.Generic;

using SuperWingman.Models.TransportModel;

namespace SuperWingman.Models.Timecode
{
    /// <summary>
    /// Maps frame rate enum values to fps, drop-frame flag and label.
    /// </summary>
    internal static class FrameRateDictionary
    {
        // Dictionary of FrameRateEnums, frame rate details, in order of preference.
        static readonly Dictionary<SupportedFrameRates, FrameRateInfo> frDictionary =
            new Dictionary<SupportedFrameRates, FrameRateInfo>
        {
            [SupportedFrameRates._23976] = new FrameRateInfo(false, 24, "23.98"),
            [SupportedFrameRates._24] = new FrameRateInfo(false, 24, "24"),
            [SupportedFrameRates._25] = new FrameRateInfo(false, 25, "25"),
            [SupportedFrameRates._2997] = new FrameRateInfo(false, 30, "29.97ND"),
            [SupportedFrameRates._2997Df] = new FrameRateInfo(true, 30, "29.97DF"),
            [SupportedFrameRates._30] = new FrameRateInfo(false, 30, "30ND"),
            [SupportedFrameRates._30Df] = new FrameRateInfo(true, 30, "30DF"),
            [SupportedFrameRates.Invalid] = new FrameRateInfo(false, 30, "----"), // Invalid is a catch-all, to be used by FrameRateDictionary in place of a missing non-INVALID entry.
        };

        /// <summary>
        /// Missing entries fall back to the INVALID entry, so this never throws for an unlisted
        /// rate.
        /// </summary>
        internal static FrameRateInfo Get(SupportedFrameRates fr)
        {
            try
            {
                return frDictionary[fr];
            }
            catch (KeyNotFoundException)
            {
                return frDictionary[SupportedFrameRates.Invalid];
            }
        }
    }

    // FrameRateInfo is currently implemented as just a class, but in practice it's really just a read-only struct.
    public class FrameRateInfo
    {
        public FrameRateInfo(bool isDrop, short fps, string displayString)
        {
            IsDropFrameRate = isDrop;
            FramesPerSecond = fps;
            DisplayString = displayString;
        }
        public bool IsDropFrameRate { get; }

        public short FramesPerSecond { get; }

        public string DisplayString { get; }
    }

}
