/*
 * Prepares a web adaptor for the given URL, optionally including child websites.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public interface IWebSiteCollector
    {
        IWebAdaptor PrepareCollectionOfWebSiteByUrl(string url, bool includeChildWebsites);
    }
}
