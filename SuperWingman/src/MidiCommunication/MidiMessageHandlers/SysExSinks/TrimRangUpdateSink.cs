using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks
{
    class TrimRangUpdateSink : SystemExclusiveSinkBase
    {
        readonly MidiController _controller;

        public TrimRangUpdateSink(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }


        private void CheckComplete()
        {
            // if we have the whole message, take the appropriate action
            if (Data[Data.Count - 1] != 0xF7)
                return;

            int curPoint = 6;

            // we have a header that's 6 bytes long, incoming data
            if (Data.Count <= curPoint)
                return;

            byte channelId = Data[curPoint++];

            // The bytes between the channel ID and F7 must hold the JSON.
            int dataByteCount = Data.Count - 1 - curPoint;
            if (dataByteCount < 1)
                return; // this means that we received no valid JSON

            byte[] jsonBytes = Data.Skip(curPoint).Take(dataByteCount).ToArray(); //  Bytes representing our string
            var jsonMessage = System.Text.Encoding.ASCII.GetString(jsonBytes);
            JObject json = null;
            try {
                json = JObject.Parse(jsonMessage);
            }
            catch (Exception) {
                json = null;
            }
            if (json == null)
                return; // fail quietly

            JToken minToken = json["trim_min"];
            JToken maxToken = json["trim_max"];

            // Both limits must be JSON integers, or the message is ignored.
            if ((minToken != null) && (minToken.Type == JTokenType.Integer) && (maxToken != null) && (maxToken.Type == JTokenType.Integer)) {
                // We let the controller setter modify the model and then let
                // the PropertyChanged event in the ViewModel tell the view that changes
                _controller.OnTrimRangeChange(Utilities.MidiBankHelper.FromMidiBankChannel_raw(channelId),
                    Models.ChannelSettingsModel.SignalType.Reusable_asActual, (int)minToken, (int)maxToken);
            }
        }
    }
}
