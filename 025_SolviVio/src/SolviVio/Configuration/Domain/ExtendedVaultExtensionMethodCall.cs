using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// A call to an extended vault extension method.
    /// </summary>
    [Serializable, DataContract]
    public class ExtendedVaultExtensionMethodCall
    {
        /// <summary>
        /// The application GUID.
        /// </summary>
        [DataMember(Name = "applicationGuid", EmitDefaultValue = true, IsRequired = true, Order = 1)]
        public string ApplicationGuid { get; set; }

        /// <summary>
        /// The service name.
        /// </summary>
        [DataMember(Name = "service", EmitDefaultValue = true, IsRequired = true, Order = 2)]
        public string Service { get; set; }

        /// <summary>
        /// The instance name.
        /// </summary>
        [DataMember(Name = "instance", EmitDefaultValue = true, IsRequired = true, Order = 3)]
        public string Instance { get; set; }

        /// <summary>
        /// The method name.
        /// </summary>
        [DataMember(Name = "method", EmitDefaultValue = true, IsRequired = true, Order = 4)]
        public string Method { get; set; }

        /// <summary>
        /// The input values.
        /// </summary>
        [DataMember(Name = "input", EmitDefaultValue = true, IsRequired = true, Order = 5)]
        public Dictionary<string, object> Input { get; set; }
    }
}
