/*
 * Outbound event for a removed device, named "detach" by its constructor, with required id and
 * serial number.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventDetach : DTOEventBase
    {
        public DTOEventDetach()
        {
            Event = "detach";
        }

        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty("serialNumber", Required = Required.Always)]
        public string SerialNumber { get; set; }
    }
}
