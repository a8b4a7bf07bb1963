using System.Collections.Generic;
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Chosen when "value" is not a single integer but deserializes as an int array.
    /// </summary>
    public class HIDOutputArrayValue : HIDOutputBase
    {
        /// <summary>
        /// The array of values to output
        /// </summary>
        [JsonProperty("value", Required = Required.Always)]
        public List<int> Value { get; set; }
    }
}
