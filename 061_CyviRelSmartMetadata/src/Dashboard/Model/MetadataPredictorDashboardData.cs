using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.SmartMetadata.Remote;

namespace CyviRel.SmartMetadata.Dashboard.Model
{
    /// <summary>
    /// Dashboard state for the metadata predictor, combining model statuses, classifier status,
    /// name lookups and the result of the outdated vault application check.
    /// </summary>
    public class MetadataPredictorDashboardData : IntelligenceServiceDashboardData
    {
        /// <summary>
        /// A collection of the model statuses that were retrieved
        /// </summary>
        public IEnumerable<DashboardModelStatus> ModelStatuses { get; set; }

        /// <summary>
        /// True if there were problems retrieving the model statuses.
        /// </summary>
        public bool ModelStatusWarning { get; set; }

        /// <summary>
        /// Model statuses that match hidden configurations
        /// </summary>
        public IEnumerable<DashboardModelStatus> HiddenStatuses { get; set; }

        /// <summary>
        /// Model statuses that match at least one existing configuration
        /// </summary>
        public IEnumerable<DashboardModelStatus> DisplayStatuses { get; set; }

        /// <summary>
        /// The classifier model information
        /// </summary>
        public DashboardClassifierModelStatus ClassifierModelStatus { get; set; }

        /// <summary>
        /// The last calculated model training trigger times per model
        /// </summary>
        public Dictionary<ModelIdentifier, DateTime> LastTrainTriggerTime { get; set; } = new Dictionary<ModelIdentifier, DateTime>();

