using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;

namespace SolviVio.Common
{
	/// <summary>
	/// This class contains all of the information extracted from an m-files vault regarding which
	/// users have access to what in the system. 
	/// </summary>
	[Obsolete("This class will be removed.")]
	public class AccessCache
	{
		#region properties
		/// <summary>
		/// Cached permissions for Object Types
		/// </summary>
		public List<ObjectAccess> Objects { get; private set; }

		/// <summary>
		/// Cached permissions for Classes
		/// </summary>
		public List<ClassAccess> Classes { get; private set; }

		/// <summary>
		/// Cached Permissions for properties
		/// </summary>
		public List<PropertyAccess> Properties { get; private set; }

		/// <summary>
		/// Cached permissions for Named Access Control Lists
		/// </summary>
		public List<NamedACLAccess> NamedACLs { get; private set; }
		#endregion

		#region Construction
		/// <summary>
		/// Populates the cache based on the user/group IDs, object types, classes, property definitions and ACLs.
		/// </summary>
		/// <param name="users">The user IDs.</param>
		/// <param name="groups">The group IDs.</param>
		/// <param name="objTypes">The object types.</param>
		/// <param name="objectClasses">The object classes.</param>
		/// <param name="propertyDefs">The property definitions.</param>
		/// <param name="nacls">The ACLs.</param>
		public AccessCache(UserOrUserGroupIDs users, UserOrUserGroupIDs groups, ObjTypes objTypes,
			ObjectClasses objectClasses, PropertyDefs propertyDefs, NamedACLs nacls)
		{
			// The four lists start empty so the Populate methods can append to them; each holds at
			// most one entry per structure ID.
			Objects = new List<ObjectAccess>();
			Classes = new List<ClassAccess>();
			Properties = new List<PropertyAccess>();
			NamedACLs = new List<NamedACLAccess>();

			//populate the users
			this.PopulateObjectPermissions(objTypes, users);
			// Each Populate call scans its list for every type and ID pair, so building the cache
			// grows with types times IDs times cached entries.
			this.PopulateClassPermissions(objectClasses, users);
			this.PopulatePropertyPermissions(propertyDefs, users);
			this.PopulateNaclPermissions(nacls, users);

			//populate the groups
			this.PopulateObjectPermissions(objTypes, groups);
			// Groups go through the same methods as users, so an entry created for a user gains
			// the group entries through AddEntry rather than being created again.
			this.PopulateClassPermissions(objectClasses, groups);
			this.PopulatePropertyPermissions(propertyDefs, groups);
			this.PopulateNaclPermissions(nacls, groups);
		}

		/// <summary>
		/// Populates the cache based on the given server vault.
		/// Users the ValueLists, Users and PropertyDefs endpoints.
		/// </summary>
		/// <param name="serverVault">The vault from which to make the cache.</param>
		public AccessCache(Vault serverVault)
		{
			Objects = new List<ObjectAccess>();
			Classes = new List<ClassAccess>();
			Properties = new List<PropertyAccess>();
			NamedACLs = new List<NamedACLAccess>();

			UserOrUserGroupIDs userIDs = new UserOrUserGroupIDsClass();

			// Retrieve the users.
			UserAccounts userAccounts = serverVault.UserOperations.GetUserAccounts();
			// Passing -1 as the index appends each ID to the end of the collection.
			userAccounts.Cast<UserAccount>().ToList().ForEach( ua => userIDs.Add( -1, new UserOrUserGroupIDClass()
			{
				UserOrGroupID = ua.ID,
				UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUser
			}));

			UserOrUserGroupIDs groupIDs = new UserOrUserGroupIDsClass();

			UserGroups userGroups = serverVault.UserGroupOperations.GetUserGroups();
			// Group IDs are kept in their own collection so that users and groups are added to the
			// cache in separate passes.
			userGroups.Cast<UserGroup>().ToList().ForEach(ua => groupIDs.Add(-1, new UserOrUserGroupIDClass()
			{
				UserOrGroupID = ua.ID,
				UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup
			}));

			ObjTypes valueLists = serverVault.ValueListOperations.GetValueLists();
			ObjectClasses classes = serverVault.ClassOperations.GetAllObjectClasses();
			PropertyDefs propertyDefs = serverVault.PropertyDefOperations.GetPropertyDefs();
			NamedACLs nacls = serverVault.NamedACLOperations.GetNamedACLs();

			//populate the users
			this.PopulateObjectPermissions(valueLists, userIDs);
			this.PopulateClassPermissions(classes, userIDs);
			this.PopulatePropertyPermissions(propertyDefs, userIDs);
			this.PopulateNaclPermissions(nacls, userIDs);

			//populate the groups
			this.PopulateObjectPermissions(valueLists, groupIDs);
			this.PopulateClassPermissions(classes, groupIDs);
			this.PopulatePropertyPermissions(propertyDefs, groupIDs);
			this.PopulateNaclPermissions(nacls, groupIDs);
		}
		#endregion

