/*
 * Once a message ending in 0xF7 has at least six bytes and passes VerifyMidiMessage, passes the
 * whole accumulated Data list to OnSoundReportHeaderRecieved and leaves all parsing to the
 * controller.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    class SoundReportHeaderSink : SystemExclusiveSinkBase
    {
        private MidiController _controller;
        public SoundReportHeaderSink(MidiController controller)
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

            if (Data.Count < 6)
                return;

            if (!_controller.VerifyMidiMessage(Data))
                return;

            _controller.OnSoundReportHeaderRecieved(Data);
        }
    }
}
