/*
 * Waits until the buffered SysEx message ends with the end byte and is at least six bytes long,
 * then asks the controller to handle a password request. No payload byte is read.
 */
using System;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class ConnectionPasswordRequest : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public ConnectionPasswordRequest(MidiController midiController)
        {
            _controller = midiController ?? throw new ArgumentNullException(nameof(midiController));
        }

        protected override void OnDataAppended()
        {
           
            if (Data[Data.Count - 1] != MidiConstants.STATUS_END_SYSEX)
            {
                // not done to parse
                return;
            }

            // Six bytes cover the header from the SysEx start through the message byte.
            if (Data.Count < 6)
            {
                // not long enough
                return;
            }

            _controller.HandlePasswordRequest();
        }
    }
}
