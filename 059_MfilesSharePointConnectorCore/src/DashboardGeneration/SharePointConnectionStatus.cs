/*
 * Extends the shared connection status with the SharePoint configuration object. The constructor
 * passes every other argument unchanged to the base ConnectionStatus and stores only the
 * configuration itself. Code that needs SharePoint settings from a status must therefore hold this
 * type, not the base.
 */
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using BrariRix.DataStructures;
using ConnectionStatus = BrariRix.DataStructures.ConnectionStatus;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.DashboardGeneration
{
    public class SharePointConnectionStatus : ConnectionStatus
    {
        // The SharePoint specific configuration.
        public Configuration SharePointConfiguration { get; }

        /// <summary>
        /// The arguments follow the base constructor's order, with the configuration placed before
        /// the authentication requirement list.
        /// </summary>
        public SharePointConnectionStatus(
            string instance,
            string domainId,
            RepositoryConnectorDeclaration declaration,
            List<ValidationFinding> findings,
            AuthenticationStatus authenticationStatus,
            bool connectorSupportsPermissionRetrieval,
            Configuration sharePointConfiguration,
            AuthenticationRequirementList authenticationRequirementList)
            : base(
                  instance,
                  domainId,
                  declaration,
                  findings,
                  authenticationStatus,
                  connectorSupportsPermissionRetrieval,
                  authenticationRequirementList)
        {
            SharePointConfiguration = sharePointConfiguration;
        }
    }
}
