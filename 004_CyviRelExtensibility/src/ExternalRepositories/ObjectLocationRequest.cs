using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Request for the object location in the external repository.
	/// </summary>
	[Serializable]
	public class ObjectLocationRequest : RequestPart
	{
		/// <summary>
		/// Constructs a request.
		/// </summary>
		public ObjectLocationRequest(){}
	}
}
