/*
 * Parses the payload of a complete, verified system-exclusive message as ASCII JSON and forwards
 * the object to SoundReportFieldUpdateReceived. Messages under nine bytes, messages that fail
 * VerifyMidiMessage, and text that is not valid JSON are all dropped without notice.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class SoundReportFieldSink : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public SoundReportFieldSink(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        private void CheckComplete()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            if (Data.Count < 9)
                return;

            if (!_controller.VerifyMidiMessage(Data))
                return;


            var i = 6;

            // The payload starts at index 6 and stops short by the count of trailing bytes that
            // GetMidiSysExDataEndPoint reports. If that count were 1, a 20-byte message would give
            // 20 - 1 - 6 = 13 bytes, indices 6 through 18.
            var length = Data.Count - _controller.GetMidiSysExDataEndPoint() - i;

            if (length < 1)
                return;

            var sndRptData = Data.Skip(i).Take(length).ToArray();

            var jsonString = Encoding.ASCII.GetString(sndRptData);
            JObject sndRptUpdate = null;
            try
            {
                sndRptUpdate = JObject.Parse(jsonString);
            }
            catch (Exception)
            {
                sndRptUpdate = null;
            }

            if (sndRptUpdate != null)
            {
                _controller.SoundReportFieldUpdateReceived(sndRptUpdate);
            }
        }
    }
}
