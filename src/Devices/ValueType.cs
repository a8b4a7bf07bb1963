/*
 * Whether a HID value is absolute or relative, as lowercase JSON.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace talrivan.Devices
{
	public enum ValueType
	{
		[EnumMember(Value = "absolute")]
		absolute,
		[EnumMember(Value = "relative")]
		relative
	}
}
