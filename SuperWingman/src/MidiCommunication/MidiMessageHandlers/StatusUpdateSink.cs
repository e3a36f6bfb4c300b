/*
 * Parses everything between index 6 and the 0xF7 terminator as ASCII JSON and forwards the object
 * to OnStatusUpdateReceived. Unlike DeviceInfoSink, there is no flag byte, and invalid JSON is
 * dropped instead of being reported as null.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class StatusUpdateSink : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        public StatusUpdateSink(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        private void CheckComplete()
        {
            // Status Update is Complete
            if (Data[Data.Count - 1] != 247)
                return;


            var i = 6;
            // Excludes the terminator. A 7-byte message gives length 0 and is ignored, while a
            // 30-byte message gives 23 bytes, indices 6 through 28.
            var length = Data.Count - 1 - i;

            if (length < 1)
                return;

            var statusReportInfo = Data.Skip(i).Take(length).ToArray();

            var jsonString = Encoding.ASCII.GetString(statusReportInfo);
            JObject statusUpdate = null;
            try
            {
                statusUpdate = JObject.Parse(jsonString);
            }
            catch (Exception)
            {
                statusUpdate = null;
            }

            if (statusUpdate != null)
            {
                _controller.OnStatusUpdateReceived(statusUpdate);
            }
        }
    }
}
