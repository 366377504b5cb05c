/*
 * Opens a web on the shared SharePoint client by its decoded URL and wraps it in an
 * OnlineWebAdaptor, optionally together with the subwebs visible to the current user. The adaptor
 * also receives the Azure AD awareness flag given at construction and the client's site id as a
 * string.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Online.HelperClasses
{
    public class WebSiteCollector : IWebSiteCollector
    {
        ISharePointClientOnline _client;
        bool _hasAzureADAwareness;

        public WebSiteCollector(ISharePointClientOnline client, bool hasAzureADAwareness)
        {
            _client = client;
            _hasAzureADAwareness = hasAzureADAwareness;
        }

        public IWebAdaptor PrepareCollectionOfWebSiteByUrl(string url, bool includeChildWebsites)
        {
            // FromDecodedUrl takes the URL in unencoded form, so spaces and special characters are
            // expected literally rather than percent-encoded.
            Web web = _client.OpenWebUsingPath(ResourcePath.FromDecodedUrl(url));
            WebCollection childWebs = null;
            if (includeChildWebsites)
            {
                // Null passes no subweb query; when includeChildWebsites is false, the adaptor
                // gets null for its children instead.
                childWebs = web.GetSubwebsForCurrentUser(null);
            }

            return new OnlineWebAdaptor(web, childWebs, null, _hasAzureADAwareness, _client.SiteId.ToString());
        }
    }
}
