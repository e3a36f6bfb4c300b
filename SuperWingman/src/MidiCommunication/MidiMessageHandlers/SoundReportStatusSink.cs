/*
 * Reads two bytes from a complete system-exclusive message of at least eight bytes and reports
 * them to the controller.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    class SoundReportStatusSink : SystemExclusiveSinkBase
    {
        private MidiController _controller;
        public SoundReportStatusSink(MidiController controller)
        {
            _controller = controller;
        }
        protected override void OnDataAppended()
        {
            CheckComplete();
        }
        private void CheckComplete()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            if (Data.Count < 8)
                return;

            // The order is reversed from the message: byte 7 is the first argument and byte 6 the
            // second.
            _controller.OnSoundReportStatusUpdated(Data[7], Data[6]);
        }
    }
}
