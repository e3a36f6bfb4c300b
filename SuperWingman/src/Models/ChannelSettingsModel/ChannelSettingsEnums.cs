/*
 * Enums for channel banks, including plugin banks; for whether a signal index is counted as a MIDI
 * bank position or as the actual position; and for channel link modes.
 */
namespace SuperWingman.Models.ChannelSettingsModel {
    public enum EightSeriesChannelBanks {
        _1,
        _2,
        _3,
        _4,
        Plugin833,
        Plugin888
    }

    public enum SignalType {
        Channel_asMIDIBank,
        Channel_asActual,
        BusOrOutput_asMIDIBank,
        BusOrOutput_asActual,
        Reusable_asMIDIBank,
        Reusable_asActual
    }

    public enum LinkType {
        None,
        Stereo,
        MidSide
    }
}
