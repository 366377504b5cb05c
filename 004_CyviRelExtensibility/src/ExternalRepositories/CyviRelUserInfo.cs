using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// A structure to manage information about M-Files user that currently is logged-in.
	/// </summary>
	/// <remarks>
	/// <para>Connectors may use this information to limit the data that is returned from the external system based on the M-Files user.</para>
	/// </remarks>
	[Serializable]
	public class CyviRelUserInfo
	{
		/// <summary>
		/// Type of the M-Files user that has performed the operation.
		/// </summary>
		public MFilesUserType UserType { get; }

		/// <summary>
		/// Id of the M-Files user.
		/// </summary>
		public int UserId { get; }

		/// <summary>
		/// Only the framework can create this; the values are fixed after construction.
		/// </summary>
		protected internal CyviRelUserInfo( MFilesUserType userType, int userId )
		{
			this.UserType = userType;
			this.UserId = userId;
		}
	}
}
