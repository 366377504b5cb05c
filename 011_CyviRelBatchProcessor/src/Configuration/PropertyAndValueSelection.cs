/*
 * Holds one property-and-value filter for the configuration editor: the admin picks a data type,
 * and the editor shows only the matching one of nine typed selection sets, along with the
 * text-matching switches for Text and MultiLineText. Each set has its own data-member name, so the
 * nine are stored independently of one another. Only the Text and MultiLineText sets are read
 * inside this class: TextEntries merges them, PropertyIdentifier takes the property of the first
 * merged entry, and ValueSet gathers the values of every entry naming that property.
 */
using CyviRel.AIVaultAppFramework.Configuration.PropertyAndValueDtos;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyviRel.BatchProcessor.Configuration
{
    /// <summary>
    /// Only members marked DataMember are persisted, and PropertyIdentifier and ValueSet carry no
    /// such mark. They are therefore recomputed from the two text sets on every read and are never
    /// written to configuration.
    /// </summary>
    [Serializable]
    [DataContract]
    [JsonConfEditor( NameMember = "propertyAndValueName", UseNonPublicMembers = true )]
    public class PropertyAndValueSelection
    {
        /// <summary>
        /// Singular label for each child item inside a selection set. All nine sets share it, so
        /// every child reads the same whatever data type is chosen.
        /// </summary>
        private const string PropertyDetailLabel = "Property Detail";
        /// <summary>
        /// Plural label for the selection-set field itself. All nine sets share it, so the editor
        /// shows the same heading whichever data type is selected.
        /// </summary>
        private const string PropertyDetailsLabel = "Property Details";

        /// <summary>
        /// The data type of the property to filter by
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "dataTypeofPropertyDefinitonToUse", EmitDefaultValue = false, Order = 0 )]
        [JsonConfEditor( Label = "Data Type", HelpText = "The Data Type of the property. This setting controls which properties you can select in the Property Details." ,IsRequired = true)]
        public ConfigurableMFDataType PropertyDatatype { get; set; }

        /// <summary>
        /// Defines if to use Regex in the PropertyAndValueText
        /// </summary>
        [DataMember( Name = "useRegex", IsRequired = false, Order = 1 )]
        [JsonConfEditor( Label = "Use Regular Expression", HelpText = 	"If this is set to Yes, the service processes the value given in \"Property Details > Property Value\" as a regular expression. When this is set to No, the service processes the value as normal text.\n\n" +
                                                                        "Note: When this is set to Yes, the setting \"Process Property Value Contents\" is not used.",
                                                                        IsRequired = false, TypeEditor = "bool", DefaultValue = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' &&( .value == 'Text' || .value == 'MultiLineText' ) )}" )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public bool UseRegex { get; set; }

        /// <summary>
        /// Defines if to ignore case when checking the PropertyAndValueText
        /// </summary>
        [DataMember( Name = "ignoreCase", IsRequired = false, Order = 2 )]
        [JsonConfEditor( Label = "Ignore Case Sensitivity", HelpText = 	"If this is set to Yes, the service processes uppercase and lowercase letters equally in the vallue given in \"Property Details > Property Value\". When this is set to No, the service defferentiates between uppercase and lowercase letters.",
                                                                        IsRequired = false, TypeEditor = "bool", DefaultValue = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' &&( .value == 'Text' || .value == 'MultiLineText' ) )}" )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public bool IgnoreCase { get; set; }

        /// <summary>
        /// Defines if to check the contents of the PropertyAndValueText or an exact match
        /// </summary>
        [DataMember( Name = "checkContents", IsRequired = false, Order = 3 )]
        [JsonConfEditor( Label = "Process Property Value Contents", HelpText =  "If this is set to Yes, the service uses all the separate words of the value given in \"Property Details > Property Value\" to search for matches. When this is set to No, the entire value given in \"Property Details > Property Value\" must match the property value in the object metadata for the object to be included in the analysis.\n\n" +
                                                                                "Note: This option is not used if Use Regular Expression is set to Yes.",
                                                                                IsRequired = false, TypeEditor = "bool", DefaultValue = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' &&( .value == 'Text' || .value == 'MultiLineText' ) )}" )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public bool CheckContents { get; set; }

        /// <summary>
        /// Shown only when the data type is Text. All nine sets share Order = 4, and DataContract
        /// serialization orders members with equal Order alphabetically by data-member name. With
        /// EmitDefaultValue = false a null set is left out of the output, and TextEntries treats a
        /// null set as empty. Because it is a HashSet, entries that its element type considers
        /// equal are kept only once.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterText", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Specifies the property and optionally the property value to use for filtering.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' &&( .value == 'Text' ) )}" )]
        public HashSet<PropertyAndValueText> TextPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueText>();

        /// <summary>
        /// Shown only when the data type is MultiLineText. TextEntries appends these entries after
        /// the Text entries, so a multi-line entry decides PropertyIdentifier only when the Text
        /// set is empty or null.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterMLText", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' &&( .value == 'MultiLineText' ) )}" )]
        public HashSet<PropertyAndValueMultiLineText> MultiLineTextPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueMultiLineText>();

        /// <summary>
        /// Shown only for Integer; the ShowWhen clauses appear in the other order but test the same
        /// key and value. This set and the ones below are stored and edited here but are not read
        /// by PropertyIdentifier or ValueSet.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterInt", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( ( .value == 'Integer' ) && .key == 'dataTypeofPropertyDefinitonToUse' )}" )]
        public HashSet<PropertyAndValueInteger> IntPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueInteger>();

        /// <summary>
        /// Shown only for the Floating data type value. The data-member name uses Real and the
        /// property name uses Float, but all three names refer to this one set.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterReal", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'Floating' )}" )]
        public HashSet<PropertyAndValueFloat> FloatPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueFloat>();

        /// <summary>
        /// Shown only for the Boolean data type value.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterBool", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'Boolean' )}" )]
        public HashSet<PropertyAndValueBoolean> BooleanPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueBoolean>();

        /// <summary>
        /// Shown only for Date. It is separate from the Time and Timestamp sets below, and each has
        /// its own stored name.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterDate", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'Date' )}" )]
        public HashSet<PropertyAndValueDate> DatePropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueDate>();

        /// <summary>
        /// Shown only for the Time data type value.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterTime", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'Time' )}" )]
        public HashSet<PropertyAndValueTime> TimePropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueTime>();

        /// <summary>
        /// Shown only for the Timestamp data type value.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterTimestamp", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'Timestamp' )}" )]
        public HashSet<PropertyAndValueTimestamp> TimestampPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueTimestamp>();

        /// <summary>
        /// Shown only for single-select Lookup; multi-select lookups are kept in the next set.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterLookup", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'Lookup' )}" )]
        public HashSet<PropertyAndValueLookup> LookupPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueLookup>();

        /// <summary>
        /// Shown only for MultiSelectLookup, and kept apart from the single-select Lookup set above
        /// under its own stored name.
        /// </summary>
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        [DataMember( Name = "propertyDefinitionFilterMultiSelectLookup", EmitDefaultValue = false, Order = 4 )]
        [JsonConfEditor( Label = PropertyDetailsLabel, ChildName = PropertyDetailLabel, HelpText = "Allows filtering by property definition and, optionally, by property definition value.", IsRequired = false, ShowWhen = ".parent._children{( .key == 'dataTypeofPropertyDefinitonToUse' && .value == 'MultiSelectLookup' )}" )]
        public HashSet<PropertyAndValueMultiSelectLookup> MultiSelectLookupPropertyAndValueSelections { get; set; } = new HashSet<PropertyAndValueMultiSelectLookup>();

        /// <summary>
        /// The text property the object filter (FilterCriteria) matches: the property of the first
        /// text or multi-line text entry.
        /// </summary>
        public MFIdentifier PropertyIdentifier => TextEntries().Select(x => x.PropertyIdentifier).FirstOrDefault() ?? new MFIdentifier();

        /// <summary>
        /// The accepted values of that property.
        /// </summary>
        public HashSet<string> ValueSet => new HashSet<string>(TextEntries().Where(x => x.PropertyIdentifier == PropertyIdentifier).Select(x => x.Value));

        /// <summary>
        /// Merges the Text and MultiLineText sets into one sequence of string-valued entries, Text
        /// entries first. It substitutes an empty set for either set that is null, so
        /// PropertyIdentifier and ValueSet do not fail when a set is missing. Example: Text entries
        /// (A, "x") and (B, "z") plus a multi-line entry (A, "y"). If (A, "x") enumerates first and
        /// both A identifiers compare equal under ==, PropertyIdentifier is A and ValueSet is {"x",
        /// "y"}. With no entries at all, the result is a new MFIdentifier and an empty ValueSet.
        /// </summary>
        private IEnumerable<IPropertyAndValueDto<string>> TextEntries() =>
            (TextPropertyAndValueSelections ?? new HashSet<PropertyAndValueText>()).Cast<IPropertyAndValueDto<string>>()
            .Concat((MultiLineTextPropertyAndValueSelections ?? new HashSet<PropertyAndValueMultiLineText>()).Cast<IPropertyAndValueDto<string>>());
    }
}
