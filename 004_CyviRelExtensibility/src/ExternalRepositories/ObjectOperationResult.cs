using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object operations results.
	/// </summary>
	[Serializable]
	public class ObjectOperationResult
	{
		/// <summary>
		/// Constructs an object operation result.
		/// </summary>
		/// <param name="updatedObjectDetails">The object data of the updated object versions.</param>
		/// <param name="error">Error information if the operation failed.</param>
		public ObjectOperationResult(
			IEnumerable<UpdatedObjectVersionDataResponse> updatedObjectDetails,
			Exception error)
		{
			// The given sequence is wrapped in a new response collection. The property cannot be
			// reassigned from outside the class.
			this.ObjectVersionData = new UpdatedObjectVersionDataResponseCollection(updatedObjectDetails);
			// The error is stored as given and may be null. Nothing ties it to whether any version
			// data was supplied.
			this.Exception = error;
		}

		/// <summary>
		/// The updated object version data.
		/// </summary>
		public UpdatedObjectVersionDataResponseCollection ObjectVersionData { get; private set; }

		/// <summary>
		/// Error object (if the operation encountered an exception).
		/// </summary>
		public Exception Exception { get; private set; }
	}
}
