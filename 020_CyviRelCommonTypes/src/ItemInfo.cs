using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	/// Basic information about an item.
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType("CMF_ItemInfo")]
	public class ItemInfo
	{
		/// <summary>
		/// Identity of the item.
		/// </summary>
		[DataMember(Name = "objId")]
		[NativeMember(Name = "ObjID")]
		public ObjID ObjID { get; set; } = new ObjID();

		/// <summary>
		/// External repository identification.
		/// </summary>
		[DataMember]
		public ExtIdInfo ExtIdInfo { get; private set; } = new ExtIdInfo();

		/// <summary>
		/// Identifies what the item is, e.g. an item, an object, or an object version.
		/// See CMF_FLAG_* constants.
		/// </summary>
        [DataMember]
        [NativeMember(FieldName = "itemflags")]
        public ItemFlags ItemFlags { get; set; } = new ItemFlags() { IsNormal = true };

		/// <summary>
		/// Default constructor.
		/// </summary>
        public ItemInfo()
        {
        }

		/// <summary>
		/// Copy constructor. Reference members such as ObjID, ExtIdInfo and ItemFlags are shared
		/// with the source rather than cloned, so changing them through the copy changes the source
		/// too.
		/// </summary>
		public ItemInfo(ItemInfo itemInfo)
		{
            this.Name = itemInfo.Name;
			this.ObjID = itemInfo.ObjID;
            this.ExtIdInfo = itemInfo.ExtIdInfo;
            this.Guid = itemInfo.Guid;
            this.ItemFlags = itemInfo.ItemFlags;
			this.IconID = itemInfo.IconID;
		}

		/// <summary>Object name</summary>
		/// <remarks>You can supply a new name (for example in CreateObject) or query object name with this.</remarks>
		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// GUID of the item. Property definitions may in some circumstances
        /// be identified using only their guid.
		/// </summary>
		[DataMember]
		[NativeMember(Name = "Item")]
		public Guid Guid { get; set; }

		/// <summary>
		/// Icon id of the item.
		/// </summary>
		[DataMember(Name = "iconId")]
		[NativeMember(Name = "IconID")]
		public string IconID { get; set; }

		/// <summary>
		/// Two items are equal only when every serialized member matches. Name and IconID are
		/// compared as strings, so null and empty count as different.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == this)
				return true;

			var other = obj as ItemInfo;
			if (other == null)
				return false;

			if (!object.Equals(this.ExtIdInfo, other.ExtIdInfo))
				return false;

			if (this.Guid != other.Guid)
				return false;

			if (!object.Equals(this.ItemFlags, other.ItemFlags))
				return false;

			if (!object.Equals(this.Name, other.Name))
				return false;

			if (!object.Equals(this.ObjID, other.ObjID))
				return false;

			if (this.IconID != other.IconID)
				return false;

			return true;
		}

		/// <summary>
		/// Standard 17/23 multiply-and-add hash over the same members Equals compares. It assumes
		/// ExtIdInfo, ItemFlags and ObjID are non-null, which the initializers provide unless a
		/// caller sets them to null.
		/// </summary>
		public override int GetHashCode()
		{
			return (((((unchecked(17 * 23)
				+ this.ExtIdInfo.GetHashCode()) * 23
				+ this.Guid.GetHashCode()) * 23
				+ this.ItemFlags.GetHashCode()) * 23
				+ (null != this.Name ? this.Name.GetHashCode() : 0)) * 23
				+ this.ObjID.GetHashCode()) * 23
				+ (null != this.IconID ? this.IconID.GetHashCode() : 0);
		}
    }
}
