/*
 * Adapts an M-Files lookup with metadata, and the metadata of a typed value, to and from JSON.
 * Each adaptor fills its fields from an API object in LoadApiObject and builds a new API object in
 * ToApiObject, which can resolve references against a vault. LookupWithMetadataJA holds a
 * TypedValueMetadataJA for its metadata, so loading or rebuilding a lookup also loads or rebuilds
 * that metadata. A lookup can also be created from an int ID, a string reference, an API object or
 * a JSON object, through the constructors, the implicit conversions and TryAdapt.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using NLog;
using SolviVio.Core;
using MFilesAPI;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain.Dashboards;
using Newtonsoft.Json;
using SolviVio.Configuration.JsonAdaptor;


namespace CyviRel.BatchProcessor.Models.JsonAdaptor
{


    /// <summary>
    /// Holds the lookup's item as a JsonLookupItemAdaptor, so the item can be named either by a
    /// numeric ID or by a reference string; ResolveID turns either one into an ID when the lookup
    /// is converted back.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor(TypeEditor = "lookup")]
    public class LookupWithMetadataJA : MFJsonObjectAdaptor<LookupWithMetadata>
    {

        /// <summary>
        /// Starts from an empty LookupWithMetadataClass, so the int and string constructors can
        /// chain to this one before they set Item.
        /// </summary>
        public LookupWithMetadataJA()
            : this(new LookupWithMetadataClass())
        { }

        public LookupWithMetadataJA(LookupWithMetadata lookup) : base(lookup)
        {
        }

        public LookupWithMetadataJA(int id)
            : this()
        {
            // Item is a JsonLookupItemAdaptor, so this assignment uses a conversion from int that
            // JsonLookupItemAdaptor provides.
            Item = id;
        }

        public LookupWithMetadataJA(string reference)
            : this()
        {
            // Keeps the string as a reference with no structure type; ResolveID turns it into an
            // ID later.
            Item = new JsonLookupItemAdaptor(reference, MFMetadataStructureItem.MFMetadataStructureItemNone);
        }

        /// <summary>
        /// Lets an int or a string be used wherever a LookupWithMetadataJA is expected, e.g.
        /// LookupWithMetadataJA l = 42;.
        /// </summary>
        public static implicit operator LookupWithMetadataJA(int id)
        {
            return new LookupWithMetadataJA(id);
        }

        public static implicit operator LookupWithMetadataJA(string reference)
        {
            return new LookupWithMetadataJA(reference);
        }

        /// <summary>
        /// Returns true for an existing adaptor (returned as it is), an API lookup (wrapped), an
        /// int, long or string (through the implicit conversions) or a JObject (deserialized). Any
        /// other type, null included, leaves lookup null and returns false, while a long outside
        /// the int range makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        public static bool TryAdapt(object value, out LookupWithMetadataJA lookup)
        {
            lookup = null;
            if (value is LookupWithMetadataJA me)
                lookup = me;
            else if (value is LookupWithMetadata lookupWithMeta)
                lookup = new LookupWithMetadataJA(lookupWithMeta);
            else if (value is int)
                lookup = (LookupWithMetadataJA)((int)value);
            else if (value is Int64)
                lookup = (LookupWithMetadataJA)Convert.ToInt32(value);
            else if (value is string)
                lookup = (LookupWithMetadataJA)((string)value);
            else if (value is Newtonsoft.Json.Linq.JObject)
            {
                // Newtonsoft deserializes the JObject into a new adaptor, matching the DataMember
                // names declared below.
                lookup = ((Newtonsoft.Json.Linq.JToken)(Newtonsoft.Json.Linq.JObject)value).ToObject<LookupWithMetadataJA>();
            }
            else
                return false;
            return true;
        }



        /// <summary>
        /// Copies the API lookup's fields into this adaptor. DisplayId is read only when
        /// DisplayIDAvailable is set, and the metadata is wrapped in a new TypedValueMetadataJA.
        /// </summary>
        public override void LoadApiObject(LookupWithMetadata lookup)
        {
            if (lookup == null)
                throw new ArgumentNullException("lookup");
            Deleted = lookup.Deleted;
            DisplayIdAvailable = lookup.DisplayIDAvailable;
            DisplayValue = lookup.DisplayValue;
            Hidden = lookup.Hidden;
            // The numeric item ID is stored with no structure type.
            Item = new JsonLookupItemAdaptor(lookup.Item, MFMetadataStructureItem.MFMetadataStructureItemNone);
            ItemGuid = lookup.ItemGUID;
            ObjectFlags = lookup.ObjectFlags;
            ObjectType = lookup.ObjectType;
            Version = lookup.Version;
            if (lookup.DisplayIDAvailable)
                DisplayId = lookup.DisplayID;
            Metadata = new TypedValueMetadataJA(lookup.Metadata);
        }

        /// <summary>
        /// Delegates to the overload below with negateGroups turned off.
        /// </summary>
        public override LookupWithMetadata ToApiObject(Vault vault = null)
        {
            return this.ToApiObject(vault, false);
        }

        /// <summary>
        /// Builds a new API lookup from Deleted, DisplayValue, Item, ItemGuid, Version and
        /// Metadata; Hidden, ObjectFlags and DisplayId are not written back.
        /// </summary>
        public LookupWithMetadata ToApiObject(Vault vault, bool negateGroups)
        {
            var lookup = new LookupWithMetadataClass();
            lookup.Deleted = Deleted;
            lookup.DisplayValue = DisplayValue;
            if (Item != null)
            {
                lookup.Item = Item.ResolveID(vault);
                // When negateGroups is set and the item is a user group, the resolved ID is
                // negated, e.g. group 7 becomes -7.
                if (negateGroups && Item.StructureType == MFMetadataStructureItem.MFMetadataStructureItemUserGroup)
                    lookup.Item *= -1;
                // A reference that names a value list other than -1 sets the object type;
                // otherwise ObjectType keeps the default of the new object.
                if (Item.Reference != null && Item.Reference.ValueList != -1)
                    lookup.ObjectType = Item.Reference.ValueList;
            }
            lookup.ItemGUID = ItemGuid;
            lookup.Version = Version;
            // Metadata is optional; when it is absent, the new lookup keeps its default metadata.
            if (Metadata != null)
                lookup.Metadata = Metadata.ToApiObject(vault);
            return lookup;
        }

        /// <summary>
        /// Adds two kinds of error to the base findings: one when there is no non-empty item
        /// reference, and one when the item ID still carries a non-empty alias.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ValidationFinding> Validate(Vault vault, string path)
        {
            System.Collections.Generic.List<ValidationFinding> list = new System.Collections.Generic.List<ValidationFinding>();
            list.AddRange(base.Validate(vault, path));
            if (Item == null || Item.Reference == null || Item.Reference.IsEmpty)
                list.Add(new ValidationFinding(ValidationFindingType.Error, path, "Missing item reference."));
            if (Item != null && Item.ID != null && !string.IsNullOrEmpty(Item.ID.Alias))
                list.Add(new ValidationFinding(ValidationFindingType.Error, path, $"Structure type could not be resolved for alias {Item.ID.Alias}"));
            return list;
        }

        /// <summary>
        /// These names and this order form the JSON contract; a member with EmitDefaultValue false
        /// is left out while it holds its type's default, e.g. Deleted when it is false.
        /// </summary>
        [DataMember(Order = 1, Name = "deleted", EmitDefaultValue = false)]
        public bool Deleted { get; set; }

        /// <summary>
        /// System.Text.Json ignores this member, but serializers that read DataMember attributes
        /// still include it.
        /// </summary>
        [DataMember(Order = 2, Name = "displayId", EmitDefaultValue = false)]
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayId { get; set; }

        [DataMember(Order = 3, Name = "displayIdAvailable", EmitDefaultValue = false)]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool DisplayIdAvailable { get; set; }

        [DefaultValue("")]
        [DataMember(Order = 4, Name = "displayValue", EmitDefaultValue = false)]
        public string DisplayValue { get; set; }

        [DefaultValue(true)]
        [DataMember(Order = 5, Name = "hidden", EmitDefaultValue = false)]
        public bool Hidden { get; set; }

        /// <summary>
        /// EmitDefaultValue stays at its default of true here, so item is written even when it is
        /// null.
        /// </summary>
        [DataMember(Order = 6, Name = "item")]
        public JsonLookupItemAdaptor Item { get; set; }

        [DefaultValue("{00000000-0000-0000-0000-000000000000}")]
        [DataMember(Order = 7, Name = "itemGuid", EmitDefaultValue = false)]
        public string ItemGuid { get; set; }

        [DataMember(Order = 8, Name = "metadata", EmitDefaultValue = false)]
        public TypedValueMetadataJA Metadata { get; set; }

        [DefaultValue(64)]
        [DataMember(Order = 8, Name = "objectFlags", EmitDefaultValue = false)]
        public MFSpecialObjectFlag ObjectFlags { get; set; }

        [DefaultValue(-2)]
        [DataMember(Order = 9, Name = "objectType", EmitDefaultValue = false)]
        public int ObjectType { get; set; }

        [DefaultValue(-1)]
        [DataMember(Order = 10, Name = "version", EmitDefaultValue = false)]
        public int Version { get; set; }
    }


    /// <summary>
    /// The JSON form of typed-value metadata: who set the value, a reason, a confidence and a batch
    /// ID, copied field by field in both directions.
    /// </summary>
    [Serializable]
    [DataContract]
    public class TypedValueMetadataJA : MFJsonObjectAdaptor<TypedValueMetadata>
    {

        public TypedValueMetadataJA()
            : this(new TypedValueMetadataClass())
        { }

        public TypedValueMetadataJA(TypedValueMetadata typedValueMetadata) : base(typedValueMetadata)
        {
        }

        /// <summary>
        /// Newtonsoft deserializes this using the DataMember names, e.g. setBy and batchId.
        /// </summary>
        public static TypedValueMetadataJA FromJson(string json)
        {
            return JsonConvert.DeserializeObject<TypedValueMetadataJA>(json);
        }

        public override void LoadApiObject(TypedValueMetadata typedValueMetadata)
        {
            if (typedValueMetadata == null)
                throw new ArgumentNullException("typedValueMetadata");
            SetByType = typedValueMetadata.SetByType;
            Reason = typedValueMetadata.Reason;
            Confidence = typedValueMetadata.Confidence;
            BatchId = typedValueMetadata.BatchId;
        }

        /// <summary>
        /// The vault is not used here, because all four fields are plain values that are copied as
        /// they are.
        /// </summary>
        public override TypedValueMetadata ToApiObject(Vault vault = null)
        {
            var typedValueMetadata = new TypedValueMetadataClass();
            typedValueMetadata.SetByType = SetByType;
            typedValueMetadata.Reason = Reason;
            typedValueMetadata.Confidence = Confidence;
            typedValueMetadata.BatchId = BatchId;
            return typedValueMetadata;
        }

        /// <summary>
        /// Newtonsoft reads and writes this value through MFEnumJsonConverter.
        /// </summary>
        [DataMember(Order = 1, Name = "setBy", EmitDefaultValue = false)]
        [JsonConverter(typeof(MFEnumJsonConverter))]
        public MFPropertySetByType SetByType { get; set; }

        [DataMember(Order = 2, Name = "reason", EmitDefaultValue = false)]
        public string Reason { get; set; }

        /// <summary>
        /// A confidence of 0 is left out of the output, because EmitDefaultValue is false.
        /// </summary>
        [DataMember(Order = 3, Name = "confidence", EmitDefaultValue = false)]
        public decimal Confidence { get; set; }

        [DataMember(Order = 4, Name = "batchId", EmitDefaultValue = false)]
        public Guid BatchId { get; set; }
    }
}
