using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Association method for associating external user accounts to M-Files user accounts. For instance, associating users based on e-mail address.
	/// </summary>
	public abstract class UserAssociationMethod : System.MarshalByRefObject
	{
		/// <summary>
		/// Name defined for the association method. For example, "Email address".
		/// The name is shown in the UI of M-Files User Account Matching page.
		/// </summary>
		public abstract string Name { get; }
		
		/// <summary>
		/// Whether the association method is enabled or disabled, which is controlled by the user in the UI.
		/// </summary>
		/// <remarks>
		/// The connector should respect if the association method is disabled and don't try to perform matching based on that association method if requested.
		/// </remarks>
		public abstract bool Enabled { get; }
	}
}
