/*
 * Answers a query with one fixed system-exclusive reply on the output port as soon as seven bytes
 * of the incoming message have arrived, without waiting for the 0xF7 terminator. The _responseSent
 * flag stops later bytes of the same message, and any later message fed to this instance, from
 * sending again, because no shown code clears it.
 */
using System;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal sealed class MCUDeviceQuerySink : SystemExclusiveSinkBase
    {
        private readonly IMidiOutputPort _outputPort;
        private bool _responseSent;

        public MCUDeviceQuerySink(IMidiOutputPort outputPort)
        {
            _outputPort =
                outputPort
                    ?? throw new ArgumentNullException(nameof(outputPort));
        }

        // Called every time a new message byte is appended to Data.
        protected override void OnDataAppended()
        {
            // Anywhere after the first few bytes should be safe.
            SendResponse();
        }

        private void SendResponse()
        {
            // Only send response once.
            if (!_responseSent && Data.Count >= 7)
            {
                // byte array
                byte[] sysExDataToSend = new byte[] { 0xF0,
                                                      0x00,
                                                      SysExId.Mackie[0],
                                                      SysExId.Mackie[1],
                                                      0x00,
                                                      0x01, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x0A, 0x0B, 0x0C, 0x0D,
                                                      0xF7 };
                _outputPort.Send(sysExDataToSend);

                _responseSent = true;
            }
        }
    }
}
