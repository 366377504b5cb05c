using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Specifies additional information for service hosts upon their initialization.
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType("CMF_ServiceHostInitializationContext")]
	public class ServiceHostInitializationContext
	{
		/// <summary>
		/// Whether the intelligent metadata layer license is valid.
		/// </summary>
		[DataMember]
		public bool IntelligentMetadataLayerLicenseValid { get; set; }
	}
}
