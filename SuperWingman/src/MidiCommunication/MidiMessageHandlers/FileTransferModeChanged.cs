/*
 * Waits for a complete system-exclusive message of at least seven bytes ending in 0xF7, then
 * passes its byte at index 6 to the controller's file-transfer-mode handler.
 */
using System;
using System.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class FileTransferModeChanged : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public FileTransferModeChanged(MidiController midiController)
        {
            _controller = midiController ?? throw new ArgumentNullException(nameof(midiController));
        }

        protected override void OnDataAppended()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            if (Data.Count < 7)
                return;


            _controller.HandleFileTransferModeChange(Data.ToArray()[6]);
        }
    }
}
