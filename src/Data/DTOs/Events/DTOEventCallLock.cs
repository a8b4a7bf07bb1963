/*
 * Defines the event sent in answer to a call lock request, carrying the lock's id and whether it
 * was acquired.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventCallLock : DTOEventBase
    {
        /// <summary>
        /// Required.Always makes Newtonsoft reject JSON that lacks "id" and refuse to serialize a
        /// null Id.
        /// </summary>
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "acquired", Required = Required.Always)]
        public bool Acquired { get; set; }

        /* Constructors */
        public DTOEventCallLock()
        {
            // Every instance gets this event name from the constructor, so callers only fill Id
            // and Acquired.
            this.Event = "response-call-lock";
        }
    }
}
