using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// Defines the standard configuration for intelligence services.
    /// </summary>
    /// <typeparam name="TConfig">The custom configuration type.</typeparam>
    [DataContract]
    public class IntelligenceServiceConfiguration<TConfig> : IntelligenceServiceConfiguration
        where TConfig : class, new()
    {
        /// <summary>
        /// Any service specific extra configuration.
        /// </summary>
        [DataMember(Order = 2, Name = "customConfiguration")]
        [JsonConfEditor(Label = "Service-Specific Settings")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public TConfig CustomConfiguration { get; set; } = new TConfig();
    }
}
