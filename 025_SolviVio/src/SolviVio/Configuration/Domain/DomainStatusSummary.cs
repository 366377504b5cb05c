using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// The status summary of an individual component within a configuration domain.
    /// </summary>
    [Serializable, DataContract]
    public class DomainStatusSummary
    {
        /// <summary>
        /// The overall status of the configuration check.
        /// </summary>
        [DataMember(Name = "status"), Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        public DomainStatus Status { get; set; }

        /// <summary>
        /// A user-friendly short text describing the error.
        /// </summary>
        /// <remarks>Required if <see cref="DomainStatus"/> is anything other than <see cref="SolviVio.Configuration.Interfaces.Domain.DomainStatus.Enabled"/></remarks>
        [DataMember(Name="label")]
        public string Label { get; set; }

        /// <summary>
        /// A user-friendly HTML formatted description
        /// </summary>
        [DataMember(Name="description")]
        public string Description { get; set; }
    }

}
