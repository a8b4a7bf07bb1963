/*
 * Defines the ready event, which reports a version string and whether the direct component is
 * installed.
 */
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventReady : DTOEventBase
    {
        [JsonProperty(PropertyName = "version", Required = Required.Always)]
        public string Version { get; set; }

        /// <summary>
        /// Required.Always makes both keys mandatory, so serializing with a null Version throws.
        /// </summary>
        [JsonProperty(PropertyName = "fenlarioDirectInstalled", Required = Required.Always)]
        public bool FenlarioDirectInstalled { get; set; }

        /* Constructors */
        public DTOEventReady()
        {
            this.Event = "ready";
        }
    }
}
