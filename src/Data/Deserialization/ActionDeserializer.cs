/*
 * Turns an action JSON string into its concrete DTO by passing JsonActionConverter to Newtonsoft,
 * which picks the subclass from the "action" field.
 */
using talrivan.Data.DTOs.Actions;
using Newtonsoft.Json;

namespace talrivan.Data.Deserialization
{
    public class ActionDeserializer : IActionDeserializer
    {
        public DTOActionBase Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<DTOActionBase>(json, JsonConverter);
        }

        private JsonActionConverter JsonConverter { get; set; } = new JsonActionConverter();
    }
}
