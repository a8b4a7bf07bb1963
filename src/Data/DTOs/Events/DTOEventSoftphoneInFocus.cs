/*
 * Defines the event telling whether the softphone is in focus.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventSoftphoneInFocus : DTOEventBase
    {
        /// <summary>
        /// The JSON key is all lower case, "infocus", and does not follow the property name's
        /// casing.
        /// </summary>
        [JsonProperty(PropertyName = "infocus", Required = Required.Always)]
        public bool InFocus { get; set; }

        /* Constructors */
        public DTOEventSoftphoneInFocus()
        {
            // The constructor sets the event name, so only InFocus needs filling.
            this.Event = "softphone-in-focus";
        }
    }
}
