using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Object permissions request.
	/// </summary>
	[Serializable]
	public class ObjectPermissionsRequest : PermissionsRequest
	{
	}
}
