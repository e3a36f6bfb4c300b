/*
 * MIDI message handler that links to another through Next, so handlers form a chain.
 */
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal interface IMidiMessageHandler
	{
		IMidiMessageHandler Next { get; set; }

		bool HandleMessage(IReadOnlyList<byte> data);
	}
}
