/*
 * Action releasing a device's call lock, matched by "release-call-lock" and carrying a required
 * id.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    public class DTOActionCallLockRelease : DTOActionBase
    {
        public const string ACTION_KEY = "release-call-lock";

        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }
    }
}
