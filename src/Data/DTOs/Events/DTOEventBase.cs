/*
 * Base for outbound events; each shown subclass sets the required "event" name in its constructor.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public abstract class DTOEventBase
    {
        [JsonProperty("event", Required = Required.Always)]
        public string Event { get; protected set; }
    }
}