        /// <summary>
        /// Lookup for property names (property def ID -> Name)
        /// </summary>
        public Dictionary<int, string> PropertyNameById { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Lookup for class names (class def ID -> Name)
        /// </summary>
        public Dictionary<int, string> ClassNameById { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Retrieval state of configuration information
        /// </summary>
        public AsyncRequestState ConfigState { get; set; } = new AsyncRequestState();

        /// <summary>
        /// Retrieval state of status information
        /// </summary>
        public AsyncRequestState StatusState { get; set; } = new AsyncRequestState();

        /// <summary>
        /// True if there are any configuration errors in MFConfigurationValidationService.Errors
        /// </summary>
        public bool HasConfigurationErrors { get; set; }

        /// <summary>
        /// Flag that indicates whether we've successfully retrieved vault app information to determine potential outdated apps.
        /// </summary>
        public bool SuccessfullyRetrievedInstalledVaultApps { get; set; }

        /// <summary>
        /// Flag that indicates whether connections to the AI General Services were not possible
        /// </summary>
        public ServerConnectionStatus ServerStatus { get; set; }

        /// <summary>
        /// The retrieval state of the remote classifier
        /// </summary>
        public ClassifierModelRetrievalState ClassifierRetrievalState { get; set; }

        /// <summary>
        /// Generates a list of vault applications that are outdated.
        /// This operation is executed every time the dashboard is loaded, but will not repeat checks, once an outdated vault application list is identified.
        /// </summary>
        /// <param name="applicationContext">Context of the vault application Intelligence Services are attached to.</param>
        public void GenerateOutdatedVaultAppList(IApplicationContext applicationContext)
        {
            // Return early, once we have successfully retrieved vault apps, since we did check for outdated ones.
            if (this.SuccessfullyRetrievedInstalledVaultApps == true)
                return;

            // Fetch outdated application only, if the app framework version supports it.
            if (new ApplicationFlaggedFeatures(applicationContext).F46393_VaultAppDependencies == true)
            {
                // Dependencies are declared in manifest.xml of current vault application, and will reference a specific version of the dependency.
                var dependencies = applicationContext.ApplicationInfo.ApplicationDependencies;
                // If this returns nothing, the flag stays false and the whole check runs again on
                // the next dashboard load.
                var installedApps = applicationContext.ServerAccess.ApplicationExtensions.GetInstalledApplicationInfo();

                // Check that we have found some installed apps.
                // This should always be the case, since the manifest.xml specifies the seed vault apps as potential dependencies.
                if (installedApps.Any() == true)
                {
                    // Set before the comparison loops, so a later call returns early even if a
                    // version string fails to parse below and OutdatedApplications is never
                    // assigned.
                    this.SuccessfullyRetrievedInstalledVaultApps = true;
                    // A hash set, so a dependency that is both missing and older, or matched by
                    // several installed apps, is added only once as far as ApplicationInfo
                    // equality allows.
                    HashSet<ApplicationInfo> outdatedApps = new HashSet<ApplicationInfo>();

                    // Check for missing dependencies with custom mappings, which otherwise won't make it into "installedApps" if the dependency can't be found.
                    foreach (var dependency in dependencies)
                    {
                        // Reset for each dependency; the inner loop does not stop at the first
                        // match, so a duplicate GUID among installed apps changes nothing.
                        bool isMappedDependencyInstalled = false;
                        foreach (var installedApp in installedApps)
                        {
                            // If a dependency was found, indicate so.
                            if (installedApp.Guid == dependency.Guid)
                            {
                                isMappedDependencyInstalled = true;
                            }
                        }

                        // Mapped dependencies, when they are not installed won't show up in "installedApps" list.
                        // This will add them to the "outdatedApps".
                        if (isMappedDependencyInstalled == false)
                        {
                            // The dependency entry itself is stored, so the dashboard shows the
                            // version the manifest expects rather than an installed one.
                            outdatedApps.Add(dependency);
                        }
                    }

                    // Iterate all dependencies and find the matching installed app in a productive environment to check it's version.
                    // Keep the dependency version in case of potential outdated dependencies.
                    foreach (var (dependency, installedApp) in dependencies
                        .SelectMany(
                            dependency => installedApps.Where(installedApp => installedApp.Guid == dependency.Guid)
                            .Select(installedApp => (dependency, installedApp))))
                    {
                        // Prefer having the dependency alongside the installed app, to compare version numbers for pinned dependencies in manifest.xml files.
                        var installedVersion = new Version(installedApp.Version);
                        // Version parsing throws on malformed or empty strings, and versions are
                        // compared part by part: 1.10 is newer than 1.9, unlike a string
                        // comparison.
                        var dependencyVersion = new Version(dependency.Version);

                        // If the installation is "older" or "lower" than the dependency version, add it to the outdated list.
                        if (installedVersion.CompareTo(dependencyVersion) < 0)
                        {
                            // Equal or newer installations are never added, so a dependency is
                            // listed only when missing or strictly older.
                            outdatedApps.Add(dependency);
                        }
                    }

                    // Update analysis outcomes to allow further data preparation by the dashboard.
                    this.OutdatedApplications = outdatedApps;
                }
            }
        }

        /// <summary>
        /// Retrieves the list of classes with low accuracy
        /// </summary>
        /// <returns>List of class names with low accuracy</returns>
        public IEnumerable<string> GetLowAccuracyClasses()
        {
            // Yields null when there is no classifier status or no class list; Cast throws if a
            // class entry is not a DashboardClassStatus.
            IEnumerable<int> classIds =
                this.ClassifierModelStatus?.Classes
                    ?.Cast<DashboardClassStatus>()
                    .Where(classStatus => classStatus.IsLowAccuracyClass())
                    .Select(classStatus => classStatus.ClassId);

            // Falls back to empty so the Intersect below always gets a sequence.
            if (classIds == null)
                classIds = Enumerable.Empty<int>();

            // Only classes that also appear in a model status are named; Intersect removes
            // duplicate class IDs, so each class name appears at most once.
            IEnumerable<string> classNames =
                this.ModelStatuses?.Select(status => status.ClassId)
                    .Intersect(classIds)
                    .Select(id => this.ClassNameById[id]);

            // Null only when ModelStatuses is null; callers always get a sequence, never null.
            if (classNames == null)
                classNames = Enumerable.Empty<string>();

            // Deferred: the query runs on enumeration, and the ClassNameById indexer throws for a
            // low-accuracy class ID that has no name entry.
            return classNames;
        }

        /// <summary>
        /// Vault applications that are missing or older than the declared dependency version
        /// </summary>
        public IEnumerable<ApplicationInfo> OutdatedApplications { get; set; } = new List<ApplicationInfo>();
    }
}
