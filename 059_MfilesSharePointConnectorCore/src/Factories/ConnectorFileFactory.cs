/*
 * Builds the connector-side file object. The injected object data factory produces the object data
 * first, and that data is then wrapped with the adaptor, identity and parent display name.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public class ConnectorFileFactory : IConnectorFileFactory
    {
        private readonly IObjectDataFactory _objectDataFactory;

        public ConnectorFileFactory(IObjectDataFactory objectDataFactory)
        {
            _objectDataFactory = objectDataFactory;
        }

        public IConnectorFile CreateConnectorFile(IFileAdaptor fileAdaptor, ConnectorIdentity identity, string parentDisplayName, ObjectVersionDataRequest request)
        {
            // The request is passed on unchanged, so the object data factory sees the same request
            // parts the caller asked for.
            var fileData = _objectDataFactory.CreateObjectData(fileAdaptor, identity, request);
            return new ConnectorFile(fileAdaptor, identity, fileData, parentDisplayName);
        }
    }
}
