/*
 * Contract for turning an outbound event DTO into its JSON string.
 */
using talrivan.Data.DTOs.Events;

namespace talrivan.Data.Serialization
{
    public interface IEventSerializer
    {
        string Serialize(DTOEventBase eventForOutput);
    }
}
