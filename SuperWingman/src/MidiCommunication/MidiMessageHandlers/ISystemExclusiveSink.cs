/*
 * Receiver for SysEx data delivered through Append, with Cancel and a debug dump.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    public interface ISystemExclusiveSink
	{
		void Append(IReadOnlyList<byte> data);
		void Cancel();
		void DebugDumpData();
	}
}
