using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object version information request.
	/// </summary>
	[Serializable]
	public class ObjectVersionInfoRequest : RequestPart
	{
		/// <summary>
		/// Object mapped types.
		/// </summary>
		public ReadOnlyCollection<string> MappedTypes { get; protected internal set; }
	}
}
