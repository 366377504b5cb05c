/*
 * Loads a single file by its connector identity and wraps it as a connector file. All loads are
 * only queued: the parent web, the parent-name lookup, the file and its properties are all
 * prepared before one ExecuteQuery call. Only after that call are the results checked and read.
 * Missing or hidden files raise NotFoundException, and the file is run through the blacklist check
 * before the connector file is created.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.Factories;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public class FileCollector
    {
        private IWebSiteCollector _webSiteCollector;
        private IPropertyLoader _propertyLoader;
        private IClientAdaptor _client;
        private IParentNameCollector _parentNameCollector;
        private IConnectorFileFactory _connectorFileFactory;
        private readonly HashSet<string> _blacklist;

        public FileCollector(
            IWebSiteCollector webSiteCollector,
            IPropertyLoader propertyLoader,
            IClientAdaptor client,
            IParentNameCollector parentNameCollector,
            IConnectorFileFactory connectorFileFactory,
            HashSet<string> blacklist = null)
        {
            _webSiteCollector = webSiteCollector;
            _propertyLoader = propertyLoader;
            _client = client;
            _parentNameCollector = parentNameCollector;
            _connectorFileFactory = connectorFileFactory;
            // A null blacklist becomes an empty set, so the later check always gets a set.
            _blacklist = blacklist ?? new HashSet<string>();
        }

        public IConnectorFile CollectFile(ConnectorIdentity identity, ObjectVersionDataRequest request)
        {
            // The web is resolved from the nearest web URL, so the identity must carry one. Value
            // is read without a null check.
            var parentWeb = _webSiteCollector.PrepareCollectionOfWebSiteByUrl(identity.SharePointNearestWebUrl.Value, false);

            // This returns a delegate whose value is valid only after ExecuteQuery has run.
            var nameCollector = _parentNameCollector.PrepareParentNameCollection(identity, parentWeb);

            var file = parentWeb.PrepareCollectionOfFileByUrl(identity.SharePointUrl, nameCollector);

            _propertyLoader.SetFilePropertiesUpToBeLoaded(file, PropertyRequest.FromObjectVersionDataRequest(request));
            // This single call executes every load queued above. Reading file or parent properties
            // before it would see unloaded data.
            _client.ExecuteQuery();

            if (file.IsNullOnServer)
            {
                throw new NotFoundException($"File with identity {identity.Id} is null on the server.");
            }

            // A file whose list item is hidden is reported as not found, like a file that is
            // missing on the server.
            if (file.ListItemAllFields.IsHidden)
            {
                throw new NotFoundException();
            }

            // The parent name is read only now, after the query, because the delegate returns a
            // loaded property.
            string parentName = nameCollector();

            // The display-name path is fetched in a separate step only when the request uses the
            // location part (a Usage other than 0) or when authentication uses cookie management.
            // Otherwise it stays as it is.
            if ((request != null && request.Location.Usage != 0)
                || _client.AuthorizationInformation.AuthenticationReason == AuthenticationReason.CookieManagement)
            {
                file.ParentFolderDisplayNameAsPath = _propertyLoader.CollectParentDisplayNameAsPathForFile(identity);
            }

            HelperContainer.EnsureObjectIsNotBlacklisted(file, _blacklist);

            return _connectorFileFactory.CreateConnectorFile(file, identity, parentName, request);
        }
    }
}
