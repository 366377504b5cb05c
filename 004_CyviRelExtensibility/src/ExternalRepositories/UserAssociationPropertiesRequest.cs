using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// User association properties request.
	/// </summary>
	[Serializable]
	public class UserAssociationPropertiesRequest : RequestPart
	{
	}
}
