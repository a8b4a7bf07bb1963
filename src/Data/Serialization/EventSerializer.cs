/*
 * Turns any event object into a compact JSON string with Newtonsoft.
 */
using talrivan.Data.DTOs.Events;
using Newtonsoft.Json;

namespace talrivan.Data.Serialization
{
    public class EventSerializer : IEventSerializer
    {
        public string Serialize(DTOEventBase eventForOutput)
        {
            // Formatting.None gives no indentation or line breaks, so each event comes out as one
            // line.
            return JsonConvert.SerializeObject(eventForOutput, Formatting.None);
        }
    }
}
