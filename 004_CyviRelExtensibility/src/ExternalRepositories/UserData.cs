using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// User data.
    /// </summary>
	[Serializable]
	public class UserData
	{
		/// <summary>
		/// Gets or sets the user information.
		/// </summary>
		public UserInfo UserInfo { get; set; }

		/// <summary>
		/// Gets or sets the user's group memberships.
		/// </summary>
		public UserMemberships Memberships { get; set; }

		/// <summary>
		/// Gets or sets the user's association properties. These are used as keys to look up the user in the external repository.
		/// </summary>
		public SubjectAssociationPropertyCollection AssociationProperties { get; set; }

		/// <summary>
		/// The identity of the user.
		/// </summary>
		public UserIdentity Identity { get; }

		/// <summary>
		/// Constructs user data with the given identity.
		/// </summary>
		/// <param name="identity">User identity.</param>
		public UserData(UserIdentity identity)
		{
			// Only the identity is set here. UserInfo, Memberships and AssociationProperties stay
			// null until assigned, so readers must handle null.
			this.Identity = identity;
		}
	}
}
