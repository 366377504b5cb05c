using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System;

namespace SolviVio.Configuration.Domain.ClientDirective
{
    /// <summary>
    /// Refreshes the local metadata structure cache.
    /// </summary>
    [Serializable, DataContract]
    public class RefreshMetadataCache : IClientDirective
    {
        /// <summary>
        /// Gets the client directive type.
        /// </summary>
        [DataMember(Name = "type"), JsonConverter(typeof(StringEnumConverter))]
        public ClientDirectiveType Type
            => ClientDirectiveType.RefreshMetadataCache;
    }
}
