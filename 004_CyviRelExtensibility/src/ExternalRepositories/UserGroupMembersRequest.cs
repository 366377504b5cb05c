using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// User group members request.
	/// </summary>
	[Serializable]
	public class UserGroupMembersRequest : RequestPart
	{
	}
}
