/*
 * Outbound event describing a newly attached HID device: its identity fields plus a descriptor
 * list of HIDUsage entries, each giving a usage page and usage with report type, value type and
 * report size. The constructor fixes the event name to "attach", so callers only fill the data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventAttach : DTOEventBase
    {
        public DTOEventAttach()
        {
            Event = "attach";
        }

        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty("serialNumber", Required = Required.Always)]
        public string SerialNumber { get; set; }

        [JsonProperty("vid", Required = Required.Always)]
        public int Vid { get; set; }

        [JsonProperty("pid", Required = Required.Always)]
        public int Pid { get; set; }

        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>
        /// Starts empty so a device with no usages serializes as [] instead of null, which
        /// Required.Always rejects.
        /// </summary>
        [JsonProperty("descriptor", Required = Required.Always)]
        public List<HIDUsage> Descriptor { get; set; } = new List<HIDUsage>();
    }

    public class HIDUsage
    {
        [JsonProperty("usagePage", Required = Required.Always)]
        public int UsagePage { get; set; }

        [JsonProperty("usage", Required = Required.Always)]
        public int Usage { get; set; }

        /// <summary>
        /// StringEnumConverter writes the EnumMember text, for example "feature" rather than
        /// "Feature".
        /// </summary>
        [JsonProperty("reportType", Required = Required.Always)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Devices.ReportType ReportType { get; set; }

        [JsonProperty("valueType", Required = Required.Always)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Devices.ValueType ValueType { get; set; }

        [JsonProperty("reportSize", Required = Required.Always)]
        public int ReportSize { get; set; }
    }
}
