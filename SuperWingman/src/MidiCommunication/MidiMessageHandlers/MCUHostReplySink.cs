/*
 * Once seventeen bytes of an incoming system-exclusive message have arrived, compares bytes 13 to
 * 16 against four fixed values and sends one of two fixed replies on the output port. Each reply
 * carries the Mackie id from SysExId. A match sends the reply with code 0x03 and reports a
 * confirmed connection to the controller behind the port. A mismatch sends code 0x04 and reports
 * nothing. The reply goes out at most once per instance whatever the result, because _responseSent
 * is set after either branch.
 */
using System;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal sealed class MCUHostReplySink : SystemExclusiveSinkBase
    {
        private readonly IMidiOutputPort _outputPort;
        private bool _responseSent;

        public MCUHostReplySink(IMidiOutputPort outputPort)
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
            if (!_responseSent && Data.Count >= 17)
            {
                // The reply is sent on the port before the controller hears of the confirmation.
                if (CheckResponseCode() == true)
                {
                    // byte array
                    byte[] sysExDataToSend = new byte[] { 0xF0,
                                                          0x00,
                                                          SysExId.Mackie[0],
                                                          SysExId.Mackie[1],
                                                          0x00,
                                                          0x03, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39,
                                                          0xF7 };
                    _outputPort.Send(sysExDataToSend);

                    // let the midi controller know that the connection is confirmed
                    (_outputPort as MidiController).OnConnectionConfirmation(true);
                }
                else
                {
                    // byte array
                    byte[] sysExDataToSend = new byte[] { 0xF0,
                                                          0x00,
                                                          SysExId.Mackie[0],
                                                          SysExId.Mackie[1],
                                                          0x00,
                                                          0x04,
                                                          0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39,
                                                          0xF7 };
                    // send it back
                    _outputPort.Send(sysExDataToSend);
                }
                _responseSent = true;
            }
        }

        /// <summary>
        /// Returns true only when all four bytes match exactly, in order; a single differing byte
        /// selects the 0x04 reply. Data must already hold at least 17 bytes, which SendResponse
        /// checks before calling this.
        /// </summary>
        private bool CheckResponseCode()
        {
            byte hiOffset = 126;
            byte lowOffset = 23;
            byte hiLower = 86;
            byte lowLower = 31;

            if (Data[13] == hiOffset && Data[14] == lowOffset && Data[15] == hiLower && Data[16] == lowLower)
            {
                return (true);
            }
            return (false);
        }
    }
}
