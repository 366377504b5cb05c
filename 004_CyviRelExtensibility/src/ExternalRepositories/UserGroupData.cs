using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// User group data.
    /// </summary>
	[Serializable]
	public class UserGroupData
	{
		/// <summary>
		/// Gets or sets the user group information.
		/// </summary>
		public UserGroupInfo UserGroupInfo { get; set; }
		/// <summary>
		/// Gets or sets the inherited group membership data.
		/// </summary>
		public UserGroupMembers Members { get; set; }
		/// <summary>
		/// Gets or sets the user group's association properties. These are used as keys to look up the user in the external repository.
		/// </summary>
		public SubjectAssociationPropertyCollection AssociationProperties { get; set; }
		/// <summary>
		/// Gets the identity of this user group.
		/// </summary>
		public UserGroupIdentity Identity { get; }

		/// <summary>
		/// Constructs a user group data instance with the given identity.
		/// </summary>
		/// <param name="identity">The identity to use.</param>
		public UserGroupData(UserGroupIdentity identity)
		{
			// Only the identity is fixed. UserGroupInfo, Members and AssociationProperties stay
			// null until set, and nothing checks that UserGroupInfo carries this same identity.
			this.Identity = identity;
		}
	}
}
