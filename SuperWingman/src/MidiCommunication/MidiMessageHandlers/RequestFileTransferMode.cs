/*
 * Waits for a complete system-exclusive message of at least seven bytes ending in 0xF7, then hands
 * byte 6 to HandleFileTransferModeChange, the same controller method FileTransferModeChanged uses.
 */
using System;
using System.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class RequestFileTransferMode : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public RequestFileTransferMode(MidiController midiController)
        {
            _controller = midiController ?? throw new ArgumentNullException(nameof(midiController));
        }

        protected override void OnDataAppended()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            if (Data.Count < 7)
                return;
            
            _controller.HandleFileTransferModeChange(Data[6]);
        }
    }
}
