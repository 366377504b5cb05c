/*
 * Declares collecting changes between two change positions in batches of a preferred size, limited
 * to the requested ChangeKind.
 */
namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public interface IChangeCollector
    {
        ChangeCollectionResult CollectChanges(
            string startPosition,
            string endPosition,
            int preferredBatchSize,
            ChangeKind changesToCollect);
    }
}
