/*
 * Bundles action deserialization and event serialization behind one IDataHelper by handing each
 * call to an injected deserializer or serializer.
 */
using talrivan.Data.DTOs.Actions;
using talrivan.Data.Deserialization;
using talrivan.Data.DTOs.Events;
using talrivan.Data.Serialization;

namespace talrivan.Data
{
    /// <summary>
    /// Holds no state besides the two collaborators, so one instance can be shared.
    /// </summary>
    public class DataHelper : IDataHelper
    {
        /* Variables */
        private IActionDeserializer deserializer;
        private IEventSerializer serializer;

        /* Constructors */
        public DataHelper(IActionDeserializer deserializer, IEventSerializer serializer)
        {
            this.deserializer = deserializer;
            this.serializer = serializer;
        }

        /* ======================================================================================================== */

        /**
         * Deserialize a raw json string into a action DTO object
         */
        public DTOActionBase DeserializeAction(string json)
        {
            // Passes the raw string to the deserializer without checks, so empty or malformed JSON
            // is handled however that deserializer handles it.
            return this.deserializer.Deserialize(json);
        }

        /**
         * Serialize an event object into a json string
         */
        public string SerializeEvent(DTOEventBase eventForOutput)
        {
            // Returns exactly what the serializer produces.
            return this.serializer.Serialize(eventForOutput);
        }
    }
}
