/*
 * Action asking for a device's call lock, matched by "request-call-lock" and carrying a required
 * id.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    public class DTOActionCallLock : DTOActionBase
    {
        public const string ACTION_KEY = "request-call-lock";

        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }
    }
}
