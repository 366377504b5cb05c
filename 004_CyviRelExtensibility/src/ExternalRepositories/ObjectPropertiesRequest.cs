using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object properties request.
	/// </summary>
	[Serializable]
	public class ObjectPropertiesRequest : RequestPart
	{
		/// <summary>
		/// Returns the property IDs that have been mapped to the requested properties.
		/// </summary>
		public ReadOnlyCollection<string> MappedProperties { get; protected internal set; }

		/// <summary>
		/// Returns a list of the properties that have been requested.
		/// </summary>
		public ReadOnlyCollection<string> RequestedProperties { get; protected internal set; }

	}
}
