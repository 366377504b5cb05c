/*
 * Builds ObjectVersionData from an object info carrier and its connector identity. One overload
 * takes a full ObjectVersionDataRequest; the other takes only two flags, one for permissions and
 * one for location.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
	public interface IObjectDataFactory
	{
		ObjectVersionData CreateObjectData(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity connectorIdentity, 
            ObjectVersionDataRequest request);
        
        ObjectVersionData CreateObjectData(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity connectorIdentity,
                                            bool permissionsAreRequested, bool locationIsRequested);
    }
}
