/*
 * Decodes the take-list update messages that the factory routes here. The constructor fixes one
 * message kind, and after every appended chunk CheckComplete waits for the closing 0xF7 and then
 * runs the parser for that kind. Each parser reads a 14-bit index from bytes 6 and 7, pulls out
 * any payload that follows, and reports it through a matching MidiController callback. Messages
 * that are too short, or whose payload fails to parse, are dropped without a callback.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks
{
    class TakeUpdateSink : SystemExclusiveSinkBase
    {
        readonly TelneMex.TakeListMessage _msg;
        readonly MidiController _controller;

        public TakeUpdateSink(MidiController controller, TelneMex.TakeListMessage msg)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            // Only the five kinds that have a case in CheckComplete are accepted; any other value
            // throws, so _msg always names one of them.
            switch (msg) {
                case TelneMex.TakeListMessage.UpdateTake:
                case TelneMex.TakeListMessage.UpdateTrackName:
                case TelneMex.TakeListMessage.UpdateRecordTake:
                case TelneMex.TakeListMessage.UpdateError:
                case TelneMex.TakeListMessage.TakeDeleted:
                    _msg = msg;
                    break;
                default:
                    throw new ArgumentException(msg.ToString());
            }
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

            switch (_msg) {
                case TelneMex.TakeListMessage.UpdateTake:
                    HandleTakeUpdate();
                    break;
                case TelneMex.TakeListMessage.UpdateTrackName:
                    HandleTrackNameUpdate();
                    break;
                case TelneMex.TakeListMessage.UpdateError:
                    HandleUpdateError();
                    break;
                case TelneMex.TakeListMessage.UpdateRecordTake:
                    HandleRecordTakeUpdate();
                    break;
                case TelneMex.TakeListMessage.TakeDeleted:
                    HandleTakeDeleted();
                    break;
            }
        }

        private void HandleRecordTakeUpdate()
        {
            // Needs the header, both index bytes and the closing 0xF7, so at least nine bytes.
            if (Data.Count < 9)
                return;

            int curPoint = 6;
            byte indexHigh = Data[curPoint++], indexLow = Data[curPoint++];
            uint index = MidiDataConverter.To14BitValue(indexHigh, indexLow);

            _controller.OnRecordTakeUpdateReceived(index);
        }

        private void HandleTakeDeleted()
        {
            // message format is:
            // F0 00 20 60 00 05 [14-bit take index] [bool] F7
            if (Data.Count < 10)
                return;

            int curPoint = 6;
            byte indexHigh = Data[curPoint++], indexLow = Data[curPoint++];
            // Any non-zero flag byte at position 8 counts as true and is passed on as moreUpdates.
            bool moreUpdates = Data[curPoint] != 0;
            uint index = MidiDataConverter.To14BitValue(indexHigh, indexLow);

            _controller.OnTakeDeleted(index, moreUpdates);
        }

        private void HandleTakeUpdate()
        {
            // message format is:
            // 0xF0 [...header] [nameIndexHigh] [nameIndexLow] "{text}" 0xF7
            if (Data.Count < 9)
                return;

            // Messages the controller rejects are dropped before any bytes are read.
            if (_controller.VerifyMidiMessage(Data) == false)
                return;

            int curPoint = 6;
            // get the take index
            byte nameIndexHigh = Data[curPoint++], nameIndexLow = Data[curPoint++];

            // curPoint is 8 here, so the JSON text runs from byte 8 up to the trailing bytes
            // counted by GetMidiSysExDataEndPoint. For a 30-byte message and an end point of E,
            // that is 22 − E bytes.
            int dataLength = Data.Count - _controller.GetMidiSysExDataEndPoint() - curPoint; // length of 1 extra header byte, and 2 index bytes
            if (dataLength < 1)
                return; // sorry, what changed name?

            // The text is decoded as ASCII. A parse failure is swallowed and the update is skipped
            // rather than thrown to the caller.
            byte[] swByteArray = Data.Skip(curPoint).Take(dataLength).ToArray(); //  Bytes representing our string
            var jsonMessage = System.Text.Encoding.ASCII.GetString(swByteArray);
            JObject swObject = null;
            try {
                swObject = JObject.Parse(jsonMessage);
            }
            catch (Exception) {
                swObject = null;
            }
            if (swObject == null)
                return; // fail quietly

            uint nameIndex = MidiDataConverter.To14BitValue(nameIndexHigh, nameIndexLow);

            _controller.OnTakeUpdateReceived(nameIndex, swObject);
        }

        private void HandleTrackNameUpdate()
        {
            // message format is:
            // 0xF0 [...header] [nameIndexHigh] [nameIndexLow] [index] "{text}" 0xF7
            // note that the text isn't in Json, just straight chars
            if (Data.Count < 9)
                return;

            if (_controller.VerifyMidiMessage(Data) == false)
                return;

            int curPoint = 6;
            byte nameIndexHigh = Data[curPoint++], nameIndexLow = Data[curPoint++];

            // The single byte after the 14-bit index is passed on as a separate index alongside
            // the name.
            byte index = Data[curPoint++];

            string trackName = string.Empty;

            // curPoint is 9 here, one past that extra byte, so the name starts at byte 9. With no
            // text bytes the name stays empty and is still reported.
            int dataLen = Data.Count - _controller.GetMidiSysExDataEndPoint() - curPoint; // length of 1 extra header byte, and 2 index bytes

            if (dataLen > 0) {
                byte[] swByteArray = Data.Skip(curPoint).Take(dataLen).ToArray(); //  Bytes representing our string
                trackName = System.Text.Encoding.ASCII.GetString(swByteArray);
            }

            uint nameIndex = MidiDataConverter.To14BitValue(nameIndexHigh, nameIndexLow);

            _controller.OnTakeTrackNameReceived(nameIndex, index, trackName);
        }

        private void HandleUpdateError()
        {
        }
    }
}
