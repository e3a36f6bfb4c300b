/*
 * Collects a system-exclusive message byte by byte until the 0xF7 terminator arrives. It then
 * reads a flag byte at index 6 and, when that byte is 0x00, parses the bytes after it as ASCII
 * JSON. Once a complete message of at least eight bytes arrives, the controller receives the
 * result, which is null when the flag is nonzero or the text is not valid JSON.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication.MidiMessageHandlers
{
    internal class DeviceInfoSink : SystemExclusiveSinkBase
    {
        private readonly MidiController _controller;

        // The access key of the devices.
        private static readonly byte[] SDAuthenticationKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        internal DeviceInfoSink(MidiController controller)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        /// <summary>
        /// Runs after every appended byte. Parsing goes ahead only when the last byte is 247 (0xF7,
        /// the MIDI end-of-exclusive byte) and the message holds at least eight bytes.
        /// </summary>
        protected override void OnDataAppended()
        {
            if (Data[Data.Count - 1] != 247)
                return;

            if (Data.Count < 8)
                return;

            JObject info = null;

            var i = 6;

            if (Data[i++] == 0x00)
            {
                // The JSON runs from index 7 up to, but not including, the terminator. A 20-byte
                // message gives len 20 - 1 - 7 = 12, which covers bytes 7 through 18.
                var len = Data.Count - 1 - i;
                var deviceInfo = Data.Skip(i).Take(len).ToArray();

                var jsonString = Encoding.ASCII.GetString(deviceInfo);
                try
                {
                    info = JObject.Parse(jsonString);
                }
                catch (Exception)
                {
                    info = null;
                }
            }

            _controller.OnDeviceInfoReceived(info);
        }
    }
}
