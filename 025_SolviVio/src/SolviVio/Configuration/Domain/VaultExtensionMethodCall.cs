using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// A method call.
    /// </summary>
    [Serializable, DataContract]
    public class VaultExtensionMethodCall
    {
        /// <summary>
        /// The vault extension method full name, 
        /// e.g. Name.Of.Method
        /// </summary>
        [DataMember(Name = "method", EmitDefaultValue = true, IsRequired = true, Order = 1)]
        public string Method { get; set; }

        /// <summary>
        /// The parameters.
        /// </summary>
        [DataMember(Name = "params", EmitDefaultValue = true, IsRequired = true, Order = 2)]
        public object[] Params { get; set; }

        /// <summary>
        /// The property name -> index map to provide to the vault script when calling the read method.
        /// Allows specifying which parameters to map to what, useful for providing values from prior
        /// tiers when they become stale.
        /// </summary>
        [DataMember(Name = "map", EmitDefaultValue = false, IsRequired = false, Order = 3)]
        public Dictionary<string, int> Map { get; set; }
    }
}
