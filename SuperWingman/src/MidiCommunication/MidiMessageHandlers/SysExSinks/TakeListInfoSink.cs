/*
 * Waits for a take-list info message that ends in 0xF7, reads the take count from it and passes
 * that count to the controller.
 */
using System;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks
{
    class TakeListInfoSink : SystemExclusiveSinkBase
    {
        readonly MidiController _controller;

        public TakeListInfoSink( MidiController controller )
        {
            _controller = controller ?? throw new ArgumentNullException( nameof( controller ) );
        }

        protected override void OnDataAppended()
        {
            CheckComplete();
        }

        private void CheckComplete()
        {
            // if we have the whole message, take the appropriate action
            if( Data[Data.Count - 1] != 0xF7 )
                return;

            // Nine bytes cover the six header bytes, the two count bytes at 6 and 7, and the
            // closing 0xF7.
            if( Data.Count < 9 )
                return;

            // Read number of takes
            byte takeCountHigh = Data[6], takeCountLow = Data[7];
            uint takeCount = MidiDataConverter.To14BitValue( takeCountHigh, takeCountLow );

            _controller.OnTakeListInfoReceived( takeCount );
        }
    }
}
