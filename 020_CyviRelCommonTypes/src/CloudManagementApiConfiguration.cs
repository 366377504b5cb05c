using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// This defines the cloud management APIs that are available.
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType("CMF_CloudManagementApiConfiguration")]
	public class CloudManagementApiConfiguration
	{
		/// <summary>
		/// GUID of the current API server.
		/// </summary>
		[DataMember(Name = "serverGuid")]
		[NativeMember(Name = "ServerGUID")]
		public string ServerGuid { get; set; }
	}
}
