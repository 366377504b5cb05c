using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories.Declaration;
using SolviVio.Configuration;
using MFilesAPI;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Holds the mapping options.
	/// This object is used for configuring the system.  Changes to this are not immediately
	/// applied to the system.
	/// </summary>
	[Serializable]
	[DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    // ReSharper disable once ClassNeverInstantiated.Local
    internal sealed class MappingOptionsData
    {
        /// <summary>
        /// Each object type entry is merged with the common property list by
        /// ObjectTypeDeclarationData.BuildMappings, where an entry under the type wins over a
        /// common entry with the same external property or property definition.
        /// </summary>
        [DataMember(Name = "objectTypes", Order = 5)]
        [JsonConfEditor(Label = "Object Types", ChildName = "Object Type")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal List<ObjectTypeDeclarationData> ObjectTypes {get; set;} = new List<ObjectTypeDeclarationData>();

        /// <summary>
        /// Common entries are shared by reference into each type's property list when merged, not
        /// copied per type.
        /// </summary>
        [DataMember(Name = "commonProperties", Order = 6)]
        [JsonConfEditor(Label = "Property Definitions", ChildName = "Property")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        internal List<PropertyDeclarationData> CommonProperties { get; set; } = new List<PropertyDeclarationData>();
		
	}
}
