/*
 * Contract for the timecode model, plus enums for frame rates, modes, status and time kinds. The
 * model exposes timecode, file time and time remaining as display strings and raises events when
 * they change. Transport changes reach it through OnTransportStateChanged, whose signature matches
 * ITransportModel.TransportStateChanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using SuperWingman.Models.SoundReportsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.MidiCommunication.MidiPackets;
using SuperWingman.MidiCommunication.MidiMessageHandlers;
using SuperWingman.Models.TransportModel;

namespace SuperWingman.Models.Timecode
{
    public interface ITimecodeModel
    {
        event EventHandler TimecodeChanged;
        event EventHandler FileTimeChanged;

        string Timecode { get; }
        string FileTime { get; }
        string FileTimeWithFrame { get; }

        string TimeRemaining { get; }

        void OnTransportStateChanged(object sender, TransportStatusArgs args);

        event EventHandler<FrameRateChangeArgs> FrameRateChanged;
    }




    /// <summary>
    /// Frame rates are byte values 0 to 6; NumRates (7) counts them, and Invalid is 0xff.
    /// </summary>
    public enum SupportedFrameRates : byte
    {
        _23976 = 0,
        _24,
        _25,
        _2997, // NTSC
        _2997Df, // NTSC Drop Frame
        _30,
        _30Df, // Drop Frame

        NumRates,
        Invalid = 0xff
    }

    /// <summary>
    /// Modes run 0 to 11, with NumModes equal to 12 and the same 0xff Invalid marker.
    /// </summary>
    public enum TimecodeMode : byte
    {
        TCModeOff = 0,
        TCModeRecRun,
        TCModeFreeRun,
        TCModeFreeRunAutoMute,
        TCModeFreeRunJamOnce,
        TCMode24Hour,
        TCMode24HourAutoMute,
        TCModeExt,
        TCModeExtAutoRec,
        TCModeExtCont,
        TCModeExtAutoRecCont,
        TimecodePlayback,
        NumModes,
        Invalid = 0xff
    }

    public enum TimecodeStatus
    {
        NoTimecode = 0,
        TimecodeStopped,
        TimecodeRunning,
        NumStatuses
    }

    public enum TimeTypes
    {
        Timecode,
        PlayTime,
        RemainingFileTime
    }

}
