/*
 * Base contract for IAccessCoordinator and IObjectDeleter. Callers inject a function that collects
 * an IConnectorFile for an identity and request, and an action that executes a query.
 */
using System;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    public interface IHelperClass
    {
        /// <summary>
        /// Every object already inherits GetHashCode, so any class meets this member without extra
        /// code.
        /// </summary>
        int GetHashCode();

        void SetFileCollectionMethod(Func<ObjectVersionIdentity, ObjectVersionDataRequest, IConnectorFile> fileCollectionMethod);

        void SetQueryExecutionMethod(Action queryExecutionMethod);
    }
}
