/*
 * Defines the event that returns one HID feature value, tagged with the token of the request it
 * answers.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventHIDFeatureValue : DTOEventBase
    {
        [JsonProperty(PropertyName = "token", Required = Required.Always)]
        public string Token { get; set; }

        /// <summary>
        /// Value is an int and so never null, but Required.Always still makes deserialization fail
        /// when the key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "value", Required = Required.Always)]
        public int Value { get; set; }

        /* Constructors */
        public DTOEventHIDFeatureValue()
        {
            // The event name comes from the constructor, so serializing a new instance always
            // includes it.
            this.Event = "response-hid-feature";
        }
    }
}
