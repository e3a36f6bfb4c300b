/*
 * Sits in the handler chain and accepts the System Common messages 0xF1, 0xF2, 0xF3 and 0xF6,
 * judged by the first byte alone, doing nothing else with them. Any other first byte returns
 * false, so the base class passes the message on to Next.
 */
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal sealed class SystemCommonHandler : MidiMessageHandlerBase
    {
        protected override bool Handle(IReadOnlyList<byte> data)
        {
            var accepted = false;

            switch (data[0])
            {
                // Time Code Quarter Frame
                case 0xF1:
                // Song Position Pointer
                case 0xF2:
                // Song Select
                case 0xF3:
                // Tune Request
                case 0xF6:
                    accepted = true;
                    break;
            }

            return accepted;
        }
    }
}
