/*
 * Holds its own copy of one channel message's bytes together with its timestamp, and exposes the
 * first byte as the message type.
 */
using System;

namespace SuperWingman.MidiCommunication.MidiPackets
{
	public class ChannelMessage: IMidiCommand
	{
		public ChannelMessage(byte[] msg, int offset, int length, long timestamp)
		{
			// Keep time stamp
			TimeStamp = timestamp;
			Data = new byte[length];
			Buffer.BlockCopy(msg, offset, Data, 0, length);
		}

		public MessageTypes Type => (MessageTypes)Data[0];
		public byte[] Data { get; }
		public long TimeStamp { get; }
	}
}
