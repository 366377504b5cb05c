using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// User group data request.
	/// </summary>
	[Serializable]
	public class UserGroupDataRequest
	{
		/// <summary>
		/// Tells which user group info is requested.
		/// </summary>
		public UserGroupInfoRequest UserGroupInfo { get; } = new UserGroupInfoRequest();

		/// <summary>
		/// Tells which group member items are requested.
		/// </summary>
		public UserGroupMembersRequest Members { get; } = new UserGroupMembersRequest();

		/// <summary>
		/// Tells which group association properties items are requested.
		/// </summary>
		public GroupAssociationPropertiesRequest AssociationProperties { get; } = new GroupAssociationPropertiesRequest();

		/// <summary>
		/// Protected constructor to override constructor generation.
		/// </summary>
		protected internal UserGroupDataRequest()
		{
		}

	}
}
