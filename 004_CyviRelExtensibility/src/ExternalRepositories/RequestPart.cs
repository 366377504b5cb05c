using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Request part for reading information.
	/// </summary>
	[Serializable]
	public class RequestPart
	{
		/// <summary>
		/// The request part usage.
		/// </summary>
		public RequestPartUsage Usage { get; protected internal set; }
	}
}
