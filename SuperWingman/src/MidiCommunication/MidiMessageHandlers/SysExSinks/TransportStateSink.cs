/*
 * Waits for a complete transport-state message and passes its single state byte, at position 6, to
 * the controller as a TransportState.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks
{
    class TransportStateSink : SystemExclusiveSinkBase
    {
        readonly MidiController _controller;

        public TransportStateSink(MidiController cont)
        {
            _controller = cont;
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        void CheckComplete()
        {
            // A message shorter than eight bytes (header, state byte and 0xF7) is ignored even
            // after 0xF7 arrives.
            if (Data[Data.Count - 1] != 0xF7)
                return;

            // 0-5: data header
            // 6: transport state
            // 7: F7

            if (Data.Count <= 7)
                return;

            // State codes of 29 or more are reported as Invalid; for example, a byte of 35 becomes
            // Invalid.
            SuperWingman.Models.TransportModel.TransportState transportState = 
                (SuperWingman.Models.TransportModel.TransportState)Data[6];
            if ((byte)transportState >= 29)
                transportState = SuperWingman.Models.TransportModel.TransportState.Invalid;

            _controller.OnRecievedTransportState(transportState);
        }
    }
}
