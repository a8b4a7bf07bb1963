using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    /// <summary>
    /// Sent in reply to a VELDAZO lock request; the token must be present or serialization fails.
    /// </summary>
    public class DTOEventVeldazoLockAcquired : DTOEventBase
    {
        public DTOEventVeldazoLockAcquired()
        {
            Event = "response-veldazo-lock";
        }

        [JsonProperty("token", Required = Required.Always)]
        public string Token { get; set; }
    }
}
