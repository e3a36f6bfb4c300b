/*
 * Defines the unit settings contract: five change events, each with its own argument type, and one
 * read-only display flag.
 */
namespace SuperWingman.Models.UnitSettingsModel
{
    using System;

    /// <summary>
    /// Three sync choices, with Internal as the enum's default value zero.
    /// </summary>
    public enum EightSeriesSyncSources { Internal, WordClock, TimecodeIn }

    public interface IUnitSettingsModel
    {
        event EventHandler<UnitSettingsUpdatedArgs> UnitSettingUpdated;

        event EventHandler<EightSeriesPowerStatusArgs> PowerUpdated;

        event EventHandler<EightSeriesRecordableTracks> RecordableTracksUpdated;

        event EventHandler<EightSeriesPhantomVoltage> PhantomVoltageUpdated;

        event EventHandler<EightSeriesInputExpander> InputExpanderUpdated;

        bool DisplayFaderGainUpdates { get; }
    }
}
