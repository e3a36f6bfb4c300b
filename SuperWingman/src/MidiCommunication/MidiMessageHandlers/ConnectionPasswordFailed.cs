/*
 * Waits until the buffered SysEx message ends with the end byte and holds at least six bytes, then
 * tells the controller that the password was rejected. No payload byte is read.
 */
using System;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
	internal class ConnectionPasswordFailed : SystemExclusiveSinkBase
	{
		private readonly MidiController _controller;

		public ConnectionPasswordFailed(MidiController midiController)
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

            if (Data.Count < 6)
			{
				// not long enough
				return;
			}

			_controller.HandlePasswordFailure();
		}
	}
}