		#region methods
		/// <summary>
		/// Populates the object permissions.
		/// </summary>
		/// <param name="objTypes">The object types.</param>
		/// <param name="ids">The user / group IDs</param>
		private void PopulateObjectPermissions(ObjTypes objTypes, UserOrUserGroupIDs ids)
		{
			// An empty type or ID collection adds nothing and leaves the list unchanged.
			foreach (ObjType objType in objTypes)
			{
				foreach (UserOrUserGroupID id in ids)
				{
					//is there already an object access for this struct ID?
					ObjectAccess existing = this.Objects.SingleOrDefault( x => x.StructureID == objType.ID );
					if (existing != null)
					{
						existing.AddEntry(id);
					}
					else
					{
						//no create a new one
						this.Objects.Add(
							new ObjectAccess(objType, id)
							);
					}
				}
			}
		}

		/// <summary>
		/// Populates the class permissions.
		/// </summary>
		/// <param name="classes">The object classes.</param>
		/// <param name="ids">The user / group IDs</param>
		private void PopulateClassPermissions(ObjectClasses classes, UserOrUserGroupIDs ids)
		{
			foreach (ObjectClass oc in classes)
			{
				foreach (UserOrUserGroupID id in ids)
				{
					//is an existing one there?
					ClassAccess existing = this.Classes.SingleOrDefault( x => x.StructureID == oc.ID );
					if (existing != null)
					{
						existing.AddEntry(id);
					}
					else
					{
						//create a new one
						this.Classes.Add(new ClassAccess(oc, id));
					}
				}
			}
		}

		/// <summary>
		/// populates the property permissions.
		/// </summary>
		/// <param name="propDefs">The property definitions</param>
		/// <param name="ids">The user / group IDs</param>
		private void PopulatePropertyPermissions(PropertyDefs propDefs, UserOrUserGroupIDs ids)
		{
			foreach (PropertyDef pd in propDefs)
			{
				foreach (UserOrUserGroupID id in ids)
				{
					//existing?
					PropertyAccess existing = this.Properties.SingleOrDefault( x => x.StructureID == pd.ID );
					if (existing != null)
					{
						existing.AddEntry(id);
					}
					else
					{
						//create new 
						this.Properties.Add(new PropertyAccess(pd, id));
					}
				}
			}
		}

		/// <summary>
		/// Populates the nacl permissions.
		/// </summary>
		/// <param name="nacls">The NACLs.</param>
		/// <param name="ids">The user / group IDs</param>
		private void PopulateNaclPermissions(NamedACLs nacls, UserOrUserGroupIDs ids)
		{
			foreach (NamedACL ncal in nacls)
			{
				foreach (UserOrUserGroupID id in ids)
				{
					//existing?
					NamedACLAccess existing = this.NamedACLs.SingleOrDefault(x => x.StructureID == ncal.ID);
					if (existing != null)
					{
						existing.AddEntry(id);
					}
					else
					{
						//create new 
						this.NamedACLs.Add(new NamedACLAccess(ncal, id));
					}
				}
			}
		}

		/// <summary>
		/// Gets the level of access for a specified structure ID.
		/// </summary>
		/// <param name="structureID">The structure ID.</param>
		/// <param name="acl">The input ACL.</param>
		/// <param name="userOrGroup">The user OR group.</param>
		/// <returns></returns>
		public Accessibility GetAccessibility(int structureID, AccessControlList acl, UserOrUserGroupID userOrGroup)
		{
			// This builds a new result from its arguments and never reads the cached lists.
			return new Accessibility(structureID, acl, userOrGroup);
		}
		#endregion
	}
}
