/*
 * Describes a change to a list within a web. ObjectIdentifier joins the two ids as "webId:listId",
 * with no item part.
 */
using Microsoft.SharePoint.Client;
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
	public class ListChange : Change
	{
		public Guid ListId { get; }
		public int ItemId { get; }

		public override string ObjectIdentifier => WebId.ToString() +
												   ":" +
												   ListId.ToString();

		public ListChange(string changeToken, DateTime changeTime, Guid webId, Guid listId, ChangeType changeType)
			: base(changeToken, changeTime, webId, changeType)
		{
			ListId = listId;
		}
	}
}
