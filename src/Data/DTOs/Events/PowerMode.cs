/*
 * Power-state names whose EnumMember values give the lowercase strings a string enum converter
 * writes.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace talrivan.Data.DTOs.Events
{
	public enum PowerMode
	{
		[EnumMember(Value = "resume")]
		Resume,
		[EnumMember(Value = "statuschange")]
		StatusChange,
		[EnumMember(Value = "suspend")]
		Suspend
	}
}
