/*
 * Abstract base for HID input events, holding the id, usage page and usage that identify where the
 * input came from.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public abstract class DTOEventHIDInput : DTOEventBase
    {
        /// <summary>
        /// Required.Always makes Newtonsoft throw when serializing with a null Id.
        /// </summary>
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "usagePage", Required = Required.Always)]
        public int UsagePage { get; set; }

        [JsonProperty(PropertyName = "usage", Required = Required.Always)]
        public int Usage { get; set; }

        /* Constructors */
        public DTOEventHIDInput()
        {
            // Subclasses inherit this event name unless their own constructors overwrite Event
            // afterwards.
            this.Event = "hid-input";
        }
    }
}
