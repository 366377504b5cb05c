/*
 * Declares running a CSOM ChangeQuery and returning the changes as a read-only list.
 */
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public interface ISiteChangeCollector
    {
        IReadOnlyList<Change> ExecuteChangeCollection(ChangeQuery changeQuery);
    }
}
