using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Both output subclasses share the "hid-output" key; the converter picks between them by the
    /// shape of "value".
    /// </summary>
    public abstract class HIDOutputBase : DTOActionBase
    {
        public const string ACTION_KEY = "hid-output";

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
    }
}
