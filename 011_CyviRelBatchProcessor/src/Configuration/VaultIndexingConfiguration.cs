/*
 * Concrete indexing settings for a vault: a scan switch, a retrieval mechanism, a segment size, a
 * server-version skip flag and two alternative filter criteria, of which the editor shows only the
 * one matching the retrieval mechanism. Enabled is a view onto VaultScanEnabled. The
 * optional-parameter constructor derives its defaults from the retrieval mechanism and the
 * execution mode, and RunCustomValidation forwards validation to whichever criteria the current
 * mechanism uses.
 */
using CyviRel.BatchProcessor.Configuration.Interfaces;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Applications;

namespace CyviRel.BatchProcessor.Configuration
{
    [Serializable]
    [DataContract]
    [JsonConfEditor]
    public class VaultIndexingConfiguration : IndexingConfiguration
    {
        /// <summary>
        /// Backing field for VaultRetrievalMechanism, so the constructor can set it directly; it is
        /// persisted through that property under managedRetrievalMechanism.
        /// </summary>
        private VaultObjectRetrievalMechanism retrievalMechanism;

        /// <summary>
        /// Hidden in the editor when managedRetrievalMechanism, the stored name of
        /// VaultRetrievalMechanism, is SearchOperations. RunCustomValidation uses these criteria
        /// for RepositoryCrawler.
        /// </summary>
        [DataMember( Name = "vaultFilterCriteria" )]
        [JsonConfEditor( Label = "Filtering Criteria", HideWhen = ".parent._children{ .key == 'managedRetrievalMechanism' && .value == 'SearchOperations' }" )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public override CrawlerFilterCriteria CrawlerFilterCriteria { get; set; } = new CrawlerFilterCriteria();

        /// <summary>
        /// Shown only for SearchOperations, the exact inverse of the condition above. The two
        /// criteria share one label but never appear together.
        /// </summary>
        [DataMember( Name = "vaultSearchFilterCriteria" )]
        [JsonConfEditor( Label = "Filtering Criteria", ShowWhen = ".parent._children{ .key == 'managedRetrievalMechanism' && .value == 'SearchOperations' }" )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public override VaultSearchFilterCriteria VaultSearchFilterCriteria { get; set; } = new VaultSearchFilterCriteria();

        /// <summary>
        /// Has no DataMember of its own. Reads and writes pass through VaultScanEnabled, so the
        /// value is stored under vaultScanEnabled.
        /// </summary>
        public override bool Enabled
        {
            get { return VaultScanEnabled; }
            set { if( VaultScanEnabled != value ) VaultScanEnabled = value; }
        }

        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter constructor,
        /// because C# prefers a candidate that needs no default values. The mechanism then stays at
        /// the enum's default value and the skip flag keeps its true initializer.
        /// </summary>
        public VaultIndexingConfiguration() { }

        public VaultIndexingConfiguration(VaultObjectRetrievalMechanism retrievalMechanism = VaultObjectRetrievalMechanism.RepositoryCrawler, ExecutionModeType executionMode = ExecutionModeType.RunIndefinitely)
        {
            this.retrievalMechanism = retrievalMechanism;
            // RunIndefinitely sets the skip flag and any other execution mode clears it,
            // overriding the field's true initializer.
            this.skipObjectVersionsCreatedByServer = executionMode == ExecutionModeType.RunIndefinitely;

            // SearchOperations switches scanning on at once; for any other mechanism
            // VaultScanEnabled keeps its false initializer.
            if (retrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations)
                this.VaultScanEnabled = true;
        }

        /// <summary>
        /// Specify whether the scanning process is enabled.
        /// </summary>
        [DataMember( Name = "vaultScanEnabled" )]
		[JsonConfEditor( Label = "Enabled", DefaultValue = false )]
		[Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
		public virtual bool VaultScanEnabled { get; set; } = false;

        /// <summary>
        /// Specify how often the document vault should be scanned for changes.
        /// </summary>
        public override uint ChangeCheckIntervalInHours { get; set; } = 0;

        /// <summary>
        /// Specify how often the document vault should be scanned for removed or deleted objects.
        /// </summary>
        public override uint FullReEvaluationIntervalInHours { get; set; } = 0;

        /// <summary>
        /// Specify whether to process server generated object versions
        /// </summary>
        [DataMember( Name = "skipObjectVersionsCreatedByServer" )]
        [JsonConfEditor( Label = "Skip Server Generated Object Versions", HelpText = "Specify whether to process server generated object versions", DefaultValue = true )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public override bool SkipObjectVersionsCreatedByServer
        {
            get { return skipObjectVersionsCreatedByServer; }
            set { if( skipObjectVersionsCreatedByServer != value ) skipObjectVersionsCreatedByServer = value; }
        }
        /// <summary>
        /// Starts as true, matching the editor's DefaultValue; the optional-parameter constructor
        /// may overwrite it.
        /// </summary>
        private bool skipObjectVersionsCreatedByServer = true;

        /// <summary>
        /// Specify whether to index the Document Vault.
        /// </summary>
        public virtual bool IndexDocumentVault { get { return true; } }

        /// <summary>
        /// Specify the IDs of Vault External Repositories to index.
        /// </summary>
        public override List<string> IndexedRepositoryIds { get; } = new List<string>();

        /// <summary>
        /// Specify how managed objects are fetched
        /// </summary>
        [DataMember( Name = "managedRetrievalMechanism" )]
        [JsonConfEditor( Label = "Managed object retrieval mechanism", Hidden = true, HelpText = "Determines how managed objects are fetched from the vault." )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public VaultObjectRetrievalMechanism VaultRetrievalMechanism 
        { 
            // The data-member name managedRetrievalMechanism is the key that the ShowWhen and
            // HideWhen conditions on the two criteria properties test.
            get 
            {
                return retrievalMechanism;
            } 
            set 
            {
                if (retrievalMechanism != value)
                    retrievalMechanism = value;
            }
        }

        /// <summary>
        /// Specify how many objects are fetched at a time in a segmented search
        /// </summary>
        [DataMember( Name = "segmentSize")]
        [JsonConfEditor( Label = "Segment size", Hidden = true, HelpText = "Determines how many objects are fetched at a time in a segmented search." )]
        [Security( ChangeBy = SecurityAttribute.UserLevel.VaultAdmin )]
        public override uint SegmentSize { get; set; } = 100;

        /// <summary>
        /// An iterator: nothing is validated until the result is enumerated, and
        /// VaultRetrievalMechanism is read at that moment rather than when the method is called.
        /// Findings from the selected criteria are passed through unchanged.
        /// </summary>
        public virtual IEnumerable<ValidationFinding> RunCustomValidation(CyviRel.Extensibility.Framework.Applications.VaultApplication application, CyviRel.Extensibility.Applications.IOperationContext operationContext)
        {
            // Only RepositoryCrawler uses CrawlerFilterCriteria; every other mechanism value,
            // SearchOperations included, falls to the else branch.
            if (VaultRetrievalMechanism == VaultObjectRetrievalMechanism.RepositoryCrawler)
            {
                foreach (var item in CrawlerFilterCriteria.RunCustomValidation(application, operationContext))
                {
                    yield return item;
                }
            }
            else
            {
                foreach (var item in VaultSearchFilterCriteria.RunCustomValidation(application, operationContext))
                {
                    yield return item;
                }
            }
        }
    }
}
