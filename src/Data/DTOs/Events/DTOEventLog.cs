/*
 * Outbound log event; the constructor names it "log" and defaults the layer to "native-console",
 * so message and level must be set before serialization, since both are required.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventLog : DTOEventBase
    {
        public DTOEventLog()
        {
            Event = "log";
            Layer = "native-console";
        }

        [JsonProperty("message", Required = Required.Always)]
        public string Message { get; set; }

        [JsonProperty("level", Required = Required.Always)]
        public string Level { get; set; }

        [JsonProperty("layer", Required = Required.Always)]
        public string Layer { get; set; }
    }
}
