using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Request to write a feature value. The int value is passed through as given; any narrowing to
    /// the device type happens in the caller.
    /// </summary>
    public class DTOActionHIDSetFeature : DTOActionBase
    {
        public const string ACTION_KEY = "set-hid-feature";

        /// <summary>
        /// The device ID associated with ALL events from the South
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        /// <summary>
        /// Indicates the HID usage page to output to
        /// </summary>
        [JsonProperty("usagePage", Required = Required.Always)]
        public int UsagePage { get; set; }

        /// <summary>
        /// Indicates the HID usage to output to
        /// </summary>
        [JsonProperty("usage", Required = Required.Always)]
        public int Usage { get; set; }

        /// <summary>
        /// Indicates the value to output
        /// </summary>
        [JsonProperty("value", Required = Required.Always)]
        public int Value { get; set; }
    }
}
