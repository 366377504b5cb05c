/*
 * Describes a change to a single list item, identified by web, list and item id, with an optional
 * file system object type. ObjectIdentifier joins the three ids as "webId:listId:itemId".
 */
using Microsoft.SharePoint.Client;
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
	public class ItemChange : Change
	{
		public Guid ListId { get; }
		public int ItemId { get; }
		public FileSystemObjectType? ObjectType { get; }

		public override string ObjectIdentifier => WebId.ToString() +
												   ":" +
												   ListId.ToString() +
												   ":" +
												   ItemId.ToString();

		public ItemChange(string changeToken, DateTime changeTime, Guid webId, Guid listId, int itemId, ChangeType changeType, FileSystemObjectType? objectType = null)
			: base(changeToken, changeTime, webId, changeType)
		{
			ListId = listId;
			ItemId = itemId;
			ObjectType = objectType;
		}
	}
}
