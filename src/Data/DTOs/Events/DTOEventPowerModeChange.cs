/*
 * Defines the event that reports a system power mode change, with the mode written as its enum
 * name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace talrivan.Data.DTOs.Events
{
    public class DTOEventPowerModeChange : DTOEventBase
    {
        /// <summary>
        /// Public constant, so code that handles this event can match on the same name the
        /// constructor assigns.
        /// </summary>
        public const string EventKey = "power-mode-change";

        /// <summary>
        /// StringEnumConverter writes the enum member's name instead of its number, and this
        /// property has no Required setting.
        /// </summary>
        [JsonProperty("powerMode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PowerMode PowerMode { get; set; }

        /* Constructors */
        public DTOEventPowerModeChange()
        {
            this.Event = EventKey;
        }
    }
}
