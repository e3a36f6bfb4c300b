/*
 * Links handlers into a chain. HandleMessage tries this handler's Handle and, only if it declines,
 * passes the same bytes to Next. The result is true when any handler along the chain accepts, and
 * a null Next ends the chain.
 */
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal abstract
        class MidiMessageHandlerBase
        : IMidiMessageHandler
    {
        public bool HandleMessage(IReadOnlyList<byte> data)
        {
            var accepted = Handle(data);

            if (!accepted && Next != null)
            {
                accepted = Next.HandleMessage(data);
            }

            return accepted;
        }

        protected abstract bool Handle(IReadOnlyList<byte> data);

        public IMidiMessageHandler Next { get; set; }
    }
}
