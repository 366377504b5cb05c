/*
 * Adapts an M-Files Lookup into a serializable configuration object and back. Instances come from
 * an API Lookup, an integer id, a reference string or a JObject through TryAdapt. The int and
 * string forms start from an empty LookupClass and then set only Item. ToApiObject builds a new
 * LookupClass by resolving Item against a vault and can negate user-group ids. Validate adds
 * errors for a missing reference or a leftover alias to the base findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using SolviVio.Configuration.Resources;
using System.ComponentModel;
using MFilesAPI;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviVio.Configuration.JsonAdaptor
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(TypeEditor = "lookup")]
    public class LookupJA
        : MFJsonObjectAdaptor<MFilesAPI.Lookup>
    {
        
        [DataMember(Order = 1, Name = "deleted", EmitDefaultValue = false)]
        public bool Deleted { get; set; }

        /// <summary>
        /// DataMember but JsonIgnore, so it appears in data-contract output but not in JSON. It is
        /// filled only when the API reports DisplayIDAvailable.
        /// </summary>
        [DataMember(Order = 2, Name = "displayId", EmitDefaultValue = false)]
        [JsonIgnore]
        public string DisplayID { get; set; }

        [DataMember(Order = 3, Name = "displayIdAvailable", EmitDefaultValue = false)]
        [JsonIgnore]
        public bool DisplayIDAvailable { get; set; }

        
        [DefaultValue("")]
        [DataMember(Order = 4, Name = "displayValue", EmitDefaultValue = false)]
        public string DisplayValue { get; set; }

        [DefaultValue(true)]
        [DataMember(Order = 5, Name = "hidden", EmitDefaultValue = false)]
        public bool Hidden { get; set; }

        /// <summary>
        /// Has no EmitDefaultValue = false, so it is written even when null.
        /// </summary>
        [DataMember(Order = 6, Name = "item")]
        public JsonLookupItemAdaptor Item { get; set; }
        
        [DefaultValue("{00000000-0000-0000-0000-000000000000}")]
        [DataMember(Order = 7, Name = "itemGuid", EmitDefaultValue = false)]
        public string ItemGUID { get; set; }
        
        [DefaultValue(64)]
        [DataMember(Order = 8, Name = "objectFlags", EmitDefaultValue = false)]
        public MFilesAPI.MFSpecialObjectFlag ObjectFlags { get; set; }
        
        [DefaultValue(-2)]
        [DataMember(Order = 9, Name = "objectType", EmitDefaultValue = false)]
        public int ObjectType { get; set; }
        
        [DefaultValue(-1)]
        [DataMember(Order = 10, Name = "version", EmitDefaultValue = false)]
        public int Version { get; set; }



        /// <summary>
        /// Starts from a fresh, empty LookupClass handed to the base adaptor.
        /// </summary>
        public LookupJA()
            : this(new LookupClass())
        {
        }

        public LookupJA(MFilesAPI.Lookup lookup)
            : base(lookup)
        {
        }

        /// <summary>
        /// Runs the parameterless constructor first, then replaces Item through
        /// JsonLookupItemAdaptor's explicit int conversion.
        /// </summary>
        public LookupJA(int id)
            : this()                
        {
            this.Item = (JsonLookupItemAdaptor)id;
        }

        public LookupJA(string reference)
            : this()
        {
            // A reference string with structure type None, so the kind of item is left to
            // resolution.
            this.Item = new JsonLookupItemAdaptor(reference, MFMetadataStructureItem.MFMetadataStructureItemNone);
        }

        /// <summary>
        /// Lets an int or a string be assigned wherever a LookupJA is expected.
        /// </summary>
        public static implicit operator LookupJA(int id)
        {
            return new LookupJA(id);
        }

        public static implicit operator LookupJA(string reference)
        {
            return new LookupJA(reference);
        }

        /// <summary>
        /// Returns true and sets lookup for each supported input; an existing LookupJA is returned
        /// as is, not copied.
        /// </summary>
        public static bool TryAdapt(object value, out LookupJA lookup)
        {
            lookup = null;
            if (value is LookupJA)
            {
                lookup = (LookupJA)value;
            }
            else if (value is MFilesAPI.Lookup)
            {
                lookup = new LookupJA((MFilesAPI.Lookup)value);

            }
            else if (value is int)
            {
                lookup = new LookupJA((int)value);
            }
            else if (value is long)
            {
                // Convert.ToInt32 throws OverflowException for a long outside the int range, such
                // as 3000000000.
                lookup = new LookupJA(Convert.ToInt32(value));
            }
            else if (value is string)
            {
                lookup = new LookupJA((string)value);
            }
            else if (value is JObject)
            {
                // Newtonsoft deserializes the JObject through this class's own members.
                lookup = ((JObject)value).ToObject<LookupJA>();
            }
            else
            {
                // Unsupported input leaves lookup null.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Copies each API field. Item is rebuilt from the numeric item id with structure type
        /// None.
        /// </summary>
        public override void LoadApiObject(MFilesAPI.Lookup lookup)
        {
            if (lookup == null) throw new ArgumentNullException("lookup");

            this.Deleted = lookup.Deleted;
            this.DisplayIDAvailable = lookup.DisplayIDAvailable;
            this.DisplayValue = lookup.DisplayValue;
            this.Hidden = lookup.Hidden;
            this.Item = new JsonLookupItemAdaptor(lookup.Item, MFMetadataStructureItem.MFMetadataStructureItemNone);
            this.ItemGUID = lookup.ItemGUID;
            this.ObjectFlags = lookup.ObjectFlags;
            this.ObjectType = lookup.ObjectType;
            this.Version = lookup.Version;


            // DisplayID is read only when the API reports it available; otherwise any earlier
            // value stays.
            if (lookup.DisplayIDAvailable)
            {
                this.DisplayID = lookup.DisplayID;
            }

        }

        /// <summary>
        /// The default conversion never negates group ids.
        /// </summary>
        public override Lookup ToApiObject(Vault vault = null)
        {
            return this.ToApiObject(vault, false);
        }

        /// <summary>
        /// Luo Lookup-objektin thisin perusteella
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="negateGroups">Jos true, käännetään mahdolliset ryhmät negatiiviseksi (asetuksissa konventio)</param>
        public Lookup ToApiObject(Vault vault, bool negateGroups)
        {
            var lookup = new LookupClass();

            lookup.Deleted = this.Deleted;
            lookup.DisplayValue = this.DisplayValue;

            if (this.Item != null)
            {
                // The item id comes from resolving Item against the vault, which may be null.
                lookup.Item = this.Item.ResolveID(vault, false);

                // For example, a user group that resolves to 5 is written as -5 when negateGroups
                // is true.
                if (negateGroups && Item.StructureType == MFMetadataStructureItem.MFMetadataStructureItemUserGroup)
                {
                    lookup.Item = -lookup.Item;
                }
                // ObjectType is taken from the reference's value list only when a reference exists
                // and its value list is not -1; otherwise the LookupClass default stays.
                if (Item.Reference != null && Item.Reference.ValueList != -1)
                {
                    lookup.ObjectType = Item.Reference.ValueList;
                }
            }
            lookup.ItemGUID = this.ItemGUID; 
            lookup.Version = this.Version;

            return lookup;
        }

        public override IEnumerable<ValidationFinding> Validate(Vault vault, string path)
        {
            List<ValidationFinding> findings = new List<ValidationFinding>();
            // Base findings come first, then this type's own checks, all under the same path.
            findings.AddRange(base.Validate(vault, path));


            // Onko oletuskolmikko valittu
            if (this.Item == null || this.Item.Reference == null || this.Item.Reference.IsEmpty)
            {
                // Reported when the item, its reference, or the reference's content is missing.
                findings.Add(new ValidationFinding(ValidationFindingType.Error, path, TextResources.LookupJA_MissingReference));
            }

            // A non-empty alias on the item id is reported as an error that names that alias.
            if (this.Item != null && this.Item.ID != null
                && !string.IsNullOrEmpty(this.Item.ID.Alias))
            {
                findings.Add(new ValidationFinding(ValidationFindingType.Error, path, string.Format(TextResources.LookupJA_StructureTypeUnknown, this.Item.ID.Alias)));
            }
            
            return findings;
        }
    }
}
