/*
 * Returns a Func<string> rather than a name, so the parent name is produced only when the caller
 * invokes it.
 */
using System;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public interface IParentNameCollector
	{
		Func<string> PrepareParentNameCollection(ConnectorIdentity childIdentity, IWebAdaptor parentWeb);
	}
}
