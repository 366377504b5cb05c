/*
 * Serializable form of ObjectFilteringOption holding just the extension string, written under the
 * name Extension and omitted when null; the copy constructor copies it from any
 * ObjectFilteringOption.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableObjectFilteringOption : ObjectFilteringOption
    {
        [DataMember(Name = nameof(Extension), EmitDefaultValue = false)]
        public string ExtensionData { get; set; }

        public override string Extension => ExtensionData;

        public SerializableObjectFilteringOption()
        {
        }

        public SerializableObjectFilteringOption(ObjectFilteringOption local)
        {
            ExtensionData = local.Extension;
        }
    }
}
