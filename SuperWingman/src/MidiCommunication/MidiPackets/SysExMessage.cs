/*
 * Copies one SysEx message's bytes into a new array and keeps its timestamp. Type reads the first
 * byte, so the length must be at least one.
 */
using System;
using SuperWingman.MidiCommunication.MidiPackets;

namespace SuperWingman.MidiCommunication.MidiPackets
{
	public class SysExMessage : IMidiCommand
	{
		internal SysExMessage(byte[] msg, int offset, int length, long timestamp)
		{
			// Keep time stamp.
			TimeStamp = timestamp;
			Data = new byte[length];
			Buffer.BlockCopy(msg, offset, Data, 0, length);
		}

		public MessageTypes Type => (MessageTypes)Data[0];

		public byte[] Data { get; }

		public long TimeStamp { get; }
	}
}
