using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Carries information about object access.
	/// </summary>
	[Serializable]
	public class ObjectPermissions : Permissions
	{
		/// <summary>
		/// The edit permission of the object.
		/// </summary>
		public PermissionType Edit { get; set; }

		/// <summary>
		/// The delete permission of the object.
		/// </summary>
		public PermissionType Delete { get; set; }

		/// <summary>
		/// The permission to change permissions (this permission).
		/// </summary>
		public PermissionType ChangePermissions { get; set; }

		/// <summary>
		/// Sets all the object's permissions to the given state.
		/// </summary>
		/// <param name="permissions">The state of all the permissions.</param>
		public override void SetAllPermissions(PermissionType permissions)
		{
			// See and Read come from the base class. Any permission added to this class must also
			// be set here, or it keeps its earlier value when all permissions are set.
			this.See = permissions;
			this.Read = permissions;
			this.Edit = permissions;
			this.Delete = permissions;
			this.ChangePermissions = permissions;
		}

		/// <summary>
		/// Constructs the permission for the given subject.
		/// </summary>
		/// <param name="subject">The subject.</param>
		public ObjectPermissions(Subject subject)
			: base(subject)
        {
        }
    }

	/// <summary>
	/// Collection of <see cref="ObjectPermissions" />.
	/// </summary>
	[Serializable]
	public class ObjectPermissionsCollection : Collection<ObjectPermissions>
	{
		/// <summary>
		/// Constructs an empty collection.
		/// </summary>
		public ObjectPermissionsCollection()
		{ }

		/// <summary>
		/// Constructs a collection from a source.
		/// </summary>
		/// <param name="permissions">The collection of permissions to copy.</param>
		public ObjectPermissionsCollection(System.Collections.Generic.IList<ObjectPermissions> permissions)
			: base(permissions)
		{ }
	}
}
