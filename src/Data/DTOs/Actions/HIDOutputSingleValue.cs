using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Chosen when "value" parses as one integer.
    /// </summary>
    public class HIDOutputSingleValue : HIDOutputBase
    {
        /// <summary>
        /// The value to output
        /// </summary>
        [JsonProperty("value", Required = Required.Always)]
        public int Value { get; set; }
    }
}
