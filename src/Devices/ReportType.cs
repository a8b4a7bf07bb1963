/*
 * HID report kinds; EnumMember strings are the names HIDUsage writes through StringEnumConverter.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace talrivan.Devices
{
    public enum ReportType
    {
		[EnumMember(Value= "input")]
		Input,
		[EnumMember(Value = "output")]
		Output,
		[EnumMember(Value = "feature")]
        Feature
    }
}
