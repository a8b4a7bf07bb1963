/*
 * HID input event whose "value" is an integer list; the field is not marked required.
 */
using System.Collections.Generic;
using talrivan.Devices;
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventHIDInputArrayValue : DTOEventHIDInput
    {

        [JsonProperty("value")]
        public List<int> Value { get; set; }
    }
}
