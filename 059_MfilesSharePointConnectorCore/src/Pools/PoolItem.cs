/*
 * Wraps a pooled RotatedListItem so callers can reach its Item directly, and rejects a null list
 * item at construction. A second class carries an application-principal flag and a client ID.
 */
using System;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    public class PoolItem<TItem> where TItem : class
    {
        public RotatedListItem<TItem> ListItem { get; }

        public TItem Item => ListItem.Item;

        public PoolItem(RotatedListItem<TItem> listItem)
        {
            this.ListItem = listItem ?? throw new ArgumentNullException(nameof(listItem));
        }
    }

    public class ClientContextBuilderInformation
    {
        public bool IsApplicationPrincipal { get; set; }

        public string ClientId { get; set; }
    }
}
