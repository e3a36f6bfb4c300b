using System;
using SuperWingman.MidiCommunication.MidiPackets;
using static SuperWingman.MidiCommunication.MidiConstants;

namespace SuperWingman.MidiCommunication
{
	/// <summary>
	/// A packet of midi data that can be passed around the app. 
	/// </summary>
	public class MidiPacketArgs : EventArgs
	{
		/// <summary>
		/// The array is stored as given, not copied.
		/// </summary>
		public MidiPacketArgs(byte[] packet)
		{
			Packet = packet;
		}

		public byte[] Packet { get; }
		
	}
}
