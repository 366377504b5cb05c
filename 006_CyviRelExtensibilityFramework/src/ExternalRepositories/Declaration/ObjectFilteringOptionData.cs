using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using System;

namespace CyviRel.Extensibility.Framework.ExternalRepositories.Declaration
{
    /// <summary>
    /// An option for adding additional conditions to searches of listed objects.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContract]
    [SolviVio.Configuration.JsonConfEditor(UseNonPublicMembers = true)]
    public class ObjectFilteringOptionData
        : ObjectFilteringOption
    {

        /// <summary>
        /// The extension for the objects.
        /// </summary>
        public override string Extension => ExtensionData;

        /// <summary>
        /// The extension for the objects.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "extension", IsRequired = false, Order = 2)]
        [SolviVio.Configuration.JsonConfEditor(Label = "File Extension", IsRequired = true, HelpText = "External repository objects that represent this extension are not listed in the vault. Enter the value without a preceding period.")]
        [SolviVio.Configuration.Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string ExtensionData { get; set; } = "";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ObjectFilteringOptionData()
        {

        }

    }
}
