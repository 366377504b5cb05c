using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// User data request.
    /// </summary>
	[Serializable]
	public class UserDataRequest
	{
		/// <summary>
		/// Tells which user info items are requested.
		/// </summary>
		public UserInfoRequest UserInfo { get; } = new UserInfoRequest();

		/// <summary>
		/// Tells which association properties items are requested.
		/// </summary>
		public UserAssociationPropertiesRequest AssociationProperties { get; } = new UserAssociationPropertiesRequest();

		/// <summary>
		/// Tells which user membership items are requested.
		/// </summary>
		public UserMembershipsRequest Memberships { get; } = new UserMembershipsRequest();

		/// <summary>
		/// Protected constructor to prevent instantiation.
		/// </summary>
		protected internal UserDataRequest()
		{
		}
	}
}
