using System;
using System.Collections.Generic;
using System.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks
{
    class TakeListHandlesSink : SystemExclusiveSinkBase
    {
        MidiController _controller;

        internal TakeListHandlesSink(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        protected override void OnDataAppended()
        {
            // if we have the whole message, take the appropriate action
            if (Data[Data.Count - 1] != 0xF7)
                return;

            // Needs header, two index bytes, count and F7, plus at least one handle byte.
            if (Data.Count < 10)
                return;

            int curPoint = 6;
            // decode take index
            byte TakeIndexHigh = Data[curPoint++];
            byte TakeIndexLow = Data[curPoint++];
            uint takeIndex = MidiDataConverter.To14BitValue(TakeIndexHigh, TakeIndexLow);

            // then a handle count followed by 14-bit handles, terminated by a 0xF7
            byte HandleCount = Data[curPoint++];
            int remainingBytes = Data.Count - curPoint - 1; // -1 because F7 is not included in the handles
            remainingBytes = Math.Max(remainingBytes, 0); // make sure we don't broke the bank
            // Clamps the declared count to the pairs actually present, e.g. 15 bytes leaves 5, so
            // at most 2 handles are read.
            if (HandleCount > (byte)(remainingBytes / 2))
                HandleCount = (byte)(remainingBytes / 2);

            List<uint> handles = new List<uint>(HandleCount);

            while (HandleCount-- > 0) {
                byte HandleHigh = Data[curPoint++];
                byte HandleLow = Data[curPoint++];
                uint Handle = MidiDataConverter.To14BitValue(HandleHigh, HandleLow);
                handles.Add(Handle);
            }

            // use the number of handles actually read
            HandleCount = (byte)handles.Count;

            _controller.OnTakeListHandlesReceived(takeIndex, HandleCount, handles);
        }
    }
}
