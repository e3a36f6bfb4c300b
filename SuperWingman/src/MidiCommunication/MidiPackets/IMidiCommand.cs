/*
 * A parsed MIDI message with its type, raw bytes and timestamp; each MessageTypes value is a MIDI
 * status byte with its channel bits cleared, or 0xF0 for SysEx.
 */
using System;


namespace SuperWingman.MidiCommunication.MidiPackets
{
	public interface IMidiCommand
	{
		MessageTypes Type { get; }

		byte[] Data { get; }

		long TimeStamp { get; }
	}
}

namespace SuperWingman.MidiCommunication
{
    public enum MessageTypes
    {
        SysEx = 0xF0,
        MeterInfo = 0xD0,
        FaderMoved = 0xE0,
        VPotMoved = 0xB0,
        SwitchEvent = 0x90,
    }
}
