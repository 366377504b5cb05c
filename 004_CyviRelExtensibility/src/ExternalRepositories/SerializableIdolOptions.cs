/*
 * Serializable form of IdolOptions carrying the engine version, host name, an index name override,
 * six port numbers and nested supplementary options. Every value lives in a settable DataMember
 * property whose serialized name is the base member's name, and each override returns that backing
 * value. The copy constructor takes any IdolOptions and copies each value, wrapping the nested
 * supplementary options in their own serializable copy.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableIdolOptions : IdolOptions
    {
        /// <summary>
        /// For the enum, the member whose underlying value is 0 is the default and so is left out
        /// of serialized output.
        /// </summary>
        [DataMember(Name = nameof(Version), EmitDefaultValue = false)]
        public IdolVersion VersionData { get; set; }

        [DataMember(Name = nameof(Hostname), EmitDefaultValue = false)]
        public string HostnameData { get; set; }

        [DataMember(Name = nameof(IndexNameOverride), EmitDefaultValue = false)]
        public string IndexNameOverrideData { get; set; }

        /// <summary>
        /// Ports are ushort, so each is limited to 0 through 65535; a port of 0 is not written, and
        /// reading a document without it gives 0.
        /// </summary>
        [DataMember(Name = nameof(ServerIndexingPort), EmitDefaultValue = false)]
        public ushort ServerIndexingPortData { get; set; }

        [DataMember(Name = nameof(ServerAciPort), EmitDefaultValue = false)]
        public ushort ServerAciPortData { get; set; }

        [DataMember(Name = nameof(DistributedIndexingPort), EmitDefaultValue = false)]
        public ushort DistributedIndexingPortData { get; set; }

        [DataMember(Name = nameof(DistributedAciPort), EmitDefaultValue = false)]
        public ushort DistributedAciPortData { get; set; }

        [DataMember(Name = nameof(DistributedAciPortForDah), EmitDefaultValue = false)]
        public ushort DistributedAciPortForDahData { get; set; }

        [DataMember(Name = nameof(DistributedAciPortForDih), EmitDefaultValue = false)]
        public ushort DistributedAciPortForDihData { get; set; }

        [DataMember(Name = nameof(SupplementaryOptions), EmitDefaultValue = false)]
        public SerializableSupplementaryIdolOptions SupplementaryOptionsData { get; set; }

        public override IdolVersion Version => VersionData;

        public override string Hostname => HostnameData;

        public override string IndexNameOverride => IndexNameOverrideData;

        public override ushort ServerIndexingPort => ServerIndexingPortData;

        public override ushort ServerAciPort => ServerAciPortData;

        public override ushort DistributedIndexingPort => DistributedIndexingPortData;

        public override ushort DistributedAciPort => DistributedAciPortData;

        public override ushort DistributedAciPortForDah => DistributedAciPortForDahData;

        public override ushort DistributedAciPortForDih => DistributedAciPortForDihData;

        public override SupplementaryIdolOptions SupplementaryOptions => SupplementaryOptionsData;

        public SerializableIdolOptions()
        {
        }

        /// <summary>
        /// Local must not be null; strings are assigned by reference, which needs no copy because
        /// .NET strings are immutable.
        /// </summary>
        public SerializableIdolOptions(IdolOptions local)
        {
            VersionData = local.Version;
            HostnameData = local.Hostname;
            IndexNameOverrideData = local.IndexNameOverride;
            ServerIndexingPortData = local.ServerIndexingPort;
            ServerAciPortData = local.ServerAciPort;
            DistributedIndexingPortData = local.DistributedIndexingPort;
            DistributedAciPortData = local.DistributedAciPort;
            DistributedAciPortForDahData = local.DistributedAciPortForDah;
            DistributedAciPortForDihData = local.DistributedAciPortForDih;
            // Only the nested options get a new object; a null there stays null and is omitted
            // when written.
            SupplementaryOptionsData = local.SupplementaryOptions == null ? null : new SerializableSupplementaryIdolOptions(local.SupplementaryOptions);
        }
    }
}
