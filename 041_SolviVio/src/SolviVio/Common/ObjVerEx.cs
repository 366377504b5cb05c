using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// An object version with its vault: loads the version's information and properties on
	/// first use and answers the common questions about them.
	/// </summary>
	public class ObjVerEx
	{
		private ObjectVersion info;
		private PropertyValues properties;
		private ObjectVersionPermissions permissions;

		/// <summary>
		/// The vault the object is in.
		/// </summary>
		public Vault Vault { get; }

		/// <summary>
		/// The object version. Version -1 means the latest version.
		/// </summary>
		public ObjVer ObjVer { get; private set; }

		/// <summary>
		/// True when a specific version (not the latest) is meant.
		/// </summary>
		public bool SpecificVersion { get; }

		#region Constructors
		/// <summary>
		/// The object version in the vault.
		/// </summary>
		public ObjVerEx(Vault vault, ObjVer objVer)
		{
			this.Vault = vault;
			this.ObjVer = objVer;
			this.SpecificVersion = objVer.Version != -1;
		}

		/// <summary>
		/// The version of an object in the vault; -1 for the latest.
		/// </summary>
		public ObjVerEx(Vault vault, int type, int id, int version)
			: this(vault, MakeObjVer(type, id, version))
		{
		}

		/// <summary>
		/// The latest version of the object.
		/// </summary>
		public ObjVerEx(Vault vault, ObjID objID)
			: this(vault, objID.Type, objID.ID, -1)
		{
		}

		/// <summary>
		/// The object version a lookup points at.
		/// </summary>
		public ObjVerEx(Vault vault, Lookup lookup)
			: this(vault, lookup.ObjectType, lookup.Item, lookup.Version)
		{
		}

		/// <summary>
		/// An object version whose information is already loaded.
		/// </summary>
		public ObjVerEx(Vault vault, ObjectVersion objectVersion)
			: this(vault, objectVersion.ObjVer)
		{
			this.info = objectVersion;
		}

		/// <summary>
		/// An object version whose information and properties are already loaded.
		/// </summary>
		public ObjVerEx(Vault vault, ObjectVersion objectVersion, PropertyValues properties)
			: this(vault, objectVersion)
		{
			this.properties = properties;
		}

		/// <summary>
		/// An object version whose information and properties are already loaded.
		/// </summary>
		public ObjVerEx(Vault vault, ObjectVersionAndProperties objectVersionAndProperties)
			: this(vault, objectVersionAndProperties.VersionData, objectVersionAndProperties.Properties)
		{
		}

		private static ObjVer MakeObjVer(int type, int id, int version)
		{
			var objVer = new ObjVer();
			objVer.SetIDs(type, id, version);
			return objVer;
		}
		#endregion Constructors

		#region Identity
		/// <summary> The object's ID. </summary>
		public ObjID ObjID => this.ObjVer.ObjID;

		/// <summary> The object type. </summary>
		public int Type => this.ObjVer.Type;

		/// <summary> The object's ID number. </summary>
		public int ID => this.ObjVer.ID;

		/// <summary> The version number; when the latest is meant, the latest version's, loaded on first read. </summary>
		public int Version => this.SpecificVersion ? this.ObjVer.Version : this.Info.ObjVer.Version;

		/// <summary> True when the information and properties are loaded. </summary>
		public bool IsLoaded => this.info != null && this.properties != null;

		/// <summary> A lookup to this object version. </summary>
		public Lookup ToLookup()
		{
			var lookup = new Lookup();
			lookup.ObjectType = this.Type;
			lookup.Item = this.ID;
			lookup.Version = this.SpecificVersion ? this.ObjVer.Version : -1;
			if (this.info != null)
				lookup.DisplayValue = this.info.Title;
			return lookup;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return this.info != null ? this.info.Title : this.ObjVer.ToString(true);
		}

		/// <summary>
		/// The title, or with <paramref name="parsable"/> the object version as "(type-id-version)".
		/// </summary>
		public string ToString(bool parsable)
		{
			return parsable ? this.ObjVer.ToString(true) : this.ToString();
		}
		#endregion Identity

		#region Loading
		/// <summary>
		/// Loads the information and properties unless they are loaded.
		/// </summary>
		public void EnsureLoaded()
		{
			if (!this.IsLoaded)
				this.Refresh();
		}

		/// <summary>
		/// Loads the information and properties again from the vault.
		/// </summary>
		public void Refresh()
		{
			var objVer = this.SpecificVersion ? this.ObjVer : this.Vault.ObjectOperations.GetLatestObjVer(this.ObjID, true, false);
			var loaded = this.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, true);
			this.info = loaded.VersionData;
			this.properties = loaded.Properties;
			this.permissions = null;
			if (this.SpecificVersion)
				this.ObjVer = loaded.ObjVer;
		}

		/// <summary>
		/// Loads every object of the collection that is not loaded, in one call per kind
		/// (specific and latest versions).
		/// </summary>
		public static void EnsureAllLoaded(IEnumerable<ObjVerEx> objVerExs, bool allowMissing = false)
		{
			Load(objVerExs.Where(o => !o.IsLoaded).ToList(), allowMissing);
		}

		/// <summary>
		/// Loads every object of the collection again.
		/// </summary>
		public static void RefreshAll(IEnumerable<ObjVerEx> objVerExs, bool allowMissing = false)
		{
			Load(objVerExs.ToList(), allowMissing);
		}

		private static void Load(List<ObjVerEx> toLoad, bool allowMissing)
		{
			foreach (var group in toLoad.GroupBy(o => new { o.Vault, o.SpecificVersion }))
			{
				var objVers = new ObjVersClass();
				foreach (var o in group)
					objVers.Add(-1, o.ObjVer);
				var loaded = group.Key.Vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, !group.Key.SpecificVersion, true, allowMissing, true);
				var byId = new Dictionary<Tuple<int, int>, ObjectVersionAndProperties>();
				foreach (ObjectVersionAndProperties ovap in loaded)
				{
					if (ovap != null)
						byId[Tuple.Create(ovap.ObjVer.Type, ovap.ObjVer.ID)] = ovap;
				}
				foreach (var o in group)
				{
					if (byId.TryGetValue(Tuple.Create(o.Type, o.ID), out var ovap))
					{
						o.info = ovap.VersionData;
						o.properties = ovap.Properties;
						o.permissions = null;
					}
				}
			}
		}

		/// <summary>
		/// Every version of the object, newest first.
		/// </summary>
		public IEnumerable<ObjVerEx> LoadFullHistory()
		{
			var history = this.Vault.ObjectOperations.GetHistory(this.ObjID);
			foreach (ObjectVersion version in history)
				yield return new ObjVerEx(this.Vault, version);
		}
		#endregion Loading

		#region Information
		/// <summary> The version's information. </summary>
		public ObjectVersion Info
		{
			get
			{
				if (this.info == null)
					this.EnsureLoaded();
				return this.info;
			}
		}

		/// <summary> The version's properties. </summary>
		public PropertyValues Properties
		{
			get
			{
				if (this.properties == null)
					this.EnsureLoaded();
				return this.properties;
			}
		}

		/// <summary> The version's permissions. </summary>
		public ObjectVersionPermissions Permissions
		{
			get
			{
				if (this.permissions == null)
					this.permissions = this.Vault.ObjectOperations.GetObjectPermissions(this.Info.ObjVer);
				return this.permissions;
			}
		}

		/// <summary> The title of the object. </summary>
		public string Title => this.Info.Title;

		/// <summary> The class of the object, or -1 when it has none. </summary>
		public int Class => this.GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);

		/// <summary> The workflow of the object, or -1 when it has none. </summary>
		public int Workflow => this.GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);

		/// <summary> The workflow state of the object, or -1 when it has none. </summary>
		public int State => this.GetLookupID((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);

		/// <summary> True when the object is of the object type. </summary>
		public bool IsType(int objectType) => this.Type == objectType;

		/// <summary> True when the object is a document template. </summary>
		public bool IsTemplate => this.GetBool((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate);

		/// <summary> True when the object is a record (its versions are not kept as documents). </summary>
		public bool IsRecord => this.Type == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument && this.Info.FilesCount == 0;

		/// <summary>
		/// The previous version of the object, or null for the first version.
		/// </summary>
		public ObjVerEx PreviousVersion
		{
			get
			{
				var version = this.Version;
				if (version <= 1)
					return null;
				return new ObjVerEx(this.Vault, this.Type, this.ID, version - 1);
			}
		}

		/// <summary>
		/// True when the user of the session may see the object.
		/// </summary>
		public bool CanCurrentUserRead(SessionInfo session)
		{
			return session.CheckObjectAccess(this.Permissions.AccessControlList, MFObjectAccess.MFObjectAccessRead);
		}
		#endregion Information

		#region Properties
		/// <summary>
		/// The property value, or null when the object has no value for the property.
		/// </summary>
		public PropertyValue GetProperty(int propertyDef)
		{
			var index = this.Properties.IndexOf(propertyDef);
			return index == -1 ? null : this.Properties[index];
		}

		/// <summary>
		/// The value of a built-in property, or null when the object has none.
		/// </summary>
		public PropertyValue GetProperty(MFBuiltInPropertyDef propertyDef)
		{
			return this.GetProperty((int)propertyDef);
		}

		/// <summary>
		/// True when the object has a value (possibly empty) for the property.
		/// </summary>
		public bool HasProperty(int propertyDef)
		{
			return this.GetProperty(propertyDef) != null;
		}

		/// <summary>
		/// Gets the property value; false when the object has none for the property.
		/// </summary>
		public bool TryGetProperty(int propertyDef, out PropertyValue propertyValue)
		{
			propertyValue = this.GetProperty(propertyDef);
			return propertyValue != null;
		}

		/// <summary>
		/// The objects this object refers to (from) and the objects that refer to it (to).
		/// </summary>
		public List<ObjVerEx> Relationships(MFRelationshipsMode mode)
		{
			var result = new List<ObjVerEx>();
			if ((mode & MFRelationshipsMode.MFRelationshipsModeFrom) != 0)
			{
				foreach (PropertyValue property in this.Properties)
				{
					if (property.Value.DataType != MFDataType.MFDatatypeLookup && property.Value.DataType != MFDataType.MFDatatypeMultiSelectLookup)
						continue;
					var definition = this.Vault.PropertyDefOperations.GetPropertyDef(property.PropertyDef);
					if (!definition.BasedOnValueList || !this.Vault.ObjectTypeOperations.GetObjectType(definition.ValueList).RealObjectType)
						continue;
					foreach (Lookup lookup in property.Value.GetValueAsLookups())
						result.Add(new ObjVerEx(this.Vault, lookup));
				}
			}
			if ((mode & MFRelationshipsMode.MFRelationshipsModeTo) != 0)
			{
				foreach (ObjectVersion other in this.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(new SearchConditions(), MFSearchFlags.MFSearchFlagNone, false))
				{
					var otherEx = new ObjVerEx(this.Vault, other);
					var refers = otherEx.Properties.Cast<PropertyValue>().Any(p =>
						(p.Value.DataType == MFDataType.MFDatatypeLookup || p.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
						&& p.Value.GetValueAsLookups().Cast<Lookup>().Any(l => l.ObjectType == this.Type && l.Item == this.ID));
					if (refers)
						result.Add(otherEx);
				}
			}
			return result;
		}

		/// <summary>
		/// True when the object has a non-empty value for the property.
		/// </summary>
		public bool HasValue(int propertyDef)
		{
			var property = this.GetProperty(propertyDef);
			return property != null && !property.Value.IsNULL();
		}

		/// <summary>
		/// The display text of the property, or empty.
		/// </summary>
		public string GetPropertyText(int propertyDef)
		{
			var property = this.GetProperty(propertyDef);
			return property == null ? "" : property.Value.DisplayValue;
		}

		private int GetLookupID(int propertyDef)
		{
			var property = this.GetProperty(propertyDef);
			if (property == null || property.Value.IsNULL())
				return -1;
			return property.Value.GetLookupID();
		}

		private bool GetBool(int propertyDef)
		{
			var property = this.GetProperty(propertyDef);
			return property != null && !property.Value.IsNULL() && true.Equals(property.Value.Value);
		}
		#endregion Properties
	}
}
