using talrivan.SoftphoneIntegration;
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Request to read a feature value; the token is required, though this class does nothing with
    /// it.
    /// </summary>
    public class DTOActionHIDGetFeature : DTOActionBase
    {
        public const string ACTION_KEY = "request-hid-feature";

        /// <summary>
        /// The device ID associated with ALL events from the South
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty("token", Required = Required.Always)]
        public string Token { get; set; }

        /// <summary>
        /// Indicates the HID usage page to query
        /// </summary>
        [JsonProperty("usagePage", Required = Required.Always)]
        public int UsagePage { get; set; }

        /// <summary>
        /// Indicates the HID usage to query
        /// </summary>
        [JsonProperty("usage", Required = Required.Always)]
        public int Usage { get; set; }
    }
}
