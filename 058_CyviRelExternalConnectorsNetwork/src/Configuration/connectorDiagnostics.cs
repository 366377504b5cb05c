/*
 * Writes timestamped diagnostic lines through the process-wide System.Diagnostics.Trace when
 * logging is enabled in the declaration's debug options, and can also dump Active Directory domain
 * and forest details. The constructor decides once whether logging is enabled and registers a
 * file-backed listener named after the connection's display name, unless a listener with that name
 * already exists. As a result, instances for the same display name share one log file. Every
 * public method returns immediately when logging is disabled. Because Trace is global, each line
 * goes to every registered listener, not just this one.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using System;
using System.DirectoryServices.ActiveDirectory;
using System.IO;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration
{
    public class ConnectorDiagnostics
    {
        private bool Enabled { get; }
        private LoggingSensitivityLevel SensitivityLevel { get; }

        public ConnectorDiagnostics(RepositoryConnectorConfiguration<ConfigurationRoot> connectionParameters, string path)
        {
            var loggingOptions = connectionParameters.Declaration.DebugOptions.LoggingOptions;
            // Logging is on only when it is enabled and the level is NormalOperation. Any other
            // level turns diagnostics off for this instance.
            this.Enabled = loggingOptions.Enabled && loggingOptions.LoggingLevel == ErrorReportingLevel.NormalOperation;
            this.SensitivityLevel = loggingOptions.SensitivityLevel;

            if (Enabled)
            {
                var listenerName = connectionParameters.DisplayName + "-nfc-trace-listener";

                // Searching by name stops each new instance from adding another listener that
                // writes to the same file. The names are compared case-sensitively.
                var foundExistingListener = false;
                foreach (var listener in System.Diagnostics.Trace.Listeners)
                {
                    if (((System.Diagnostics.TraceListener)listener).Name == listenerName)
                    {
                        foundExistingListener = true;
                        break;
                    }
                }

                if (!foundExistingListener)
                {
                    // For example, the display name "Archive" gives the listener
                    // "Archive-nfc-trace-listener" and the file
                    // "Archive-nfc-trace-listener-debug.log" under path.
                    var textWriterTraceListener = new System.Diagnostics.TextWriterTraceListener(
                        Path.Combine(path, listenerName + "-debug.log"),
                        listenerName);

                    System.Diagnostics.Trace.Listeners.Add(textWriterTraceListener);
                }
            }
        }

        /// <summary>
        /// Domain and forest details are reported only at the ExtremelySensitiveData sensitivity
        /// level. The domain report runs first, then the forest report, and a flush follows so the
        /// output reaches the file.
        /// </summary>
        public void ReportDomainAndForestDiagnostics()
        {
            if (!Enabled || !SensitivityLevel.CanLogData(LoggingSensitivityLevel.ExtremelySensitiveData))
                return;

            ReportDomainDiagnostics();
            ReportForestDiagnostics();
            this.Flush();
        }

        /// <summary>
        /// The sensitive part is appended after " - " only at the ExtremelySensitiveData level. For
        /// example, ("Opening", "\\srv\x") is written as "Opening - \\srv\x" at that level and as
        /// "Opening" otherwise.
        /// </summary>
        public void ReportTextWithSensitivity(string message, string sensitivePart)
        {
            if (!Enabled)
                return;

            var textToWrite = message;

            if(this.SensitivityLevel.CanLogData(LoggingSensitivityLevel.ExtremelySensitiveData))
            {
                textToWrite += " - " + sensitivePart;
            }

            ReportTextImpl(textToWrite);
        }

        public void ReportText(string message)
        {
            if (!Enabled)
                return;

            ReportTextImpl(message);
        }

        /// <summary>
        /// Any exception raised while flushing is swallowed, so flushing never fails the caller.
        /// </summary>
        public void Flush()
        {
            if (!Enabled)
                return;

            try
            {
                System.Diagnostics.Trace.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each line is a UTC timestamp in the yyyy-MM-dd-THH:mm:ss.fffZ format, then the managed
        /// thread id in parentheses, then the message. This method does not flush.
        /// </summary>
        private void ReportTextImpl(string message)
        {
            System.Diagnostics.Trace.WriteLine(
                DateTime.UtcNow.ToString("yyyy-MM-dd-THH:mm:ss.fffZ") + " " + 
              string.Format("({0}): {1}", System.Threading.Thread.CurrentThread.ManagedThreadId, message));
        }

        /// <summary>
        /// Finds a domain controller of the current domain to get its site name, then tries each
        /// global catalog in that site, and then lists the forest's domains and trust
        /// relationships. The outer catch logs any failure instead of throwing it.
        /// </summary>
        private void ReportForestDiagnostics()
        {
            try
            {
                ReportTextImpl("Getting the current forest.");
                
                using (var currentForest = Forest.GetCurrentForest())
                {
                    ReportTextImpl("Checking if we can connect to the global catalog.");
                    using (var currentDomain = Domain.GetCurrentDomain())
                    {
                        var domainController = System.DirectoryServices.ActiveDirectory.DomainController.FindOne(
                            new DirectoryContext(DirectoryContextType.Domain, currentDomain.Name));

                        foreach (GlobalCatalog globalCatalog in currentForest.FindAllGlobalCatalogs(domainController.SiteName))
                        {
                            try
                            {
                                // Reading the Domain property is the entire check. An exception
                                // here marks only this catalog as failed, and the loop continues
                                // with the next one.
                                string name = globalCatalog.Domain.Name;
                                ReportTextImpl("Global catalog " + globalCatalog.Name + " check OK, domain name: " + name + ".");
                            }
                            catch (Exception ex)
                            {
                                ReportTextImpl(
                                    "Global catalog " + globalCatalog.Name + " check failed: " + ex.Message +
                                    "\n" + ex.StackTrace);
                            }
                        }
                    }

                    ReportTextImpl("Getting all trust relationships for forest " + currentForest.Name + ".");
                    foreach (Domain currentForestDomain in currentForest.Domains)
                    {
                        ReportTextImpl("Domain in forest: " + currentForestDomain.Name);
                    }

                    var relationships = currentForest.GetAllTrustRelationships();

                    ReportTextImpl($"Found {relationships.Count} trust relationships.");

                    foreach (TrustRelationshipInformation relationship in relationships)
                    {
                        ReportTextImpl(
                            "Forest relationship: " + relationship.SourceName + " and " + relationship.TargetName + ": " +
                            $"{relationship.TrustDirection}, {relationship.TrustType}.");
                    }
                }
            }
            catch (Exception ex)
            {
                ReportTextImpl("Getting forest information failed: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Logs the current domain's parent, its child domains and its trust relationships. Any
        /// failure is written to the log instead of being thrown.
        /// </summary>
        private void ReportDomainDiagnostics()
        {
            try
            {
                ReportTextImpl("Getting the current domain.");
                
                using (var currentDomain = Domain.GetCurrentDomain())
                {
                    ReportTextImpl("Getting all trust relationships for domain " + currentDomain.Name);
                    ReportTextImpl($"Parent domain: {currentDomain.Parent}");
                    foreach (Domain child in currentDomain.Children)
                    {
                        ReportTextImpl("Child domain: " + child.Name);
                    }
                    var relationships = currentDomain.GetAllTrustRelationships();

                    ReportTextImpl($"Found {relationships.Count} trust relationships");
                    foreach (TrustRelationshipInformation relationship in relationships)
                    {
                        ReportTextImpl(
                            "Domain relationship: " + relationship.SourceName + " and " + relationship.TargetName + ": " +
                            $"{relationship.TrustDirection}, {relationship.TrustType}");
                    }
                }
            }
            catch (Exception ex)
            {
                ReportTextImpl("Getting domain information failed: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }
    }
}
