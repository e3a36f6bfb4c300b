/*
 * Marks the MIDI real-time messages clock, start, continue, stop, active sensing and reset as
 * handled, judged by the first byte alone, and takes no other action on them.
 */
using SuperWingman.Utilities;
using System.Collections.Generic;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    sealed class SystemRealtimeHandler : MidiMessageHandlerBase
    {
        protected override bool Handle(IReadOnlyList<byte> data)
        {
            bool handled = false;

            switch (data[0]) {
                case 0xF8:
                case 0xFA:
                case 0xFB:
                case 0xFC:
                case 0xFE:
                case 0xFF:
                    handled = true;
                    break;
            }

            return handled;
        }
    }
}
