/*
 * Model for one JSON message: Newtonsoft.Json maps the keys chan, src, code, can_force and msg
 * onto typed properties when the message is deserialized.
 */
using Newtonsoft.Json;

namespace SuperWingman.Models
{
    public class OnChannelSourceRestricted
    {
        [JsonProperty ("chan")]
        public int Channel { get; set; }

        [JsonProperty ("src")]
        public int Source { get; set; }

        [JsonProperty ("code")]
        public int Code { get; set; }

        [JsonProperty ("can_force")]
        public bool CanForce { get; set; }

        [JsonProperty ("msg")]
        public string Message { get; set; }
    }
}
