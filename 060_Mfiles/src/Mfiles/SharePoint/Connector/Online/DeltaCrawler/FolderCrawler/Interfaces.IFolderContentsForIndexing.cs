/*
 * Declares the source of a folder's contents for indexing.
 */
namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler.FolderCrawler
{
    public interface IFolderContentsForIndexing
    {
        FolderContents GetFolderContentsForIndexing(CrawlerFolder folder);
    }
}
