/*
 * Base for inbound actions; its required "action" JSON field names the concrete type.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    public abstract class DTOActionBase
    {
        [JsonProperty("action", Required = Required.Always)]
        public string Action { get; protected set; }
    }
}
