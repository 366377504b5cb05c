namespace SolviVio.Configuration.JsonAdaptor
{
	using SolviVio.Configuration.Domain;
	using SolviVio.Configuration.Resources;

	using MFilesAPI;

	using Newtonsoft.Json;

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	/// <summary>
	/// Adapter for <see cref="JsonLookupItemAdaptorJsonConverter"/>.
	/// </summary>
	/// <remarks>Cannot be serialized after having been deserialized as is 
	/// because ID is a shared symbol with <see cref="IMFConfigurationItem"/>.</remarks>
	[Serializable]
	[DataContract]
	[JsonConverter(typeof(JsonLookupItemAdaptorJsonConverter))]
	public class JsonLookupItemAdaptor
	{
		/// <summary>
		/// Simple helper for converting a structure type to a type name.
		/// </summary>
		private static readonly Dictionary<MFMetadataStructureItem, Type> typeByStructureType =
			new Dictionary<MFMetadataStructureItem, Type>
			{
				{ MFMetadataStructureItem.MFMetadataStructureItemObjectType, typeof(ObjType) },
				{ MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, typeof(PropertyDef) },
				{ MFMetadataStructureItem.MFMetadataStructureItemClass, typeof(ObjectClass) },
				{ MFMetadataStructureItem.MFMetadataStructureItemWorkflow, typeof(Workflow) },
				{ MFMetadataStructureItem.MFMetadataStructureItemState, typeof(State) },
				{ MFMetadataStructureItem.MFMetadataStructureItemNamedACL, typeof(NamedACL) },
				{ MFMetadataStructureItem.MFMetadataStructureItemUserAccount, typeof(UserAccount) },
				{ MFMetadataStructureItem.MFMetadataStructureItemUserGroup, typeof(UserGroup) },
				{ MFMetadataStructureItem.MFMetadataStructureItemClassGroup, typeof(ClassGroup) },
				{ MFMetadataStructureItem.MFMetadataStructureItemView, typeof(View) },
				{ MFMetadataStructureItem.MFMetadataStructureItemValueListItem, typeof(ValueListItem) },
				{ MFMetadataStructureItem.MFMetadataStructureItemValueList, typeof(ObjType) },
				{ MFMetadataStructureItem.MFMetadataStructureItemStateTransition, typeof(StateTransition) }
			};

		/// <summary>
		/// Specifies the object type. The <see cref="ID"/> specifies an ID unique only within the object type.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "objType", EmitDefaultValue = false)]
		[MFObjType(AllowEmpty = true)]
		public MFIdentifier ObjType
		{
			// Every typed member reads the same Reference, and it is returned only when
			// StructureType matches, so at most one member is non-null.
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemObjectType); }
			// Setting any typed member replaces both the reference and its structure type, so the
			// last member set wins.
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemObjectType, value); }
		}

		/// <summary>
		/// Specifies a property definition. The <see cref="ID"/> specifies an ID unique only within the property definition.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		///  </summary>
		[DataMember(Order = 1, Name = "propertyDef", EmitDefaultValue = false)]
		[MFPropertyDef(AllowEmpty = true)]
		public MFIdentifier PropertyDef
		{
			// PropertyDef has its own entry in the type map, so ResolveID resolves it as a
			// property definition.
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, value); }
		}

		/// <summary>
		/// Specifies an object class. The <see cref="ID"/> specifies an ID unique only within the object class.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "objectClass", EmitDefaultValue = false)]
		[MFClass(AllowEmpty = true)]
		public MFIdentifier ObjectClass
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemClass); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemClass, value); }
		}

		/// <summary>
		/// Specifies an workflow.
		/// </summary>
		[DataMember(Order = 1, Name = "workflow", EmitDefaultValue = false)]
		[MFWorkflow(AllowEmpty = true)]
		public MFIdentifier Workflow
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemWorkflow); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemWorkflow, value); }
		}

		/// <summary>
		/// Specifies a workflow state. The <see cref="ID"/> specifies an ID unique only within the workflow state.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "state", EmitDefaultValue = false)]
		[MFState(AllowEmpty = true)]
		public MFIdentifier State
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemState); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemState, value); }
		}

		/// <summary>
		/// Specifies a workflow state transition. The <see cref="ID"/> specifies an ID unique only within a workflow state transition.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "transition", EmitDefaultValue = false)]
		[MFStateTransition(AllowEmpty = true)]
		public MFIdentifier Transition
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemStateTransition); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemStateTransition, value); }
		}

		/// <summary>
		/// Specifies a named ACL. The <see cref="ID"/> specifies an ID unique only within the named ACL.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "namedAcl", EmitDefaultValue = false)]
		[MFNamedACL(AllowEmpty = true)]
		public MFIdentifier NamedACL
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemNamedACL); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemNamedACL, value); }
		}

		/// <summary>
		/// Specifies a user group. The <see cref="ID"/> specifies an ID unique only within the user group.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "userGroup", EmitDefaultValue = false)]
		[MFUserGroup(AllowEmpty = true)]
		public MFIdentifier UserGroup
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemUserGroup); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemUserGroup, value); }
		}

		/// <summary>
		/// Specifies a user. The <see cref="ID"/> specifies an ID unique only within the user.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "user", EmitDefaultValue = false)]
		[MFValueListItem(AllowEmpty = true, ValueList = MFBuiltInValueList.MFBuiltInValueListUsers)]
		public MFIdentifier User
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemUserAccount); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemUserAccount, value); }
		}

		/// <summary>
		/// Specifies a class group. The <see cref="ID"/> specifies an ID unique only within the class group.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "classGroup", EmitDefaultValue = false)]
		[MFClassGroup(AllowEmpty = true)]
		public MFIdentifier ClassGroup
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemClassGroup); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemClassGroup, value); }
		}

		/// <summary>
		/// Specifies a presentation view. The <see cref="ID"/> specifies an ID unique only within the view.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "view", EmitDefaultValue = false)]
		[MFView(AllowEmpty = true)]
		public MFIdentifier View
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemView); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemView, value); }
		}

		/// <summary>
		/// Specifies a value list item. The <see cref="ID">ID</see> specifies an ID unique only within the value list item.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "valueListItem", EmitDefaultValue = false)]
		[MFValueListItem(AllowEmpty = true)]
		public MFIdentifier ValueListItem
		{
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemValueListItem); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemValueListItem, value); }
		}

		/// <summary>
		/// Specifies a value list item. The <see cref="ID">ID</see> specifies an ID co-unique with the object type to which the value list item belongs.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "objID", EmitDefaultValue = false)]
		[MFValueListItem(AllowEmpty = true)]
		public MFIdentifier ObjID
		{
			// Always reads null so objID is never written; on input it is stored as a value list
			// item.
			get
			{ return null; }
			// Delegates to ValueListItem, so this overwrites any reference set earlier.
			set
			{ ValueListItem = value; }
		}

		/// <summary>
		/// Specifies a value list. The <see cref="ID">ID</see> specifies an ID unique only within the value list.
		/// Only relevant in the case where <see cref="ID"/> is <see cref="int"/>.
		/// </summary>
		[DataMember(Order = 1, Name = "valueList", EmitDefaultValue = false)]
		[MFValueList(AllowEmpty = true)]
		public MFIdentifier ValueList
		{
			// ValueList maps to ObjType in the type map, the same .NET type as ObjectType.
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemValueList); }
			set
			{ SetReference(MFMetadataStructureItem.MFMetadataStructureItemValueList, value); }
		}

		/// <summary>
		/// Serializes and deserializes into either an <see cref="int"/> (which means <see cref="StructureType"/> should be set for unambiguous context) 
		/// OR a <see cref="string"/> (GUID for objects, or <see cref="int"/> concatenated with ":" to specify object type.
		/// </summary>
		[DataMember(Order = 1, Name = "id", EmitDefaultValue = false)]
		public MFIdentifier ID
		{
			// ID only returns a value while StructureType is None; after SetReference turns a GUID
			// or ObjID into ValueListItem, ID reads null.
			get
			{ return GetReference(MFMetadataStructureItem.MFMetadataStructureItemNone); }
			set
			{
				// A GUID or ObjID given through ID is moved to ValueListItem, so serializing it
				// writes valueListItem rather than id.
				SetReference(MFMetadataStructureItem.MFMetadataStructureItemNone, value);
			}
		}

		/// <summary>
		/// Gets or sets an <see cref="JsonLookupItemAdaptor"/> reference 
		/// from the saved structure type (<see cref="StructureType"/>)
		/// or from any structure type (if <see cref="StructureType"/> is <see cref="MFMetadataStructureItem.MFMetadataStructureItemNone"/>).
		/// </summary>
		[JsonIgnore]
		public MFIdentifier Reference
		{ get; set; }

		/// <summary>
		/// Specifies what structure type the <see cref="Reference"/> represents.
		/// </summary>
		[JsonIgnore]
		public MFMetadataStructureItem StructureType
		{ get; private set; }

		/// <summary>
		/// Specifies the .NET type represented by <see cref="StructureType"/>, or <see langword="null"/> if there is none.
		/// </summary>
		[JsonIgnore]
		public Type Type
		{
			// Structure types that are not in the map, None included, give null here.
			get
			{
				Type result;
				if (typeByStructureType.TryGetValue(this.StructureType, out result))
					return result;

				return null;
			}
		}

		/// <summary>
		/// Initializes the <see cref="JsonLookupItemAdaptor"/> class.
		/// </summary>
		public JsonLookupItemAdaptor()
		{ }

		/// <summary>
		/// Initializes the <see cref="JsonLookupItemAdaptor"/> class.
		/// </summary>
		public JsonLookupItemAdaptor(
			MFIdentifier reference,
			MFMetadataStructureItem structureType = MFMetadataStructureItem.MFMetadataStructureItemNone)
		{
			// Goes through SetReference so that GUIDs and ObjIDs receive the same promotion as
			// property setters.
			this.SetReference(structureType, reference);
		}

		/// <summary>
		/// Quick way to cast an <see cref="int">ID</see> into a reference without a specific
		/// structure type (<see cref="MFMetadataStructureItem.MFMetadataStructureItemNone"/>).
		/// </summary>
		public static implicit operator JsonLookupItemAdaptor(int id)
		{
			// For example, 5 becomes a reference with StructureType None and no type context until
			// it is resolved.
			return new JsonLookupItemAdaptor((MFIdentifier)id, MFMetadataStructureItem.MFMetadataStructureItemNone);
		}

		/// <summary>
		/// Resolves the ID of the property according to data on the object.
		/// </summary>
		public int ResolveID(Vault vault, bool forceRefresh = false)
		{
			// -1 means there is no usable ID, both when the reference is null and when resolution
			// fails.
			if (null == this.Reference)
				return -1;

			// If the ID isn't available, try to load it from the vault.
			if (!Reference.IsIDAvailable && null != vault)
			{
				// First, we need the correct type. We can guess if we don't know it.
				Type type = this.Type ?? typeof(ValueListItem);
				// Without a vault this step is skipped, and only an ID already present is
				// returned.
				Reference.Resolve(vault, type, forceRefresh);

				// If we still don't know the exact type and we're able to resolve,
				// then make sure the structure type is appropriate.
				if (null == this.Type && Reference.IsResolved && Reference.ResolvedType != null)
				{
					// ObjType appears twice in the map; FirstOrDefault picks whichever entry comes
					// first in the dictionary's enumeration order, and with no match it gives
					// None.
					this.StructureType =
						typeByStructureType
							.Where(kvp => kvp.Value == Reference.ResolvedType)
							.Select(kvp => kvp.Key)
							.FirstOrDefault();
				}
			}

			// Return what we have.
			if (Reference.UnsafeID.HasValue)
				return Reference.UnsafeID.Value;

			// Resolution failed or was not attempted, and no numeric ID is known.
			return -1;
		}

		/// <summary>
		/// Gets the reference if the structure type matches the current type, otherwise <see langword="null"/>.
		/// </summary>
		public MFIdentifier GetReference(MFMetadataStructureItem structureType)
		{
			// Reading with the wrong structure type gives null; it does not give the stored
			// reference.
			if (StructureType == structureType)
				return Reference;

			return null;
		}

		/// <summary>
		/// Sets a reference and context
		/// </summary>
		public void SetReference(MFMetadataStructureItem structureType, MFIdentifier value)
		{
			// Only untyped references are promoted; an explicit structure type is kept as given.
			if (structureType == MFMetadataStructureItem.MFMetadataStructureItemNone && null != value)
				if (value.IsGuid || value.IsObjID)
					structureType = MFMetadataStructureItem.MFMetadataStructureItemValueListItem;

			// The structure type is assigned before the reference, so readers compare against the
			// new context.
			this.StructureType = structureType;
			// A null value is stored as-is, which clears the previous reference for every member.
			this.Reference = value;
		}
	}

	/// <summary>
	/// Custom converter for joining JSON to/from the <see cref="JsonLookupItemAdaptor"/> type.
	/// </summary>
	public class JsonLookupItemAdaptorJsonConverter : JsonConverter
	{
		/// <inheritdoc />
		public override bool CanWrite => false;

		/// <inheritdoc />
		public override bool CanConvert(Type objectType) =>
			objectType == typeof(JsonLookupItemAdaptor);

		/// <inheritdoc />
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
			throw new NotSupportedException();

		/// <inheritdoc />
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// If it's null in JSON, make it null in .Net.
			if (reader.TokenType == JsonToken.Null)
				return null;

			// If there's no structure, it's all available in the main JSON.
			// Ensure that the ID is converted to an integer from the original type - tends to be 'long' after serialization.
			if (reader.TokenType == JsonToken.Integer)
				return new JsonLookupItemAdaptor((MFIdentifier)Convert.ToInt32(reader.Value), MFMetadataStructureItem.MFMetadataStructureItemNone);

			// Convert to a GUID for a guid value.
			if (reader.TokenType == JsonToken.String)
				return new JsonLookupItemAdaptor((MFIdentifier)(reader.Value?.ToString()), MFMetadataStructureItem.MFMetadataStructureItemNone);

			// Assume as an object.
			if (reader.TokenType == JsonToken.StartObject)
			{
				// Populate everything else.
				var result = new JsonLookupItemAdaptor();
				// Every typed property calls SetReference, so when several are present in the
				// JSON, the one Json.NET applies last wins.
				serializer.Populate(reader, result);
				// Populate stops at the matching EndObject, which leaves the reader in position
				// for the caller.
				return result;
			}

			// Anything else is not a recognized lookup.
			throw new Exception(string.Format(TextResources.UnrecognizedLookupJsonType, reader.TokenType));
		}
	}
}
