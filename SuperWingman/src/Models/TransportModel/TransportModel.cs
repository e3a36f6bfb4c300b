/*
 * Two transport enums: TransportState, the detailed recorder state stored in a byte, and
 * TransportStatus, a separate set that adds rewind, fast forward, close and error cases.
 */
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;

using SuperWingman.Models.SoundReportsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.MidiCommunication.MidiPackets;
using SuperWingman.MidiCommunication.MidiMessageHandlers;
using SuperWingman.ViewModels;

namespace SuperWingman.Models.TransportModel
{
    /// <summary>
    /// Pending and stopping states sit between the stable ones, for example RecordPending (1)
    /// before Record (2) and RecordStopping (3).
    /// </summary>
    public enum TransportState : byte
    {
        Stopped = 0,
        RecordPending,
        Record,
        RecordStopping,
        PlayPending,
        Play,
        Paused,
        PlayStopPending,
        PlayFor,
        PlayRev,
        PlayFF,
        PlayFR,
        /// <summary>
        /// Shuttle speeds run from ShuttleR16x (12) through Shuttle0x (20) to ShuttleF16x (28), so
        /// reverse speeds sit below 20 and forward speeds above it.
        /// </summary>
        ShuttleR16x,
        ShuttleR8x,
        ShuttleR4x,
        ShuttleR2x,
        ShuttleR1x,
        ShuttleR1x2,
        ShuttleR1x4,
        ShuttleR1x8,
        Shuttle0x,
        ShuttleF1x8,
        ShuttleF1x4,
        ShuttleF1x2,
        ShuttleF1x,
        ShuttleF2x,
        ShuttleF4x,
        ShuttleF8x,
        ShuttleF16x,
        NumStates,
        Invalid = 0xff
    }

    public enum TransportStatus
    {
        Stop = 0,
        Play,
        Record,
        Pause,
        Rewind,
        FastForward,
        RecordClose,
        PlayStopPending,
        PlayStopPending2,
        Error,
        Shuttle0,
        PlayPending
    }
}
