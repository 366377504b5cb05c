using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;
using System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain
{
    /// <summary>
    /// Source for an individual key in a named value namespace.
    /// </summary>
    [System.Serializable, DataContract]
    public class NamedValueKeySource
        : Source
    {
        /// <summary>
        /// The value for <see cref="Source.TypeName"/> on instances of this class.
        /// </summary>
        public const string SourceTypeName = "NamedValueKey";

        /// <summary>
        /// The source type name.
        /// </summary>
        public override string TypeName => SourceTypeName;

        /// <summary>
        /// The namespace type.
        /// </summary>
        [DataMember(Name="type", IsRequired=true, EmitDefaultValue=true, Order=1)]
        public MFNamedValueType Type { get; set; }

        /// <summary>
        /// The namespace name.
        /// </summary>
        [DataMember(Name="namespace", IsRequired=true, EmitDefaultValue=true, Order=2)]
        public string Namespace { get; set; }

        /// <summary>
        /// The key name.
        /// </summary>
        [DataMember(Name="key", IsRequired=true, EmitDefaultValue=true, Order=3)]
        public string Key { get; set; }

        /// <summary>
        /// Reads the value stored on this key.
        /// </summary>
        /// <param name="vault">vault reference.</param>
        /// <returns>The stored value or null.</returns>
        public string ReadValue(Vault vault)
        {
            // The whole namespace is read on every call; only the value under Key is used, and a
            // missing key gives null rather than an exception.
            var namedValues = vault.NamedValueStorageOperations.GetNamedValues(Type, Namespace);
            if(namedValues.Contains(Key))
            {
                // The cast assumes the stored value is a string; a non-string value under this key
                // would throw InvalidCastException here.
                return (string) namedValues[Key];
            }
            return null;
        }

        /// <summary>
        /// Saves a value to this key.
        /// </summary>
        /// <remarks>This can only save string values, as per recommended practice.</remarks>
        /// <param name="vault">Vault reference.</param>
        /// <param name="value">The value to store.</param>
        public void SaveValue(Vault vault, string value)
        {
            // Read-modify-write: the namespace is loaded in full so that SetNamedValues writes
            // back every other key unchanged along with this one.
            var namedValues = vault.NamedValueStorageOperations.GetNamedValues(Type, this.Namespace);
            namedValues[Key] = value;
            // Another writer that saves the same namespace between the read and this write can
            // have its change overwritten.
            vault.NamedValueStorageOperations.SetNamedValues(Type, Namespace, namedValues);
        }
    }
}
