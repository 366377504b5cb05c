/*
 * Builds ObjectVersionInfo for an item from its info carrier and connector identity, with no data
 * request involved.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IObjectVersionInfoFactory
    {
        ObjectVersionInfo CreateObjectVersionInfo(IObjectInfoCarrier objectInfoCarrier, 
            ConnectorIdentity connectorIdentity);
    }
}
