using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Multiple location capabilities.
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum MultipleLocationCapabilities
	{
		/// <summary>
		/// No support for multiple locations.
		/// </summary>
		[EnumMember(Value = "No")]
		No = 0,

		/// <summary>
		/// Supports multiple locations.
		/// </summary>
		[EnumMember(Value = "Supported")]
		Supported = 1
	}
}
