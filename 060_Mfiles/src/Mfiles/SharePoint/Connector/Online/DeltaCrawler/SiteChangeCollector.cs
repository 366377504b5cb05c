/*
 * Runs a change query against the site through the client, loading and executing the result in one
 * round trip. Each returned SharePoint change is then converted into the connector's own Change
 * type by Change.Convert, keeping the returned order.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
	public class SiteChangeCollector : ISiteChangeCollector
	{
		private ISharePointClientOnline _client;

		public SiteChangeCollector(ISharePointClientOnline client)
		{
			_client = client;
		}

		public IReadOnlyList<Change> ExecuteChangeCollection(ChangeQuery changeQuery)
		{
			var changeCollection = _client.GetChanges(changeQuery);
			_client.Load(changeCollection);
			_client.ExecuteQuery();

			return changeCollection.Select(c => Change.Convert(c)).ToList();
		}
	}
}
