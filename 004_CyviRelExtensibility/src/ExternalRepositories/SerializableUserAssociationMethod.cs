using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// User association method with serialization support.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [System.Serializable]
    public class SerializableUserAssociationMethod : UserAssociationMethod
    {
        /// <summary>
        /// This property has a private setter; the DataContract serializer writes its value out and
        /// assigns it when reading.
        /// </summary>
        [DataMember(Name = "Name", EmitDefaultValue = false)]
        public string NameData { get; private set; }

        [DataMember(Name = "Enabled", EmitDefaultValue = false)]
        public bool EnabledData { get; private set; }

        public override string Name => NameData;

        public override bool Enabled => EnabledData;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SerializableUserAssociationMethod()
        {
        }

        /// <summary>
        /// Serializable copy constructor.
        /// </summary>
        public SerializableUserAssociationMethod(UserAssociationMethod local)
        {
            // Takes a snapshot of the source's Enabled and Name at construction time.
            EnabledData = local.Enabled;
            NameData = local.Name;
        }
    }
}
