/*
 * Pairs both directions: parsing inbound action JSON and producing JSON for outbound events.
 */
using talrivan.Data.DTOs.Actions;
using talrivan.Data.DTOs.Events;

namespace talrivan.Data
{
    public interface IDataHelper
    {
        DTOActionBase DeserializeAction(string json);
        string SerializeEvent(DTOEventBase eventForOutput);
    }
}
