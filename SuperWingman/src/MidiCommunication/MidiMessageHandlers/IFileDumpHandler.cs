/*
 * Contract for consuming file dump data, exposing the transfer id, the last packet number and
 * closed-loop mode.
 */
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    public interface IFileDumpHandler
    {
        bool UseClosedLoop { get; }
        byte TxId { get; }
        byte LastPacket { get; }
        bool HandleData(IReadOnlyList<byte> data);
    }
}
