/*
 * Runs one batch processor instance of the smart migration. The constructor wires the migration
 * instance model, host service, application context and a logger, refreshes the state's list of
 * outdated vault apps, and builds the object indexers from the configuration. CreateIndexers can
 * be called again later to dispose of and replace the indexers. Vault app extensions are cached by
 * alias in RefreshCacheWithAppExtensions and read back through GetApplicationExtension. Errors and
 * events go to the host service messages, the vault event log and, when diagnostic logging is on,
 * a daily text file in the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
    /// <summary>
    /// Represents a batch processor instance of the smart migration.
    /// </summary>
    public class SmartMigrationComponent : ConfigurableIntelligenceComponent<SmartMigrationMultiConfiguration>, IMessageSink, IBatchProcessorComponent
    {
        #region Constructors

        /// <summary>
        /// The direct cast requires instanceModel to be a MigrationInstanceModel and throws
        /// InvalidCastException for any other implementation. hostService is assigned before
        /// SmartServiceUtilities, which is given this instance and the host service. CreateIndexers
        /// runs last because it reads the fields and the base configuration set above it.
        /// </summary>
        public SmartMigrationComponent(IBatchProcessorApplication application, string instanceId, IInstanceModel instanceModel, SmartMigrationMultiConfiguration configuration, SmartMigrationMultiService hostService) : base(instanceId, configuration)
        {
            this.Name = "M-Files Batch Processor Instance " + instanceId;
            this.instanceModel = (MigrationInstanceModel)instanceModel;
            this.hostService = hostService;
            this.application = application;
            this.ComponentConfiguration = configuration;
            this.SmartServiceUtilities = new SmartServiceUtilities(this, this.hostService);

            this.EnableDiagnosticLogging = configuration.EnableDiagnosticLogging;
            this.Logger = new SmartMigrationLogger(instanceModel.State.Vault, configuration, application.ApplicationContext);

            // The target configuration is narrowed with as, so a target that is not a
            // MigrationConfiguration reaches GetConfiguredApplicationGuids as null.
            instanceModel.State.GenerateOutdatedVaultAppList(
            application.ApplicationContext, hostService.GetConfiguredApplicationGuids(instanceModel.Configuration?.TargetConfiguration as MigrationConfiguration), false);

            if (this.EnableDiagnosticLogging)
            {
                // The file name has no instance id, only year, month and day, so one file per
                // calendar day is shared by every instance writing that day. LogFilename stays
                // null while diagnostics are off.
                LogFilename = Path.GetTempPath() + "SmartMigration_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt";
                this.AddMsg(this.InstanceId, "Logging diagnostic messages to " + LogFilename);
            }

            CreateIndexers();
        }

        #endregion Constructors

        #region Fields and Properties

        /// <summary>
        /// The name of the batch processor instance
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The configuration for the current BatchProcessor instance
        /// </summary>
        public IBatchConfiguration ComponentConfiguration { get; set; }

        /// <summary>
        /// A list of object indexers
        /// </summary>
        public ObjectIndexerCollection ObjectIndexers
        {
            get
            {
                ObjectIndexerCollection collection;

                // Builds a new ObjectIndexerCollection from the list while holding a lock on it,
                // so callers get their own collection object instead of the list that
                // CreateIndexers clears and refills.
                lock (this.indexers)
                {
                    collection = new ObjectIndexerCollection(indexers);
                }

                return collection;
            }
        }

        /// <summary>
        /// CreateIndexers appends the id of each indexer it creates.
        /// </summary>
        public List<string> IndexerIds { get; set; } = new List<string>();

        /// <summary>
        /// The instance model of this instance.
        /// </summary>
        public readonly MigrationInstanceModel instanceModel;
        private readonly IBatchProcessorService hostService;
        private readonly IBatchProcessorApplication application;
        private List<ObjectIndexer> indexers = new List<ObjectIndexer>();
        private readonly Dictionary<int, PropertyDef> cachedPropertyDefs = new Dictionary<int, PropertyDef>();
        private readonly Dictionary<int, int[]> cachedClassWorkflowsWithState = new Dictionary<int, int[]>();
        /// <summary>
        /// Maps a vault app alias to its metadata extractor extension;
        /// RefreshCacheWithAppExtensions fills it and GetApplicationExtension reads it.
        /// </summary>
        private Dictionary<string, IMetadataExtractorComponent> cachedAppExtensions = new Dictionary<string, IMetadataExtractorComponent>();
        private bool EnableDiagnosticLogging { get; set; }
        private string LogFilename { get; set; }

        /// <summary>
        /// The class responsible for storing different file service methods together.
        /// </summary>
        public SmartServiceUtilities SmartServiceUtilities { get; }

        public SmartMigrationLogger Logger { get; set; }

        #endregion Fields and Properties

        #region Methods

        /// <summary>
        /// Only required vault apps that also appear in the well-known list are looked up; all
        /// others are skipped. A found extension is stored under its alias and replaces any earlier
        /// entry. An alias that is not found only produces a host message and leaves any earlier
        /// entry in place. Any exception ends the loop, is reported without an object and is not
        /// rethrown.
        /// </summary>
        public void RefreshCacheWithAppExtensions()
        {
            try
            {
                var wellKnownRequiredVaultApps =
                    WellKnownVaultApps.WellKnownVaultAppList.Select(x => x.Identifier).ToList();

                foreach (var vaultApp in base.Configuration.RequiredVaultApps)
                {
                    if (wellKnownRequiredVaultApps.Contains(vaultApp))
                    { // only well-known vault apps are cached
                        IMetadataExtractorComponent matchingExtension = null;
                        // The extension arrives through the setter callback, and a
                        // matchingExtension that is still null when the call returns counts as not
                        // found.
                        this.application.ApplicationContext.ServerAccess
                        .ApplicationExtensions.InstallApplicationExtensionSetterByAlias<IMetadataExtractorComponent>(vaultApp, null, extension => matchingExtension = extension);
                        if (matchingExtension == null)
                        {
                            // First cannot fail here, because the alias already passed the
                            // Contains check against the same list.
                            var attempt =
                                WellKnownVaultApps.WellKnownVaultAppList
                                    .Where(x => x.Identifier.Equals(vaultApp))
                                    .First().Label;

                            this.AddMsg(this.instanceModel.State.InstanceId,
                                "Unable to use " + attempt +
                                "; application extension with alias " + vaultApp + " not found.");
                        }
                        else if (cachedAppExtensions.ContainsKey(vaultApp))
                        {
                            cachedAppExtensions[vaultApp] = matchingExtension as IMetadataExtractorComponent;
                        }
                        else
                        {
                            cachedAppExtensions.Add(vaultApp, matchingExtension as IMetadataExtractorComponent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.AddMsg(this.instanceModel.State.InstanceId,
                    "had an error while filling App extension cache.");
                this.ReportException(ex, null);
            }
        }

        /// <summary>
        /// Returns null for an alias that was never cached, for example before
        /// RefreshCacheWithAppExtensions has run.
        /// </summary>
        public IMetadataExtractorComponent GetApplicationExtension(string vaultAppId)
        {
            this.cachedAppExtensions.TryGetValue(vaultAppId, out var result);
            return result;
        }

        /// <summary>
        /// Existing indexers are disposed of and cleared first, so a repeated call replaces the
        /// list instead of growing it. At most one indexer is created, and only when an external
        /// repository is configured with scanning enabled. All of this runs under a lock on the
        /// host's instance model collection.
        /// </summary>
        public void CreateIndexers()
        {
            lock (this.hostService.InstanceModelManager.InstanceModels)
            {
                this.indexers.ForEach(indexer => indexer.Dispose());
                this.indexers.Clear();
                var configuration = base.Configuration.MigrationConfiguration;

                if (configuration.ExternalRepository != null &&
                    configuration.ExternalRepository.ScanEnabled)
                {
                    // The id is the instance id followed by _1, so instance abc gives abc_1.
                    var indexId = this.InstanceId + "_1".ToString();
                    this.indexers.Add(new ObjectIndexer(
                        id: indexId,
                        targetConfiguration: configuration,
                        indexingConfiguration: configuration.ExternalRepository,
                        application: this.application,
                        this.instanceModel,
                        this,
                        changeCheckIntervalInHours: base.Configuration.ChangeCheckIntervalInHours,
                        fullReEvaluationIntervalInHours: base.Configuration.FullReEvaluationIntervalInHours,
                        base.Configuration.ExecutionMode != ExecutionModeType.RunIndefinitely,
                        base.Configuration.AllowIncompleteMetadata));
                    this.IndexerIds.Add(indexId);
                }
            }
        }

        /// <summary>
        /// Write event information to the Windows Event log
        /// </summary>
        /// <param name="objid">Id of the object to log</param>
        /// <param name="reason">Event reported</param>
        public void LogEvent(ObjID objid, string reason)
        {
            var entry = new Dictionary<string, string>();

            entry.Add("ObjectId", objid.ID.ToString());
            entry.Add("Result", reason);

            // Builds an entry element with one child element per pair, ObjectId and Result, and
            // adds its text as a custom vault event log entry.
            var doc = new XElement("entry",
              from keyValue in entry
              select new XElement(keyValue.Key, keyValue.Value));

            this.application.ApplicationContext.PermanentVault.EventLogOperations
                .AddCustomEventEntry("M-Files Smart Migration", doc.ToString());
        }

        /// <summary>
        /// Write event information to the Windows Event log
        /// </summary>
        /// <param name="objid">Id of the object to log</param>
        /// <param name="reason">Event reported</param>
        public void LogEvent(ObjectVersion objVer, string reason)
        {
            // Works like the ObjID overload, but takes the ID from the version's ObjVer and also
            // records the version's title as ObjectName.
            var entry = new Dictionary<string, string>();

            entry.Add("ObjectId", objVer.ObjVer.ID.ToString());
            entry.Add("ObjectName", objVer.Title);
            entry.Add("Result", reason);

            var doc = new XElement("entry",
              from keyValue in entry
              select new XElement(keyValue.Key, keyValue.Value));

            this.application.ApplicationContext.PermanentVault.EventLogOperations
                .AddCustomEventEntry("M-Files Smart Migration", doc.ToString());
        }

        /// <summary>
        /// Write exception information to the Windows Event log and print it to the M-Files admin console
        /// </summary>
        /// <param name="e">Exception to report</param>
        /// <param name="objid">Id of the object that is currently being processed</param>
        public void ReportException(Exception e, ObjID objid = null)
        {
            // With an object, the console line names the object ID and puts the message on a new
            // line. The exception also goes to the server event log, and to the diagnostic file
            // only if diagnostic logging is on.
            if (objid == null)
            {
                this.hostService.AddMsg(this.InstanceId, "Analyzer error: " + e.Message);
            }
            else
            {
                this.hostService.AddMsg(this.InstanceId, "Analyzer error (with object " + objid.ID + "):" + Environment.NewLine + e.Message);
            }

            this.application.ApplicationContext.ServerAccess.Log.WriteToEventLog("M-Files Smart Migration", e);
            this.ReportDiagnosticsMessage(e.Message, objid);
        }

        internal void AddMsg(string instanceId, String message)
        {
            this.hostService.AddMsg(instanceId, message);
        }

        public void ReportDiagnosticsMessage(Exception exception, string message)
        {
            this.ReportDiagnosticsMessage(exception, message, null);
        }

        /// <summary>
        /// The overloads chain down to the string and ObjID version. For example, the message Read
        /// failed and an exception message Timeout become Read failed; Exception Message: Timeout.
        /// </summary>
        public void ReportDiagnosticsMessage(Exception exception, string message, ObjID objid)
        {
            string fullMessage = message + "; Exception Message: " + exception.Message;
            this.ReportDiagnosticsMessage(fullMessage, objid);
        }

        public void ReportDiagnosticsMessage(string message, ObjID objid)
        {
            // Returning here also keeps the null LogFilename from being used when diagnostics are
            // off.
            if (!EnableDiagnosticLogging)
            {
                return;
            }

            // Null characters in the object's JSON form become spaces, and a null object is shown
            // as <no object>.
            var objectDebugString = objid?.ToJSON()?.Replace('\0', ' ') ?? "<no object>";
            string fullMessage = DateTime.Now.ToString() + " - object '" + objectDebugString + "': " + message;
            try
            {
                // The same line goes to the file and to the host. If the append throws, only a
                // host message carrying the original text and the write error is sent, and no
                // exception escapes.
                File.AppendAllText(this.LogFilename, fullMessage + Environment.NewLine);
                this.hostService.AddMsg(this.InstanceId, fullMessage + Environment.NewLine);
            }
            catch (Exception e)
            {
                this.hostService.AddMsg(this.InstanceId, "Error writing to log. Original Message: " + fullMessage +
                    ";" + Environment.NewLine + "Write to log error message: " + e.Message);
            }
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        protected override void Decommission()
        {
            base.Decommission();
        }

        /// <summary>
        /// The command ID for showing the details for the given session.
        /// </summary>
        internal static readonly string ShowDetailsCommandId = "ShowDetails";
        #endregion Methods
    }
}
