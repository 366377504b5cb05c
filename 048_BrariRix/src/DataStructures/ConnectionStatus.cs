/*
 * Snapshot of one connector instance. It derives its display name, authentication mode and overall
 * DomainStatus from the declaration, the validation findings and the authentication flags. The
 * constructor narrows the connector-wide requirement flags by the instance's authentication mode,
 * and Status and IsRunning are recomputed on every read.
 */
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;

namespace BrariRix.DataStructures
{
    public class ConnectionStatus
    {
        public string InstanceId { get; }
        public string DomainId { get; }
        public RepositoryConnectorDeclaration Declaration { get; }
        public List<ValidationFinding> Findings { get; }

        public bool CommonUserAuthenticated => AuthenticationStatus.CommonUserAuthenticated;
        public bool PermissionsRetrieverAuthenticated => AuthenticationStatus.PermissionsRetrieverAuthenticated;
        public bool IndexerUserAuthenticated => AuthenticationStatus.IndexerUserAuthenticated;

        /// <summary>
        /// An instance with no declaration counts as disabled.
        /// </summary>
        public bool Enabled => Declaration?.Enabled ?? false;

        public bool ConnectorSupportsPermissionRetrieval { get; }

        /// <summary>
        /// Settable after construction, and Status reads them on each access, so changing them
        /// changes the reported status.
        /// </summary>
        public bool CommonUserAuthenticationRequired { get; set; }
        public bool IndexerUserAuthenticationRequired { get; set; }
        public bool PermissionsRetrieverAuthenticationRequired { get; set; }

        /// <summary>
        /// Falls back to the instance id when the declaration is missing or its display name is
        /// null, empty or whitespace.
        /// </summary>
        public string Name => Declaration?.DisplayName is string s && !string.IsNullOrWhiteSpace(s) ? s : InstanceId;

        /// <summary>
        /// No declaration means NoAuthentication, which makes every Required flag false in the
        /// constructor.
        /// </summary>
        public ExtensionAuthenticationMode AuthType => Declaration?.AuthenticationMode ?? ExtensionAuthenticationMode.NoAuthentication;

        /// <summary>
        /// The checks run in precedence order, and the first match wins. An instance that is
        /// enabled, has a warning finding and a required but missing common user is reported as
        /// Error, not Warning. With no findings and only a missing indexer user, it is reported as
        /// Warning.
        /// </summary>
        public DomainStatus Status
        {
            get
            {
                if (Declaration == null) // if the domain is deleted, but the dashboard object is not yet updated.
                {
                    return DomainStatus.Error;
                }
                if (!Enabled)
                {
                    return DomainStatus.Disabled;
                }
                if (Findings != null && Findings.Any(f => f.Type == ValidationFindingType.Error))
                {
                    return DomainStatus.Error;
                }

                if (CommonUserAuthenticationRequired && !CommonUserAuthenticated)
                {
                    return DomainStatus.Error;
                }
                if (PermissionsRetrieverAuthenticationRequired && !PermissionsRetrieverAuthenticated)
                {
                    return DomainStatus.Error;
                }
                if (Findings != null && Findings.Any(f => f.Type == ValidationFindingType.Warning))
                {
                    return DomainStatus.Warning;
                }
                if (IndexerUserAuthenticationRequired && !IndexerUserAuthenticated)
                {
                    return DomainStatus.Warning;
                }

                return DomainStatus.Enabled;
            }
        }

        /// <summary>
        /// Warning still counts as running, and Error or Disabled does not.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                var status = Status;
                if (status == DomainStatus.Enabled || status == DomainStatus.Warning)
                {
                    return true;
                }
                return false;
            }
        }

        public AuthenticationStatus AuthenticationStatus { get; }

        public ConnectionStatus(string instance, string domainId, RepositoryConnectorDeclaration declaration, List<ValidationFinding> findings, AuthenticationStatus authenticationStatus,
            bool connectorSupportsPermissionRetrieval, AuthenticationRequirementList authenticationRequirementList)
        {
            InstanceId = instance;
            DomainId = domainId;
            Declaration = declaration;
            Findings = findings;
            AuthenticationStatus = authenticationStatus;

            var commonUserAuthenticationRequired = authenticationRequirementList.HasFlag(AuthenticationRequirementList.CommonUserAuthenticationRequired);
            var permissionsRetrieveAuthenticationRequired = authenticationRequirementList.HasFlag(AuthenticationRequirementList.PermissionsRetrieverAuthenticationRequired);
            var indexerUserAuthenticationRequired = authenticationRequirementList.HasFlag(AuthenticationRequirementList.IndexerUserAuthenticationRequired);

            ConnectorSupportsPermissionRetrieval = connectorSupportsPermissionRetrieval;

            // The permissions retriever requirement is true only when the connector flags it, the
            // mode is UsingOtherCredentials and the connector supports permission retrieval. With
            // the mode CommonAccount and all three flags set, only the common user ends up
            // required.
            PermissionsRetrieverAuthenticationRequired = permissionsRetrieveAuthenticationRequired && AuthType == ExtensionAuthenticationMode.UsingOtherCredentials && connectorSupportsPermissionRetrieval;
            IndexerUserAuthenticationRequired = indexerUserAuthenticationRequired && AuthType == ExtensionAuthenticationMode.UsingOtherCredentials;

            CommonUserAuthenticationRequired = commonUserAuthenticationRequired && AuthType == ExtensionAuthenticationMode.CommonAccount;
        }
    }
}
