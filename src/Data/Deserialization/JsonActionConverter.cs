/*
 * Newtonsoft converter that loads an action object into a JObject, chooses the concrete
 * DTOActionBase subclass from its "action" string, then has the serializer populate that instance
 * from the same JObject. The hid-output action has two shapes, so its "value" token decides
 * between the single-value and array classes. Missing or unknown actions raise
 * JsonReaderException, and writing is refused.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talrivan.Data.DTOs.Actions;

namespace talrivan.Data.Deserialization
{
    public class JsonActionConverter : JsonConverter<DTOActionBase>
    {
        public override DTOActionBase ReadJson(JsonReader reader, Type objectType, DTOActionBase existingValue,
          bool hasExistingValue, JsonSerializer serializer)
        {
            JObject item = JObject.Load(reader);

            // Test for matching action property
            if (!item.ContainsKey("action"))
            {
                // Checked first because item["action"] would be null and the ToString below would
                // throw; ContainsKey is case-sensitive, so "Action" fails here.
                throw new JsonReaderException("Unable to deserialize DTO. Reason: No 'action' property provided. Check letter casing.");
            }

            // ToString on a string token gives the bare text, so the switch match is exact and
            // case-sensitive: "Request-Call-Lock" reaches the default branch.
            string actionValue = item["action"].ToString();
            DTOActionBase baseObj = null;

            switch (actionValue)
            {
                case DTOActionVELDAZOLock.ACTION_KEY:
                    baseObj = new DTOActionVELDAZOLock();
                    break;
                case DTOActionVELDAZORelease.ACTION_KEY:
                    baseObj = new DTOActionVELDAZORelease();
                    break;
                case DTOActionCallLock.ACTION_KEY:
                    baseObj = new DTOActionCallLock();
                    break;
                case DTOActionCallLockRelease.ACTION_KEY:
                    baseObj = new DTOActionCallLockRelease();
                    break;
                case HIDOutputBase.ACTION_KEY:
                    // A missing "value" makes item["value"] null; the resulting exception is
                    // caught and rethrown as the JsonReaderException below.
                    try
                    {
                        // Could be an array
                        if(int.TryParse(item["value"].ToString(), out int value))
                        {
                            // A token such as 5, or the string "5" since ToString drops the
                            // quotes, parses as an integer and selects the single-value class.
                            baseObj = new HIDOutputSingleValue();
                        }
                        else
                        {
                            // Parsed only to check the token is an integer array such as [1,2,3];
                            // the result is discarded and a failure lands in the catch.
                            JsonConvert.DeserializeObject<int[]>(item["value"].ToString());
                            baseObj = new HIDOutputArrayValue();
                        }
                    }
                    catch (Exception)
                    {
                        throw new JsonReaderException("Unable to deserialize DTO. Reason: hid-output has no appropriate 'value' property. Check letter casing.");
                    }
                    break;
                case DTOActionHIDSetFeature.ACTION_KEY:
                    baseObj = new DTOActionHIDSetFeature();
                    break;
                case DTOActionHIDGetFeature.ACTION_KEY:
                    baseObj = new DTOActionHIDGetFeature();
                    break;
                case DTOActionSetSoftphoneInfo.ACTION_KEY:
                    baseObj = new DTOActionSetSoftphoneInfo();
                    break;
                default:
                    // Any action string not listed above ends here, so a new action class needs
                    // its own case as well as its ACTION_KEY.
                    throw new JsonReaderException("Unable to deserialize DTO. Reason: Unknown action type. Ensure camelCase is used.");
            }

            // Populate the relevant action object
            serializer.Populate(item.CreateReader(), baseObj);

            return baseObj;
        }

        public override void WriteJson(JsonWriter writer, DTOActionBase value, JsonSerializer serializer)
        {
            throw new NotImplementedException("Action classes should not be serialized.");
        }
    }
}
