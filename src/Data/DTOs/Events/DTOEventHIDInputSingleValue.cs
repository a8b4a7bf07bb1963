/*
 * HID input event carrying one integer "value", which is not marked required.
 */
using talrivan.Devices;
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventHIDInputSingleValue : DTOEventHIDInput
    {
        [JsonProperty("value")]
        public int Value { get; set; }
    }
}
