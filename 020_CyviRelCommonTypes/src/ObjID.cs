using CyviRel.Common.Types.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Identity of an object.
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType("CMF_ObjID")]
	public class ObjID : ItemID
	{
		#region Constructors and factories

		/// <summary>
		/// Creates a new ID to an object that resides in the vault.
		/// </summary>
		/// <param name="type">Object type.</param>
		/// <param name="id">Object ID.</param>
		/// <returns>The object ID.</returns>
		public static ObjID Managed(int type, int id)
		{
			// No repository ids are set, which is what marks the id as a vault object.
			return new ObjID()
			{
				Type = type,
				ID = id,
			};
		}

		/// <summary>
		/// Creates a new ID to an object that resides in an external repository.
		/// </summary>
		/// <param name="type">Object type.</param>
		/// <param name="externalRepositoryName">A name of the external repository, as configured in the server.</param>
		/// <param name="externalRepositoryObjectId">An external repository object ID.</param>
		/// <returns>The object ID.</returns>
		public static ObjID Unmanaged(int type, string externalRepositoryName, string externalRepositoryObjectId)
		{
			return new ObjID()
			{
				Type = type,
				RepositoryConnectionId = externalRepositoryName,
				RepositoryItemId = externalRepositoryObjectId,
			};
		}
		#endregion

		/// <summary>
		/// Object type. See the "Object Types" column on "Vault and Object Type Summary" report. 
		/// Common object types are:<br/>
		/// AVTYPE_ORG = 1,<br/>
		/// AVTYPE_GROUP = 2,<br/>
		/// AVTYPE_USER = 3,<br/>
		/// AVTYPE_CLASS = 0,<br/>
		/// AVTYPE_VALUELISTITEM = 10,<br/>
		/// AVTYPE_FILEFORMAT = 30,<br/>
		/// AVTYPE_OBJECTTYPE = 100,<br/>
		/// AVTYPE_DOCUMENTTYPE = 101,<br/>
		/// AVTYPE_DOCUMENT = 0,<br/>
		/// </summary>
		[DataMember(Name = "objType")]
		[NativeMember(Name = "ObjType")]
		public int Type { get; set; }

		/// <summary>
		/// The type check comes before the reference check, so a null argument returns false.
		/// Equality also needs the ItemID base fields to match.
		/// </summary>
		public override bool Equals(object obj)
		{
			var objId = obj as ObjID;
			if (objId == null)
				return false;
			
			if (ReferenceEquals(this, obj))
				return true;
			
			if (!base.Equals(obj))
				return false;

			if (this.Type != objId.Type)
				return false;

			return true;
		}

		/// <summary>
		/// Combines the base hash with Type, matching the fields Equals uses.
		/// </summary>
		public override int GetHashCode()
		{
			return base.GetHashCode() * 23 + this.Type.GetHashCode();
		}

		#region Implementation details

		public ObjID() { }

		/// <summary>
		/// A looser comparer than Equals. It compares Type and ID directly and treats null and
		/// empty repository ids as the same.
		/// </summary>
		private sealed class Comparer : IEqualityComparer<ObjID>
		{
			public bool Equals(ObjID x, ObjID y)
			{
				if (ReferenceEquals(x, y))
				{
					return true;
				}
				if (x == null && y != null || x != null && y == null)
				{
					return false;
				}
				return x.Type == y.Type
					&& x.ID == y.ID
					&& string.Equals(string.IsNullOrEmpty(x.RepositoryConnectionId) ? null : x.RepositoryConnectionId, string.IsNullOrEmpty(y.RepositoryConnectionId) ? null : y.RepositoryConnectionId)
					&& string.Equals(string.IsNullOrEmpty(x.RepositoryItemId) ? null : x.RepositoryItemId, string.IsNullOrEmpty(y.RepositoryItemId) ? null : y.RepositoryItemId);
			}

			public int GetHashCode(ObjID obj)
			{
				// Skips null and empty repository ids, matching how Equals treats them.
				int result = obj.Type.GetHashCode() + 127 * obj.ID.GetHashCode();
				if (!string.IsNullOrEmpty(obj.RepositoryConnectionId))
					result = result * 127 + obj.RepositoryConnectionId.GetHashCode();
				if (!string.IsNullOrEmpty(obj.RepositoryItemId))
					result = result * 127 + obj.RepositoryItemId.GetHashCode();
				return result;
			}
		}

		/// <summary>
		/// One shared comparer instance; it holds no state.
		/// </summary>
		public static IEqualityComparer<ObjID> EqualityComparer { get; } = new Comparer();
		#endregion
	}
}
