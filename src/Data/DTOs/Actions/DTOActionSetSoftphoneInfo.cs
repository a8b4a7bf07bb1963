using talrivan.SoftphoneIntegration;
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Carries the softphone name for a device; both id and name must be present or deserialization
    /// throws.
    /// </summary>
    public class DTOActionSetSoftphoneInfo : DTOActionBase
    {
        public const string ACTION_KEY = "set-softphone-info";

        /// <summary>
        /// The device ID associated with ALL events from the South
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }
    }
}
