/*
 * Bundles six factories as read-only properties: connector identities, folder data, object data,
 * object version info, folder info and principals. IFileInfoFactory, IPermissionsFactory and
 * IPropertyExtractor are not among them, so consumers obtain those separately.
 */
using System.Security.Principal;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IFactoryComplex
    {
        IConnectorIdentityFactory ConnectorIdentityFactory { get; }

        IFolderDataFactory FolderDataFactory { get; }

        IObjectDataFactory ObjectDataFactory { get; }

        IObjectVersionInfoFactory ObjectVersionInfoFactory { get; }

        IFolderInfoFactory FolderInfoFactory { get; }

        IPrincipalFactory PrincipalFactory { get; }
    }
}
