/*
 * Returns the site realm as a string from one parameterless call.
 */
namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface ISiteRealmCollector
    {
        string GetSiteRealm();
    }
}
