/*
 * Once a message ending in 0xF7 has at least six bytes and passes the controller's
 * VerifyMidiMessage check, hands the whole accumulated Data list to OnSoundReportDataRecieved,
 * header and terminator included.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    class SoundReportDataSink : SystemExclusiveSinkBase
    {
        private MidiController _controller;
        public SoundReportDataSink(MidiController controller)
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

            _controller.OnSoundReportDataRecieved(Data);
        }
    }
}
