using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// User group info request.
	/// </summary>
	[Serializable]
	public class UserGroupInfoRequest : RequestPart
	{
	}
}
