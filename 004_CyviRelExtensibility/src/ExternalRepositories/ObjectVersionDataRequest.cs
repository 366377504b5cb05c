using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object version data request class.
	/// </summary>
	[Serializable]
	public class ObjectVersionDataRequest
	{
		/// <summary>
		/// Object version information request.
		/// </summary>
		public ObjectVersionInfoRequest ObjectVersionInfo { get; } = new ObjectVersionInfoRequest();

		/// <summary>
		/// Object location request.
		/// </summary>
		public ObjectLocationRequest Location { get; } = new ObjectLocationRequest();

		/// <summary>
		/// Object properties request.
		/// </summary>
		public ObjectPropertiesRequest Properties { get; } = new ObjectPropertiesRequest();

		/// <summary>
		/// Object permissions request.
		/// </summary>
		public ObjectPermissionsRequest Permissions { get; } = new ObjectPermissionsRequest();

		/// <summary>
		/// Object indexing information request.
		/// </summary>
		public IndexingInfoRequest IndexingInfo { get; } = new IndexingInfoRequest();

		/// <summary>
		/// Protected constructor to prevent instantiation.
		/// </summary>
		protected internal ObjectVersionDataRequest()
		{
		}
	}
}
