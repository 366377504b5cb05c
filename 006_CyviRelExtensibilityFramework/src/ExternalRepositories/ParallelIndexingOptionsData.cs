using System;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
	/// <summary>
	/// Holds the parallel indexing options.
	/// This object is used for configuring the system.  Changes to this are not immediately
	/// applied to the system.
	/// </summary>
	[Serializable]
	[DataContract]
    [JsonConfEditor(UseNonPublicMembers = true)]
    public class ParallelIndexingOptionsData : ParallelIndexingOptions
    {
        /// <summary>
        /// Defines how many indexer processes are launched to index the repository.
        /// </summary>
        public override uint ParallelIndexers => ParallelIndexersData;

        /// <summary>
        /// Should we minimize the amount of work the object discovery algorithm does at the expense of not detecting files which are behind deleted file system directories.
        /// </summary>
        public override bool MinimizeObjectDiscoveryWork => MinimizeObjectDiscoveryWorkData;

        /// <summary>
        /// Defines how many indexer processes are launched to index the repository.
        /// </summary>
        [DataMember(Name = "parallelIndexerCount", IsRequired = false, Order = 1)]
        [JsonConfEditor(Label = "Number of Parallel Indexers", DefaultValue = 1, HelpText = "Defines how many indexer processes are launched to index the repository. The number of indexers should be proportional to the number of available CPUs, the amount of system memory on the server, and the speed of the storage system. Normally, no more than four indexer processes should be launched when the storage system is built on top of traditional spinning hard disk drives. Changing the number of parallel indexers causes all indexers to use the progressof the least advanced indexer as their baseline.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VAFAdministrator)]
        internal uint ParallelIndexersData { get; set; } = 1;

        /// <summary>
        /// Should we minimize the amount of work the object discovery algorithm does at the expense of not detecting files which are behind deleted file system directories.
        /// </summary>
        [DataMember(Name = "minimizeObjectDiscoveryWork", IsRequired = false, Order = 2)]
        [JsonConfEditor(Hidden = true, DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VAFAdministrator)]
        internal bool MinimizeObjectDiscoveryWorkData { get; set; } = false;

    }
}
