/*
 * Serializable form of ParallelIndexingOptions holding an indexer count and a flag in DataMember
 * properties named after the base members; the overrides return them and the copy constructor
 * fills them from any ParallelIndexingOptions.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class SerializableParallelIndexingOptions : ParallelIndexingOptions
    {
        /// <summary>
        /// A count of 0 is the uint default, so it is left out of output and read back as 0.
        /// </summary>
        [DataMember(Name = nameof(ParallelIndexers), EmitDefaultValue = false)]
        public uint ParallelIndexersData { get; set; }

        [DataMember(Name = nameof(MinimizeObjectDiscoveryWork), EmitDefaultValue = false)]
        public bool MinimizeObjectDiscoveryWorkData { get; set; }

        public override uint ParallelIndexers => ParallelIndexersData;

        public override bool MinimizeObjectDiscoveryWork => MinimizeObjectDiscoveryWorkData;

        public SerializableParallelIndexingOptions()
        {
        }

        public SerializableParallelIndexingOptions(ParallelIndexingOptions local)
        {
            ParallelIndexersData = local.ParallelIndexers;
            MinimizeObjectDiscoveryWorkData = local.MinimizeObjectDiscoveryWork;
        }
    }
}
