/*
 * Contract for turning an action JSON string into a typed action DTO.
 */
using talrivan.Data.DTOs.Actions;

namespace talrivan.Data.Deserialization
{
    public interface IActionDeserializer
    {
		DTOActionBase Deserialize(string json);
    }
}
