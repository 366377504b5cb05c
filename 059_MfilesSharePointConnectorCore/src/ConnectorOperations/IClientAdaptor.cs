/*
 * Contract for a client that exposes a root URL, site and root web identifiers, attach, detach and
 * query-execution calls, and a factory for operation contexts built from a graph client and a
 * factory complex.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Factories;
using CyviRel.Logging;
using System;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public interface IClientAdaptor: IAuthorizationInfoSource
    {
        SharePointUrl Root { get; }
        Guid SiteId { get; }
        Guid RootWebId { get; }

        void AttachClientContext();
        void DetachClientContext();
        void ExecuteQuery();
        IOperationContext GetNewOperationContext(IGraphClientAdaptor graphClient, IFactoryComplex factoryComplex);
    }
}
