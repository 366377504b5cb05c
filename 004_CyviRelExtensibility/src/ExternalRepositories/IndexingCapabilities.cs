using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Information on connector's indexing capabilities.
	/// </summary>
	[DataContract]
	[System.Serializable]
	public class IndexingCapabilities
	{
		/// <summary>
		/// Supports providing information on the repository's own indexing.
		/// </summary>
		[DataMember]
		public bool SupportsIndexingInfo { get; set; }
	}
}
