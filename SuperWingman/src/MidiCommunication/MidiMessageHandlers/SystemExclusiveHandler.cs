/*
 * Reassembles system exclusive messages that may arrive split over several chunks. A chunk
 * starting with 0xF0 asks the factory for a sink, and later data chunks are appended to it. A
 * trailing 0xF7, or a leading one mid-message, completes the message and resets both handler and
 * factory. Any other status byte mid-message cancels it. _sink and _receivingSysEx hold the state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SuperWingman.MidiCommunication.MidiMessageHandlers.SysExSinks;

#pragma warning disable CS0168

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal sealed class SystemExclusiveHandler : MidiMessageHandlerBase
    {
        private readonly ISystemExclusiveSinkFactory _sinkFactory;
        private ISystemExclusiveSink _sink;
        private bool _receivingSysEx;
        private int _threadId = -1;

        public SystemExclusiveHandler(ISystemExclusiveSinkFactory sinkFactory)
        {
            _sinkFactory = sinkFactory ?? throw new ArgumentNullException(nameof(sinkFactory));
        }

        protected override bool Handle(IReadOnlyList<byte> data)
        {
            int curThreadId = Thread.CurrentThread.ManagedThreadId;

            if (curThreadId != _threadId) {
                _threadId = curThreadId;
            }

            bool handled = false;

            // A new 0xF0 here also lands in CancelMessage, and then the 0xF0 check below starts
            // the next message with a fresh sink.
            if (_receivingSysEx) {
                // is this a status byte?
                if ((data[0] & 0x80) != 0) {
                    // a status byte
                    if (data[0] == 0xF7) {
                        // our terminating byte
                        handled = true;
                        CompleteMessage(data);
                    }
                    else {
                        // we've received a partial sysex message, our only course
                        // is to cancel the message
                        CancelMessage();
                    }
                }
                else {
                    // just a data byte
                    handled = true; // we've used this byte

                    // A data chunk ending in 0xF7 closes the message. Otherwise it goes to the
                    // sink, or, if no sink has matched yet, it is offered to the factory again.
                    if (data[data.Count - 1] == 0xF7)
                        CompleteMessage(data);
                    else
                        Append(data);
                }
            }

            if (0xF0 == data[0]) {
                handled = true;
                _receivingSysEx = true;
                SetupSink(data);
                // When the whole message came in one chunk, the factory has already appended it to
                // the new sink, so only the reset remains.
                if (data[data.Count - 1] == 0xF7) {
                    CompleteMessage();
                }
            }

            return handled;
        }

        private void SetupSink(IReadOnlyList<byte> data)
        {
            // this is a new sysex message - setup a sink
            if (_sink != null)
                _sink.Cancel();
            _sink = _sinkFactory.CreateSink(data);
        }

        /// <summary>
        /// Also clears the factory's buffered bytes and unsupported flag, so the next message is
        /// matched from scratch.
        /// </summary>
        private void CompleteMessage()
        {
            _sinkFactory.Reset();
            _sink = null;
            _receivingSysEx = false;
        }

        private void CompleteMessage(IReadOnlyList<byte> data)
        {
            if (_sink != null)
                _sink.Append(data);
            CompleteMessage();
        }

        private void CancelMessage()
        {
            if (_sink != null) {
                _sink.DebugDumpData();
                _sink.Cancel();
            }
            _sinkFactory.Reset();
            _sink = null;
            _receivingSysEx = false;
        }

        private void Append(IReadOnlyList<byte> data)
        {
            if (_sink != null)
                _sink.Append(data);
            else
                _sink = _sinkFactory.CreateSink(data);
        }
    }
}
