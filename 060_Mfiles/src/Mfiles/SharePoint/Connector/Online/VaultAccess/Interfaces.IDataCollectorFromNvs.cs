/*
 * Declares reading and writing site information per connection id; the write returns a bool.
 */
namespace Mfiles.SharePoint.Connector.Online.VaultAccess
{
    public interface IDataCollectorFromNvs
    {
        SiteInformation ReadSiteInformation(string connectionId);
        bool WriteSiteInformation(string connectionId, SiteInformation siteInformation);
    }
}
