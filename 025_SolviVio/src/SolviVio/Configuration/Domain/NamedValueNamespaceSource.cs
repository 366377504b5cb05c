using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// A source that just defines a namespace.
    /// </summary>
    [System.Serializable, DataContract]
    public class NamedValueNamespaceSource
        : Source
    {
        /// <summary>
        /// The value for <see cref="Source.TypeName"/> on instances of this class.
        /// </summary>
        public const string SourceTypeName = "NamedValueNamespace";

        /// <summary>
        /// The source type name.
        /// </summary>
        public override string TypeName => SourceTypeName;

        /// <summary>
        /// The namespace type.
        /// </summary>
        [DataMember(Name = "type", IsRequired = true, EmitDefaultValue = true, Order = 1)]
        public MFNamedValueType Type { get; set; }

        /// <summary>
        /// The namespace name.
        /// </summary>
        [DataMember(Name = "namespace", IsRequired = true, EmitDefaultValue = true, Order = 2)]
        public string Namespace { get; set; }
    }
}
