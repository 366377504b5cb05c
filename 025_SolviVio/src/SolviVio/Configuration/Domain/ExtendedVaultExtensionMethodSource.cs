using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;
using Newtonsoft.Json;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// A source that retrieves data from an extended vault extension method in the scripts.
    /// </summary>
    [System.Serializable, DataContract]
    public class ExtendedVaultExtensionMethodSource
        : Source, IMethodSource
    {
        /// <summary>
        /// The value for <see cref="Source.TypeName"/> on instances of this class.
        /// </summary>
        public const string SourceTypeName = "ExtendedVaultExtensionMethod";

        /// <summary>
        /// The source type name.
        /// </summary>
        public override string TypeName => SourceTypeName;

        
        /// <summary>
        /// The read method.
        /// </summary>
        [DataMember(Name = "read", IsRequired = true, EmitDefaultValue = true, Order = 1)]
        public ExtendedVaultExtensionMethodCall Read { get; set; }

        /// <summary>
        /// The write method.
        /// </summary>
        [DataMember(Name = "write", IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public ExtendedVaultExtensionMethodCall Write { get; set; }
    }
}
