/*
 * Event arguments that hand one Json.NET JObject to subscribers through JSON.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SuperWingman.MidiCommunication
{
    public class JSONEventArgs : EventArgs
    {
        public JSONEventArgs(JObject json)
        {
            JSON = json;
        }

        public JObject JSON { get; }
    }
}
