using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Actions
{
    /// <summary>
    /// Requests a VELDAZO lock; both id and token are required.
    /// </summary>
    public class DTOActionVELDAZOLock : DTOActionBase
    {
        public const string ACTION_KEY = "request-veldazo-lock";

        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty("token", Required = Required.Always)]
        public string Token { get; set; }
    }
}
