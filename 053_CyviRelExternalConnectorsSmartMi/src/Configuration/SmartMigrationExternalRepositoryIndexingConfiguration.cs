using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.Configuration
{
	/// <summary>Smart Migration-associated configuration specific to external repository indexing</summary>
	[DataContract, JsonConfEditor()]
	public class SmartMigrationExternalRepositoryIndexingConfiguration : IIndexingConfiguration
	{
        /// <summary>Whether scanning is enabled or not</summary>
        public bool Enabled => ScanEnabled;

        /// <summary>
        /// Whether or not to index the vault when indexing external repositories
        /// </summary>
        public virtual bool IndexDocumentVault => false;

        /// <summary>
        /// A list of indexed repository IDs. Contains a single element by default
        /// </summary>
        public virtual List<String> IndexedRepositoryIds => new List<string>() { RepositoryConnectionId };

        /// <summary>
        /// The filter criteria applied to the repository objects.
        /// </summary>
        public virtual FilterCriteria ObjectFilterCriteria => RepositoryFilterCriteria;

		/// <summary>
		/// Indicates if the vault is set to do a periodic content indexing.
		/// </summary>
		[DataMember(Name = "scanEnabled"), JsonConfEditor(Hidden = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public bool ScanEnabled { get; set; } = true;

		/// <summary>
		/// Checking interval; this defines how often the service wakes up to check if there are any new external
		/// content to filter into, not to update the complete list of external contents..
		/// (<see cref="FullReEvaluationIntervalInHours"/> defines how often the indexing of external content list is refreshed)
		/// </summary>
		[DataMember(Name = "changeCheckIntervalInHours"), JsonConfEditor(Hidden = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator), Obsolete("This property is obsolete. Use SmartMigrationMultiConfiguration.ChangeCheckIntervalInHours instead.", true)]
		public uint ChangeCheckIntervalInHours { get; set; } = 22u;

		/// <summary>
		/// Full re-evaluation; here you can how often the indexing of external content list is refreshed, even if there
		/// hasn't been any changes in the content
		/// (specifying this to 0 will make the indexing always wake up at the same time as the 'changeCheckIntervalInHours')
		/// </summary>
		[DataMember(Name = "fullReEvaluationIntervalInHours"), JsonConfEditor(Hidden = true),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator), Obsolete("This property is obsolete. Use SmartMigrationMultiConfiguration.FullReEvaluationIntervalInHours instead.", true)]
		public uint FullReEvaluationIntervalInHours { get; set; } = 300u;

		/// <summary>
		/// The ID of the external repository connection (connector) that is being monitored.
		/// </summary>
		[DataMember(Name = "repositoryConnectionId"),
			JsonConfEditor(Label = "External Repository", TypeEditor = "options", IsRequired = true),
			Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public string RepositoryConnectionId { get; set; } = "";

		/// <summary>
		/// Criteria for content to be moved.
		/// </summary>
		[DataMember(Name = "repositoryFilterCriteria"), JsonConfEditor(Label = "Filtering Criteria"),
		 Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
		public FilterCriteria RepositoryFilterCriteria { get; set; } = new FilterCriteria();

        /// <summary>
        /// Whether or not file versions created by the server should be skipped.
        /// </summary>
        [DataMember(Name = "skipObjectVersionsCreatedByServer"),
         JsonConfEditor(Hidden = true), Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdministrator)]
        public bool SkipObjectVersionsCreatedByServer { get; set; } = true;

        /// <summary>
        /// Runs custom validation against the current configuration.
        /// </summary>
        /// <param name="application">The vault application.</param>
        /// <param name="operationContext">The current operation context.</param>
        /// <returns>The validation findings, if any.</returns>
        public IEnumerable<ValidationFinding> RunCustomValidation(VaultApplication application, IOperationContext operationContext)
        {
            // Filter criteria findings come first and are passed through unchanged, so problems in
            // the filter are still reported when the repository check below throws or finds
            // nothing.
            foreach (var finding in RepositoryFilterCriteria.RunCustomValidation(application, operationContext))
                yield return finding;

            // The repository check is kept outside the iterator's yield so an exception can be
            // swallowed in the catch; C# does not allow a yield return inside a try block that has
            // a catch clause.
            ValidationFinding validationFinding = null;
            try
            {
                // Any exception here leaves the finding null, so a repository that cannot be
                // queried yet produces no finding rather than failing the whole validation.
                validationFinding = ValidateRepositoryIds(application);
            }
            catch (Exception)
            {
                // Do nothing. At this point the service might not have started up completely, but we don't want to prevent that from happening.
            }

            // At most one repository finding is ever yielded, because ValidateRepositoryIds
            // returns on the first failed check.
            if (validationFinding != null)
                yield return validationFinding;
        }

        /// <summary>
        /// Validates that the current repository is available.
        /// </summary>
        /// <param name="application">The vault application.</param>
        /// <returns>A validation finding.</returns>
        public ValidationFinding ValidateRepositoryIds(VaultApplication application)
        {
            // External repository connections.
            if (!application.ApplicationContext.ServerAccess.RepositoryConnectors.GetRepositoryRootFolders().Any(p => p.RepositoryConnectionId.Id == RepositoryConnectionId))
            {
                // The checks run in order of cost and dependency: the connection must exist among
                // the root folders before its status is asked for, and it must be available before
                // the indexer is queried. An empty RepositoryConnectionId matches no root folder
                // and stops here.
                return new ValidationFinding(ValidationFindingType.Error, "External Repository Connection ID", $"External repository connection is not valid.");
            }
            // Repository connector availability need also to be checked else later operations will fail.
            if (application.ApplicationContext.ServerAccess.RepositoryConnectors.GetConnectionStatus(RepositoryConnectionId).State != ConnectionState.Available)
            {
                // A connection that exists but is in any state other than Available is reported as
                // an error, even when the state is only transient.
                return new ValidationFinding(ValidationFindingType.Error, "External Repository Connection ID", $"The external repository connection \"{RepositoryConnectionId}\" is unavailable.");
            }

            // If no content was found, directly inform about it.
            if (!application.ApplicationContext.ServerAccess.ObjectIndexes.IsObjectIndexerAvailableForRepository(RepositoryConnectionId))
            {
                // The indexer check is the last one, so this message is only shown for a
                // connection that exists and is available but has no indexer behind it.
                return new ValidationFinding(ValidationFindingType.Error, "External Repository Connection ID", $"No content could be found with the external repository connection \"{RepositoryConnectionId}\". Verify that the indexer user has been authenticated with a valid user account.");
            }

            // Null means the repository passed every check, and the caller yields nothing for it.
            return default;
        }
    }
}
