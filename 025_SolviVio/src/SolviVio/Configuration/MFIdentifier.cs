using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using SolviVio.Configuration.Resources;
using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.Configuration
{
	[Serializable]
	[DataContract(Namespace = "", Name = "MetadataIdentity")]
	[JsonConverter(typeof(MFIdentifierJsonConverter))]
	public class MFIdentifier : IEquatable<MFIdentifier> {

		#region Constants

		/// <summary>
		/// The list of builtin Document classes known by the framework.
		/// </summary>
		public static readonly int[] BuiltInDocumentClass = ((MFBuiltInDocumentClass[])Enum.GetValues(typeof(MFBuiltInDocumentClass))).Cast<MFBuiltInDocumentClass>().Select(enumVal => (int)enumVal).ToArray();

		/// <summary>
		/// The list of builtin properties known by the framework.
		/// </summary>
		public static readonly int[] BuiltInProperties = ((MFBuiltInPropertyDef[])Enum.GetValues(typeof(MFBuiltInPropertyDef))).Cast<MFBuiltInPropertyDef>().Select(enumVal => (int)enumVal).ToArray();

        /// <summary>
		/// The list of builtin object classes known by the framework.
		/// </summary>
		public static readonly int[] BuiltInObjectClasses = ((MFBuiltInObjectClass[])Enum.GetValues(typeof(MFBuiltInObjectClass))).Cast<MFBuiltInObjectClass>().Select(enumVal => (int)enumVal).ToArray();

		/// <summary>
		/// The list of builtin object types known by the framework.
		/// </summary>
		public static readonly int[] BuiltInObjTypes = ((MFBuiltInObjectType[])Enum.GetValues(typeof(MFBuiltInObjectType))).Cast<MFBuiltInObjectType>().Select(enumVal => (int)enumVal).ToArray();

		/// <summary>
		/// The list of builtin value lists known by the framework.
		/// </summary>
		public static readonly int[] BuiltInValueLists = ((MFBuiltInValueList[])Enum.GetValues(typeof(MFBuiltInValueList))).Cast<MFBuiltInValueList>().Select(enumVal => (int)enumVal).ToArray();

		/// <summary>
		/// The list of builtin user groups known by the framework.
		/// </summary>
		public static readonly int[] BuiltInUserGroups = ((MFBuiltInUserGroup[])Enum.GetValues(typeof(MFBuiltInUserGroup))).Cast<MFBuiltInUserGroup>().Select(enumVal => (int)enumVal).ToArray();

		/// <summary>
		/// The list of builtin views known by the framework.
		/// </summary>
		public static int[] BuiltInViews = ((MFBuiltInView[])Enum.GetValues(typeof(MFBuiltInView))).Cast<MFBuiltInView>().Select(enumVal => (int)enumVal).ToArray();

		#endregion

		#region Private RequestID
		[IgnoreDataMember]
		private int originalID;
		[IgnoreDataMember]
		private bool resolvedOnce;
		#endregion

		#region Public Properties

		// the alias of a metadata item
        [IgnoreDataMember] private string @alias = "";
        public string Alias {
			get { 
                return @alias; 
            }
            set {
                @alias = value ?? "";
                // Changing the alias clears the resolved ID and the resolved flag, so the next
                // Resolve goes back to the vault.
                ID = UnresolvedID;
                resolvedOnce = false;
            }
        }
 
		// the numeric ID of a vault element item
		public int ID {
			get;
			set;
		}

		// the GUID of a metadata item
		[IgnoreDataMember]
		[Obsolete("Use Guid")]
		public string GUID {
			get {
				return this.Guid;
			}
		}

        [IgnoreDataMember] 
		public string Guid {
			get {
				// Must start and end with braces { }
				return (IsGuid) ? Alias : "";
			}
			set {
				if(IsValidGuid(value) == false)
				{
					throw new ApplicationException(string.Format(TextResources.MFIdentifierExceptionIsNotValidGuid, value));
				}
				Alias = value;
			}
		}

		// the numeric list ID of a vault element
		[IgnoreDataMember]
		public int ValueList { get; set; }

		// the ObjID (value list and ID) of a vault element
		[IgnoreDataMember]
		public ObjID ObjID {
			get {
				ObjID objid = new ObjIDClass();
				objid.Type = this.ValueList;
				objid.ID = this.ID;
				return objid;
			}
			set {
				
				// can't work with a null ObjID reference
				if (value == null)
				{
					// A null ObjID clears the ID and value list and marks the identifier unset.
					// The alias is left as it was.
					ID = UnresolvedID;
					ValueList = -1;
					SetAs = SetAsType.Unset;
					return;
				}

				// set the properties
				ValueList = value.Type;
				ID = value.ID;
				// originalID is kept too, so equality and UnsafeID still work while unresolved.
				originalID = value.ID;
				SetAs = SetAsType.ObjID;

			}
		}

		#endregion

		#region IEquatable<MFIdentifier> Members

		/// <summary>
		/// Two resolved identifiers match on type and resolved ID. Otherwise they match on a shared
		/// non-empty alias or a shared original ID. A null argument is not handled here.
		/// </summary>
		public bool Equals(MFIdentifier other) {

			// if both are resolved use resolved values
			if (this.IsResolved && other.IsResolved) {

				if (this.type == other.type && this.ID == other.ID) {
					return true;
				} else {
					return false;
				}

			}

			// check alias and original ID
			if (this.alias.Length > 0 && this.alias == other.alias)
				return true;
			if (this.originalID != UnresolvedID && this.originalID == other.originalID)
				return true;

			// not a match
			return false;
		}
		#endregion

		#region overrides

		public override bool Equals(object obj) {

			// deal with nulls
			if (obj == null)
				return false;

			// just cast it to the right type
			MFIdentifier otherIdentifier = obj as MFIdentifier;
			if (otherIdentifier == null)
				return false;

			// pass the cast to the type specific method
			return this.Equals(otherIdentifier);

		}

		/// <summary>
		/// Equals matches resolved identifiers on their ID and others on a shared alias or original
		/// ID, so one given by alias can equal one given by number: no single field can feed the
		/// hash, every identifier hashes alike and Equals decides.
		/// </summary>
		public override int GetHashCode() {
			return 0;
		}

		#endregion

		#region Properties
		[IgnoreDataMember]
		public bool IsEmpty {
			get {
				return ((originalID == UnresolvedID) && this.alias.Length == 0);
			}
		}

		/// <summary>
		/// True only if an ID has been set and the alias has been resolved
		/// </summary>
		[IgnoreDataMember]
		public bool IsResolved {
			get { 
				return (ID != UnresolvedID) && resolvedOnce;
			}
		}

        [IgnoreDataMember]
		public bool IsGuid {
			get {
				return IsValidGuid(@alias);
			}
		}

		[IgnoreDataMember]
		public bool IsObjVer
		{
			get
			{
				return IsObjVerString(alias);
			}
		}

		[IgnoreDataMember]
		public bool IsObjID
		{
			get
			{
				return IsObjIDString(alias);
			}
		}

		[IgnoreDataMember]
		public bool IsIDAvailable
		{
			get
			{
				return this.UnsafeID != null;
			}
		}

		[IgnoreDataMember]
		public int? UnsafeID
		{
			get
			{
				// The first ID available wins: the resolved ID, then an ID given directly, then
				// the ObjID part. Null means nothing numeric is known yet.
				if (Resolved)
				{
					return ID;
				}

				if (SetAs == SetAsType.ID
					&& originalID != UnresolvedID)
				{
					return originalID;
				}

				if (SetAs == SetAsType.ObjID
					&& ObjID.ID != UnresolvedID)
				{
					return ObjID.ID;
				}

				return null;
			}
		}

		/// <summary>
		/// Json.NET serialises either the alias or the ID, never both. An identifier that has an
		/// alias writes only the alias.
		/// </summary>
		public bool ShouldSerializeAlias() {
            return Alias.Length > 0;
		}

		public bool ShouldSerializeID() {
			return Alias.Length == 0;
		}

		public bool SetAsID() {
			return SetAs == SetAsType.ID;
		}
		
		#endregion

		#region Legacy Properties
		[IgnoreDataMember]
		public bool Resolved
		{
			get
			{
				return this.IsResolved;
			}
		}

		public bool Empty
		{
			get
			{
				return this.IsEmpty;
			}
		}
		#endregion

		// private properties
		protected Type type;
		protected int UnresolvedID {
			get {
				// Named ACLs use -1000 as the "no ID" marker while every other type uses -1, so
				// this value depends on the type set by Resolve. An identifier built before its
				// type is known stores -1, and that same -1 is read as a real ID once the type
				// becomes NamedACL.
				return type == typeof(NamedACL) ? -1000 : -1;
			}
		}

		/// <summary>
		/// Protected enum to record the way that this object was initialised 
		/// </summary>
		protected enum SetAsType {
			/// <summary>
			/// The default 'Unset' value
			/// </summary>
			Unset,
			/// <summary>
			/// Set using an arbitrary reference to the item (a name or an alias)
			/// </summary>
			Alias,
			/// <summary>
			/// The item has been set using the application-specific ID of the item in its vault
			/// </summary>
			ID,
			/// <summary>
			/// The item has been set using the GUID
			/// </summary>
			Guid,
			/// <summary>
			/// The item has been set using the ObjID, which is the ValueList/TypeID combination
			/// </summary>
			ObjID
		}
		protected SetAsType SetAs;

		// private method to resolve a database item against a vault
		protected bool _Resolve(Vault vault) {

			try {

				// methods for defined value
				if (this.type == typeof(View)) {
					if (IsGuid) {
						ID = vault.ViewOperations.GetViewIDByGUID(Guid);
					} else {
						try {
							ID = vault.ViewOperations.GetView(originalID).ID;
						}
						catch (Exception) {

							// Not found, or is a managed view (-102)
							foreach (View v in vault.ViewOperations.GetViewsAdmin(true, -102))
							{
								if (v.ID == originalID) {
									ID = originalID;
									break;
								}
							}

						}
						// A view found neither by direct lookup nor among the managed views leaves
						// ID unequal to originalID, which is mapped to the unresolved marker here.
						if(ID != originalID) { ID = UnresolvedID; }
					}

                } else if (type == typeof(ClassGroup)) {
					if(IsGuid) {
						ID = vault.ClassGroupOperations.GetClassGroupIDByGUID(Guid);
					} else {
						ID = vault.ClassGroupOperations.GetClassGroup(0, this.originalID).ID;
					}
					ValueList = (int)MFBuiltInValueList.MFBuiltInValueListClassGroups;

                } else if (type == typeof(UserGroup)) {
					if(IsGuid) {
						ID = vault.UserGroupOperations.GetUserGroupIDByGUID(Guid);
					}else if(SetAs == SetAsType.ObjID) {
						ID = vault.UserGroupOperations.GetUserGroupAdmin(ObjID.ID).UserGroup.ID;
					} else if (Alias.Length > 0) {
						ID = vault.UserGroupOperations.GetUserGroupIDByAlias(Alias);
					} else {
						ID = vault.UserGroupOperations.GetUserGroupAdmin(this.originalID).UserGroup.ID;
					}
					ValueList = (int)MFBuiltInValueList.MFBuiltInValueListUserGroups;

				} else if (type == typeof(UserAccount)) {
					if (IsGuid) {
						ID = vault.UserOperations.GetUserIDByGUID(Guid);
					} else if (SetAs==SetAsType.ObjID && ObjID.ID > 0) {
						ID = vault.UserOperations.GetUserAccount(ObjID.ID).ID;
					} else if (IsObjID) {
						// A "type/id" string is parsed into ValueList and ID. A zero or negative
						// ID is kept without a vault call.
						ObjID = ParseObjIDString(alias);
						ID = ObjID.ID > 0 ? vault.UserOperations.GetUserAccount(ObjID.ID).ID : ObjID.ID;
					} else {
						ID = vault.ValueListItemOperations.GetValueListItemByIDEx((int)MFBuiltInValueList.MFBuiltInValueListUsers, ObjID.ID, false).ID;
					}
					ValueList = (int)MFBuiltInValueList.MFBuiltInValueListUsers;

				} else if (type == typeof(ValueListItem) || type == typeof(ObjID)) {

					if (IsGuid) {
						ObjID = vault.ObjectOperations.GetObjIDByGUID(Guid);
					} else if (SetAs==SetAsType.ObjID && !IsObjID) {
						ID = vault.ValueListItemOperations.GetValueListItemByIDEx(ValueList, ObjID.ID, false).ID;
					} else if (IsObjID) {
						// The value list is captured before parsing overwrites it. If a list was
						// fixed by the caller and the string names a different one, the item is
						// left unresolved.
						var originalValueList = ValueList;
						ObjID = ParseObjIDString(alias);
						
						// Override.
						if (originalValueList != -1)
						{
							if(ObjID.Type != originalValueList)
							{
								// The value list is fixed and the object type in the ObjID is different.
								ID = UnresolvedID;
							}
							else
							{
								ID = vault.ValueListItemOperations.GetValueListItemByIDEx(ObjID.Type, ObjID.ID, false).ID;
							}

						}

                    } else if (ValueList != -1) {
						ID = vault.ValueListItemOperations.GetValueListItemByIDEx(ValueList, this.originalID, false).ID;
					} else {
						throw new InvalidOperationException(TextResources.MFIdentifierExceptionValueListNotSet);
					}



				}

                // explicit resolution (cheaper, because the GetItemID... calls all call GetObjectType*Names at the back-end)
				else if (Alias.Length == 0 && originalID != UnresolvedID) {

					if (type == typeof(PropertyDef)) {
                        ID = (BuiltInProperties.Contains(originalID)) ? originalID : vault.PropertyDefOperations.GetPropertyDef(originalID).ID;
					}

	                if (type == typeof(ObjType)) {
		                ID = BuiltInObjTypes.Contains(originalID) ? originalID : vault.ObjectTypeOperations.GetObjectType(originalID).ID;
	                }

	                if (type == typeof(ObjectClass)) {
		                ID = BuiltInObjectClasses.Contains(originalID) ? originalID : vault.ClassOperations.GetObjectClass(originalID).ID;
	                }

	                if (type == typeof(Workflow)) {
						ID = vault.WorkflowOperations.GetWorkflowForClient(originalID, false).ID;
                        ValueList = (int)MFBuiltInValueList.MFBuiltInValueListWorkflows;
                    }

					if (type == typeof(State)) {
						ID = vault.ValueListItemOperations.GetValueListItemByIDEx((int)MFBuiltInValueList.MFBuiltInValueListStates, originalID, false).ID;
						ValueList = (int)MFBuiltInValueList.MFBuiltInValueListStates;
					}

					if (type == typeof(NamedACL)) {
						ID = vault.NamedACLOperations.GetNamedACL(originalID).ID;
					}

					if (type == typeof(StateTransition)) {
						ID = vault.ValueListItemOperations.GetValueListItemByIDEx((int)MFBuiltInValueList.MFBuiltInValueListStateTransitions, originalID, false).ID;
						ValueList = (int)MFBuiltInValueList.MFBuiltInValueListStateTransitions;
					}

				}

                // resolution via GetID...ByAlias
                else {
					// Returning false means this type needs an alias lookup. Resolve then calls
					// ResolveID and marks the item resolved itself.
					return false;
				}

			} catch (Exception) {
				ID = UnresolvedID;
			}

			// This is reached even after the catch above, so a failed lookup still counts as
			// resolved once. IsResolved then stays false only because ID holds the unresolved
			// marker.
			resolvedOnce = true;
			return true;

		}

		/// <summary>
		/// Try and resolve an item against a vault
		/// </summary>
		/// <param name="valueList">The type of the item being resolved</param>
		/// <param name="forceRefresh">If set to true will always use the vault, otherwise will use cached value</param>
		public MFIdentifier Resolve(Vault vault, Type targetType, int valueList, bool forceRefresh = false) {
			// The value list must be set before resolving, because the value list item branch of
			// _Resolve reads it.
			this.ValueList = valueList;
			return Resolve(vault, targetType, forceRefresh);
		}

		/// <summary>
		/// Try and resolve an item against a vault
		/// </summary>
		/// <param name="vault">The vault against which to resolve</param>
		/// <param name="forceRefresh">If set to true will always use the vault, otherwise will use cached value</param>
		/// <exception cref="System.Exception">Multiple instances with same Alias exist</exception>
		/// <returns></returns>
		public MFIdentifier Resolve(Vault vault, Type targetType, bool forceRefresh = false) {

			// if we have already resolved it then return that value
			if(!forceRefresh && this.Resolved) {
                return this;
            }

            // is this the first time we've resolved?
            bool firstTimeForNamedACL = targetType == typeof(NamedACL)
                                        && this.type == default(Type)
                                        && this.SetAs != SetAsType.ID
                                        && this.originalID == this.UnresolvedID;
            // The type must be set before _Resolve runs, because _Resolve branches on it and
            // UnresolvedID depends on it.
            this.type = targetType;
            if (firstTimeForNamedACL) {
                // The first NamedACL resolution of an identifier not set by ID resets both IDs
                // from -1 to -1000, so they match the NamedACL marker and are not taken as real
                // IDs.
                this.originalID = this.ID = this.UnresolvedID;
            }

			// explicit resolution (cheaper, because the GetItemID... calls all call GetObjectType*Names at the back-end)
			try {
                if (_Resolve(vault)) {
                    return this;
                }

				// resolution via GetID...ByAlias

				if (Alias.Trim().Length > 0) {
					ID = ResolveID(vault, type, Alias);
				}

                resolvedOnce = true;
            } catch (Exception ex) {

                // The vault reports an alias shared by several items with this error code in the
                // message; it is rethrown with the type and alias so the duplicate can be found.
                // Any other failure is rethrown unchanged.
                if (ex.Message.Contains("(0x800408F3)")) {
                    throw new ApplicationException(string.Format(TextResources.MFIdentifierExceptionMultipleInstances, targetType.ToString(), Alias), ex);
                } else {
                    throw;
                }

            }

            return this;

		}

		// resolve the type - this element will be NULL if it hasn't been explicitly Resolved
		public Type ResolvedType {
			get { 
				return IsResolved ? type : null;
			}
		}
		public Type GetUnresolvedType() {
			return type;
		}

		// MFIdentifier Constructors
		public MFIdentifier() {
			this.alias = "";
			this.ID = UnresolvedID;
			this.originalID = UnresolvedID;
			this.resolvedOnce = false;
			this.SetAs = SetAsType.Unset;
			this.ValueList = -1;
		}

		// construct from an arbitrary object
		// if it contains an ID property, initialises with that
		// otherwise initialises with its ToString() value
		public MFIdentifier(Object source) {
			this.Set(source);
		}

		// initialise with just an int (the ID)
		public MFIdentifier(int id) {
			this.alias = "";
			this.ID = id;
			this.originalID = id;
			this.resolvedOnce = false;
			this.SetAs = SetAsType.ID;
		}

		public MFIdentifier(string str) {
			this.SetStr(str);
		}

        public MFIdentifier(ObjID objID) {
            this.Set(objID);
        }


		// construct an ID type to be an int (i.e. implicit cast from MFIdentifier to int)
		public static implicit operator int(MFIdentifier identifier) {
			// Converting to int throws when the ID is the unresolved marker, so an identifier must
			// be resolved, or set by number, first. The message names the type if it is known and
			// the way the identifier was set.
			if (identifier.ID == identifier.UnresolvedID) {
				// this can be thrown owing to the incorrect order of instantiating stuffs.
				// show more information when this happens.
				if(identifier.type != null) {
					if(identifier.SetAs == MFIdentifier.SetAsType.Guid) {
						throw new ApplicationException( string.Format(TextResources.MFIdentifierExceptionNotFoundGuidWithType, (string)identifier, identifier.type.ToString()));
					} else if(identifier.SetAs == MFIdentifier.SetAsType.ID) {
						throw new ApplicationException( string.Format(TextResources.MFIdentifierExceptionNotFoundIDWithType, identifier.originalID, identifier.type.ToString()));
					} else {
						throw new ApplicationException( string.Format(TextResources.MFIdentifierExceptionNotFoundAliasWithType, (string)identifier, identifier.type.ToString()));
					}
				}
				// generic implementation
				if(identifier.SetAs == MFIdentifier.SetAsType.Guid) {
					throw new ApplicationException( string.Format(TextResources.MFIdentifierExceptionNotFoundGuid, (string)identifier));
				} else if(identifier.SetAs == MFIdentifier.SetAsType.ID) {
					throw new ApplicationException( string.Format(TextResources.MFIdentifierExceptionNotFoundID, identifier.originalID));
				} else {
					throw new ApplicationException( string.Format(TextResources.MFIdentifierExceptionNotFoundAlias, (string)identifier));
				}
			}
			return identifier.ID;
		}

		// construct a string type to be a string
		// over-ride allows more human-readable

		public static explicit operator string(MFIdentifier identifier) {
			// The display order is the alias, then the original ID, then the resolved ID. An
			// identifier with nothing set gives an empty string.
			if(identifier == null) {
				return "";
			} else if(identifier.Alias?.Length > 0) {
				return identifier.Alias;
			} else if(identifier.originalID != identifier.UnresolvedID) {
				return identifier.originalID.ToString();
			} else if(identifier.ID == identifier.UnresolvedID) {
				return identifier.Alias;
			} else {
				return identifier.ID.ToString();
			}
		}

		// implicit casts from various types to MFIdentifier
		public static implicit operator MFIdentifier(MFBuiltInObjectType objType) {
			return new MFIdentifier((int)objType) { type = typeof(ObjType) };
		}

		public static implicit operator MFIdentifier(MFBuiltInObjectClass objClass) {
			return new MFIdentifier((int)objClass) {type = typeof(ObjectClass)};
		}

		public static implicit operator MFIdentifier(MFBuiltInDocumentClass docClass) {
			return new MFIdentifier((int)docClass) { type = typeof(ObjectClass) };
		}

		public static implicit operator MFIdentifier(MFBuiltInPropertyDef propDef) {
			return new MFIdentifier((int)propDef) {type = typeof(PropertyDef)};
		}

		public static implicit operator MFIdentifier(MFBuiltInUserGroup userGroup) {
			return new MFIdentifier((int)userGroup) { type = typeof(UserGroup) };
		}

        public static implicit operator MFIdentifier(MFBuiltInValueList valueList) {
            // Built-in value lists are resolved as object types.
            return new MFIdentifier((int)valueList) {  type = typeof(ObjType) };
        }

        public static implicit operator MFIdentifier(MFBuiltInView view) {
            return new MFIdentifier((int)view) { type = typeof(View) };
        }

		// set the value of an existing MFIdentifier
		public MFIdentifier Set(object anyObject) {

			// null is a special case
			if (anyObject == null) {
				this.Alias = "";
				this.originalID = this.UnresolvedID;
				this.SetAs = SetAsType.Unset;
				return this;
			}

			// cast it to an MFIdentifier, which will trigger a set from the .ToString() property
			MFIdentifier otherIdentifier = anyObject as MFIdentifier;
			// Copying from another identifier takes every field except the type, which stays as it
			// was on this instance.
			if (otherIdentifier != null) {

				// just copy the values
				this.alias = otherIdentifier.alias;
				this.ID = otherIdentifier.ID;
				this.originalID = otherIdentifier.originalID;
				this.resolvedOnce = otherIdentifier.resolvedOnce;
				this.SetAs = otherIdentifier.SetAs;
				this.ValueList = otherIdentifier.ValueList;

			} else if (anyObject is string) {

				// we have a string reference, which may be numeric
				SetStr((string)anyObject);

			} else if (anyObject is int) {

				// interpret ints as IDs
				SetInt((int)anyObject);

			} else if (anyObject is long) {

				// we have a long, but interpret it as an int
				SetInt((int)((long)anyObject));

			} else if (anyObject.GetType().IsEnum) {

				// enums are treated as ints (note: enum types may not be ints...)
				SetInt((int)anyObject);

			} else if (anyObject is ObjID) {
				ObjID = (ObjID)anyObject;
			} else {
				// Any other object is set from its text, as given by ToString.
				SetStr(anyObject.ToString());
			}
			return this;
		}

		internal void SetStr(string value) {
			int idValue;
			// A numeric string becomes an ID, so "42" and 42 give the same identifier.
			if (int.TryParse(value, out idValue)) {
				this.SetInt(idValue);
			} else {
				this.Alias = value;
				if (IsObjIDString(value))
				{
					// A "type/id" string keeps its text as the alias and also fills ValueList and
					// ID through the ObjID setter.
					ObjID = ParseObjIDString(value);
				}
				else if(IsValidGuid(value))
				{
					SetAs = SetAsType.Guid;
					originalID = UnresolvedID;
					ValueList = -1;
				}
				else
				{
					SetAs = SetAsType.Alias;
					originalID = UnresolvedID;
					ValueList = -1;
				}
			}
			return;
		}

		internal void SetInt(int value) {
			this.alias = "";
			this.ID = value;
			this.originalID = value;
			this.resolvedOnce = false;
			this.SetAs = SetAsType.ID;
			this.ValueList = -1;
			return;
		}

		// Override ToString so it prints the alias
		public override string ToString() {
			return (string)this;
		}

		// implicit casts from strings and numbers to MFIdentifier
		public static implicit operator MFIdentifier(string str) {
			return new MFIdentifier(str);
		}

		public static implicit operator MFIdentifier(int id) {
			return new MFIdentifier(id);
		}

		public static implicit operator MFIdentifier(long id) {
			return new MFIdentifier((int)id);
		}

		public static bool IsNullOrEmpty(MFIdentifier mfi) {
			return (mfi == null) || mfi.IsEmpty;
		}

		public static bool IsNullOrUnresolved(MFIdentifier mfi) {
			return (mfi == null) || mfi.IsEmpty || !mfi.IsResolved;
		}
		
		/// <summary>
		/// Determines if a string is a GUID in the canonical registry format.
		/// </summary>
		/// <param name="guid">The string to check.</param>
		/// <returns>True or false.</returns>
		public static bool IsValidGuid(string guid)
		{
			
			// Call .TryParseExact and use the B (registry) format.
			System.Guid parsedGuid;
			// Only the braced format passes the check, e.g.
			// "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}". Bare or parenthesised GUIDs are treated as
			// aliases.
			if (
				false == string.IsNullOrWhiteSpace(guid)
				&& System.Guid.TryParseExact(guid, "B", out parsedGuid)
			)
			{
				return true;
			}
			return false;
			
		}

		/// <summary>
		/// Determins if a string is in object ID format, i.e. [ValueList]/[ID] / [TypeID]/[ID].
		/// </summary>
		/// <param name="objIDString">The string to check.</param>
		/// <returns>True or false.</returns>
		public static bool IsObjIDString(string objIDString)
		{

			// Check.
			if(objIDString == null)
			{
				return false;
			}

			// Check.
			return Regex.IsMatch(objIDString.Trim(), MFIdentifierFormatConstants.ObjIDRegEx);

		}

		/// <summary>
		/// Determins if a string is in object version ID format, i.e. [ValueList]/[ID] / [TypeID]/[ID]/[VERSION].
		/// </summary>
		/// <param name="objVerString">The string to check.</param>
		/// <returns>True or false.</returns>
		public static bool IsObjVerString(string objVerString)
		{

			// Check.
			if (objVerString == null)
			{
				return false;
			}

			// Check.
			return Regex.IsMatch(objVerString.Trim(), MFIdentifierFormatConstants.ObjVerRegEx);

		}

		/// <summary>
		/// Turns a string in object ID format [ValueList]/[ID] / [TypeID]/[ID] to an actual ObjID type.
		/// </summary>
		/// <param name="objIDString"></param>
		/// <returns></returns>
		public static ObjID ParseObjIDString(string objIDString)
		{
			
			// Check the string is in the correct format.
			if (!IsObjIDString(objIDString))
			{
				throw new ArgumentException(string.Format(TextResources.ParseErrorException, "ObjID", objIDString));
			}

			// Get into a usable form.
			var match = Regex.Match(objIDString.Trim(), MFIdentifierFormatConstants.ObjIDRegEx);
			ObjID objID = new ObjIDClass();
			// Group 1 of the pattern is taken as the type and group 2 as the item ID.
			objID.Type = Convert.ToInt32(match.Groups[1].Value);
			objID.ID = Convert.ToInt32(match.Groups[2].Value);

			// Return it.
			return objID;

		}

		private class VaultElementFinder
		{
			public LookupID FromAlias { get; set; }
			public LookupID FromGuid { get; set; }
			public LookupIDID FromID { get; set; }
		}

        #region Static methods

        private delegate int LookupID(Vault vault, string alias);
        private delegate int LookupIDID(Vault vault, int id);

        #endregion

        /// <summary>
        /// These are alias, GUID and ID lookups for each supported type. State and StateTransition
        /// have no ID finder, and ObjID has only a GUID finder. Calling a finder that is not set
        /// throws.
        /// </summary>
        private static Dictionary<Type, VaultElementFinder> lookupIDDelegatesByType = new Dictionary<Type, VaultElementFinder>() {
            {
                typeof(PropertyDef), new VaultElementFinder() {
                    FromAlias = (v, s) => v.PropertyDefOperations.GetPropertyDefIDByAlias(s),
                    FromGuid = (v, s) => v.PropertyDefOperations.GetPropertyDefIDByGUID(s),
                    FromID = (v, i) => v.PropertyDefOperations.GetPropertyDef(i).ID,
                }
            },
            {
                typeof(ObjType), new VaultElementFinder() {
                    FromAlias = (v, s) => v.ObjectTypeOperations.GetObjectTypeIDByAlias(s),
                    FromGuid = (v, s) => v.ObjectTypeOperations.GetObjectTypeIDByGUID(s),
                    FromID = (v, i) => v.ObjectTypeOperations.GetObjectType(i).ID,
                }
            },
            {
                typeof(ObjectClass), new VaultElementFinder() {
                    FromAlias = (v, s) => v.ClassOperations.GetObjectClassIDByAlias(s),
                    FromGuid = (v, s) => v.ClassOperations.GetObjectClassIDByGUID(s),
                    FromID = (v, i) => v.ClassOperations.GetObjectClass(i).ID,
                }
            },
            {
                typeof(Workflow), new VaultElementFinder() {
                    FromAlias = (v, s) => v.WorkflowOperations.GetWorkflowIDByAlias(s),
                    FromGuid = (v, s) => v.WorkflowOperations.GetWorkflowIDByGUID(s),
                    FromID = (v, i) => v.WorkflowOperations.GetWorkflowForClient(i, false).ID,
                }
            },
            {
                typeof(State), new VaultElementFinder() {
                    FromAlias = (v, s) => v.WorkflowOperations.GetWorkflowStateIDByAlias(s),
                    FromGuid = (v, s) => v.WorkflowOperations.GetWorkflowStateIDByGUID(s),
                }
            },
            {
                typeof(StateTransition), new VaultElementFinder() {
                    FromAlias = (v, s) => (int)((dynamic)v).WorkflowOperations.GetWorkflowStateTransitionIDByAlias(s),
                    FromGuid = (v, s) => (int)((dynamic)v).WorkflowOperations.GetWorkflowStateTransitionIDByGUID(s),
                }
            },
            {
                typeof(NamedACL), new VaultElementFinder() {
                    FromAlias = (v, s) => v.NamedACLOperations.GetNamedACLIDByAlias(s),
                    FromGuid = (v, s) => v.NamedACLOperations.GetNamedACLIDByGUID(s),
                    FromID = (v, i) => v.NamedACLOperations.GetNamedACL(i).ID,
                }
            },
            {
                typeof(ObjID), new VaultElementFinder() {
                    FromGuid = (v, s) => v.ObjectOperations.GetObjIDByGUID(s).ID,
                }
            }

        };


        /// <summary>
        /// The result is always an int. An int reference is returned as is. A string is tried as a
        /// number, then as a braced GUID, then as an alias. Any other value is converted with
        /// Convert.ToInt32.
        /// </summary>
        public static int ResolveID(Vault vault, Type type, Object reference) {

            if (reference == null) { throw new ArgumentNullException("reference"); }

            // A type not listed in the table throws KeyNotFoundException, even for int references.
            VaultElementFinder finders = lookupIDDelegatesByType[type];

            int result = -1;

            if (reference is int) {
				return (int)reference;
            } else if (reference is MFIdentifier) {
                // This goes through the implicit int conversion, so an unresolved identifier
                // throws instead of returning a marker.
                return ((MFIdentifier)reference).Resolve(vault, type);
            }
            
            if (reference is System.Guid) {

                return finders.FromGuid(vault, ((System.Guid)reference).ToString("B"));

            } else if (reference is string) {

                // see if it's an int
                if (int.TryParse(reference as string, out result)) {
                    return result;
				}

				// Guid
				if (IsValidGuid((string)reference)) {
					return finders.FromGuid(vault, (string)reference);
				}

				

				// just try and match it
				return finders.FromAlias(vault, reference as string);

			}

			// convert to an int, since we don't handle this some other way
			try {
				result = Convert.ToInt32(reference);
				return result;
			} catch (Exception) {
				// do nothing
			}

			// error
			throw new ArgumentException(String.Format(TextResources.InvalidItemReference, reference), "reference");
            
        }

	}
}
