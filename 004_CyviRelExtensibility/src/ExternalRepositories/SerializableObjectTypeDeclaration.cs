/*
 * Serializable form of ObjectTypeDeclaration: the type id, external type name, property
 * declarations, filtering options and whitelist are stored as DataMember values, with the three
 * sequences held as arrays of serializable element types. The overrides expose those arrays as
 * IEnumerable of the base element types. The copy constructor converts each element of each
 * sequence through that element type's copy constructor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableObjectTypeDeclaration : ObjectTypeDeclaration
    {
        /// <summary>
        /// Because the type is int?, the default is null, so an id of 0 is still written and only a
        /// missing id is omitted.
        /// </summary>
        [DataMember(Name = nameof(ObjectTypeId), EmitDefaultValue = false)]
        public int? ObjectTypeIdData { get; set; }

        [DataMember(Name = nameof(ExternalType), EmitDefaultValue = false)]
        public string ExternalTypeData { get; set; }

        [DataMember(Name = nameof(Properties), EmitDefaultValue = false)]
        public SerializablePropertyDeclaration[] PropertiesData { get; set; }

        [DataMember(Name = nameof(FilteringOptions), EmitDefaultValue = false)]
        public SerializableObjectFilteringOption[] FilteringOptionsData { get; set; }

        [DataMember(Name = nameof(Whitelist), EmitDefaultValue = false)]
        public SerializableObjectFilteringOption[] WhitelistData { get; set; }

        public override int? ObjectTypeId => ObjectTypeIdData;

        public override string ExternalType => ExternalTypeData;

        public override IEnumerable<PropertyDeclaration> Properties => PropertiesData;

        public override IEnumerable<ObjectFilteringOption> FilteringOptions => FilteringOptionsData;

        public override IEnumerable<ObjectFilteringOption> Whitelist => WhitelistData;

        public SerializableObjectTypeDeclaration()
        {
        }

        public SerializableObjectTypeDeclaration(ObjectTypeDeclaration local)
        {
            ObjectTypeIdData = local.ObjectTypeId;
            ExternalTypeData = local.ExternalType;
            // ToArray enumerates local's sequence once, right away, so later changes to that
            // sequence don't reach this copy; null stays null, while an empty sequence becomes an
            // empty array, which is not null and is therefore written.
            PropertiesData = local.Properties == null ? null : local.Properties.Select(p => new SerializablePropertyDeclaration(p)).ToArray();
            FilteringOptionsData = local.FilteringOptions == null ? null : local.FilteringOptions.Select(o => new SerializableObjectFilteringOption(o)).ToArray();
            WhitelistData = local.Whitelist == null ? null : local.Whitelist.Select(o => new SerializableObjectFilteringOption(o)).ToArray();
        }
    }
}
