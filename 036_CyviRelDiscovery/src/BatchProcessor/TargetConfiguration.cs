/*
 * Describes which repositories a processing run targets: the current vault, external repositories,
 * or both, chosen by ObjectType. It exposes the vault and external settings through the base-typed
 * properties VaultConfiguration and ExternalRepositories. From these it decides whether a crawler
 * is needed, and it gathers validation findings from itself, the vault settings and each scanned
 * external repository. The editor's ShowWhen rules reveal the vault and external sections
 * depending on the chosen object type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;

namespace CyviRel.Discovery.BatchProcessor
{

    [Serializable]
    [DataContract]
    [JsonConfEditor]
    public class TargetConfiguration : ITargetConfiguration
    {

        /// <summary>
        /// Backing field for ObjectType, which the constructor sets to Managed.
        /// </summary>
        private CyviRel.BatchProcessor.Configuration.ObjectType objectType;

        [DataMember(Name = "objectType")]
        [JsonConfEditor(Label = "Objects to Be Processed", HelpText = "Specify the types of objects to process. \r\nManaged: The service processes only managed objects (objects with M-Files metadata). \r\nUnmanaged: The service processes only unmanaged objects. \r\nBoth: The service processes managed and unmanaged objects.", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public CyviRel.BatchProcessor.Configuration.ObjectType ObjectType
        {
            get { return objectType; }
            set
            {
                if (objectType != value)
                {
                    objectType = value;
                }
            }
        }
        
        /// <summary>
        /// Shown in the editor only when objectType is neither Unmanaged nor Unspecified, that is,
        /// for Managed or Both.
        /// </summary>
        [DataMember(Name = "vaultIndexingConfiguration")]
        [JsonConfEditor(Label = "This Vault", ShowWhen = ".parent._children{ .key == 'objectType' && .value != 'Unmanaged' && .value != 'Unspecified' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public CyviRel.BatchProcessor.Configuration.VaultIndexingConfiguration VaultIndexingConfiguration { get; set; }
        

        /// <summary>
        /// Builds a new list on every read by casting each external repository configuration to
        /// IndexingConfiguration, so adding to or removing from the returned list leaves
        /// ExternalRepositoryIndexingConfigurations unchanged.
        /// </summary>
        public List<IndexingConfiguration> ExternalRepositories
        {
            get
            {
                return ExternalRepositoryIndexingConfigurations.Cast<IndexingConfiguration>().ToList();
            }
        }

        /// <summary>
        /// Returns the same object as VaultIndexingConfiguration, typed as its base; WillUseCrawler
        /// casts it back to read the retrieval mechanism.
        /// </summary>
        public IndexingConfiguration VaultConfiguration
        {
            get
            {
                return VaultIndexingConfiguration;
            }
        }


        /// <summary>
        /// Starts as an empty list and is shown for every object type except Unspecified, so it
        /// stays visible for Managed as well.
        /// </summary>
        [DataMember(Name = "externalRepositoryIndexingConfigurations")]
        [JsonConfEditor(Label = "External Repositories", ChildName = "Connection", ShowWhen = ".parent._children{ .key == 'objectType' && .value != 'Unspecified' }")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
        public List<CyviRel.BatchProcessor.Configuration.ExternalRepositoryIndexingConfiguration> ExternalRepositoryIndexingConfigurations { get; set; } = new List<CyviRel.BatchProcessor.Configuration.ExternalRepositoryIndexingConfiguration>();

        /// <summary>
        /// A new instance always has a vault configuration and targets managed objects.
        /// </summary>
        public TargetConfiguration()
        {
            this.VaultIndexingConfiguration = new CyviRel.BatchProcessor.Configuration.VaultIndexingConfiguration();
            objectType = CyviRel.BatchProcessor.Configuration.ObjectType.Managed;
        }

        /// <summary>
        /// True for Managed or Both when the vault configuration is enabled and retrieves through
        /// the repository crawler. For Unmanaged, true when any external repository is enabled.
        /// Example: Both, with the vault not using the crawler, returns false even if external
        /// repositories are enabled, because the Unmanaged branch is never reached.
        /// </summary>
        public bool WillUseCrawler()
        {

            if ( ( ObjectType == CyviRel.BatchProcessor.Configuration.ObjectType.Managed
                || ObjectType == CyviRel.BatchProcessor.Configuration.ObjectType.Both)
                && ( VaultConfiguration.Enabled
                        && (VaultConfiguration as CyviRel.BatchProcessor.Configuration.VaultIndexingConfiguration).VaultRetrievalMechanism == 
                            CyviRel.BatchProcessor.Configuration.VaultObjectRetrievalMechanism.RepositoryCrawler))
            {
                return true;
            }
            else if ( ObjectType == CyviRel.BatchProcessor.Configuration.ObjectType.Unmanaged)
            {
                return ExternalRepositories.Any( x => x.Enabled);
            }

            return false;
        }

        /// <summary>
        /// An iterator, so nothing runs until the findings are enumerated. An Unspecified object
        /// type yields an error but does not stop the remaining checks. Vault findings follow only
        /// when VaultScanEnabled is set, then those of each external repository with ScanEnabled,
        /// in list order.
        /// </summary>
        public IEnumerable<ValidationFinding> RunCustomValidation(VaultApplication application, IOperationContext operationContext)
        {

            if (ObjectType == CyviRel.BatchProcessor.Configuration.ObjectType.Unspecified)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Declaration",
                    "Target Repository",
                    "Configuration",
                    "Please specify Object type.");
            }

            if (VaultIndexingConfiguration.VaultScanEnabled)
            {
                // Iterate over the findings and return them.
                foreach (var finding in this.VaultIndexingConfiguration.RunCustomValidation(application, operationContext))
                    yield return finding;
            }    
            
            foreach (var repository in ExternalRepositoryIndexingConfigurations)
            {
                if ( repository.ScanEnabled)
                {
                    // Iterate over the findings and return them.
                    foreach (var finding in repository.RunCustomValidation(application, operationContext))
                        yield return finding;
                }

            }
        }

    }
}
