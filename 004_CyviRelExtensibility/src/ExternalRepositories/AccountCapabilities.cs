using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Account capabilities of a connector.
	/// </summary>
	[DataContract]
	[System.Serializable]
	public class AccountCapabilities
	{
		/// <summary>
		/// Describes whether the logged in account of any user can be used to fetch permissions.
		/// </summary>
		/// <remarks>
		/// True means that the connector can use the account configured in the connector
		/// to fetch all the permissions regardless of the identity of the user.
		/// </remarks>
		[DataMember]
		public bool AnyAccountCanFetchAllPermissions { get; set; }
	}
}
