/*
 * Pools reusable items in a lock-guarded linked list, hands each one out to a single caller at a
 * time, and drops items older than a set age. GetOrCreateListItem reuses the first free unexpired
 * entry or builds a new one. It also keeps one spare prebuilt on a background task in nextItem.
 * Callers return items through MarkAsAttached, which frees or disposes them, and ClearAll empties
 * the pool.
 */
using CyviRel.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    public class RotatedList<TItem> where TItem : class
    {
        private TimeSpan maxClientContextAge;
        private LinkedList<RotatedListItem<TItem>> list = new LinkedList<RotatedListItem<TItem>>();
        /// <summary>
        /// Holds the continuation of the latest background build rather than the bare build.
        /// Waiting on it therefore guarantees that nextItem has been written before it is read or
        /// disposed.
        /// </summary>
        private Task task;
        private TItem nextItem;
        private object sync = new object();

        public RotatedList(TimeSpan maxClientContextAge)
        {
            this.maxClientContextAge = maxClientContextAge;
        }

        public int Count()
        {
            lock (this.sync)
            {
                return this.list.Count;
            }
        }

        /// <summary>
        /// Returns an item that is already marked detached, so no other caller gets it until it
        /// comes back through MarkAsAttached. A failure while building disposes whatever was
        /// created and rethrows without changing the list.
        /// </summary>
        protected RotatedListItem<TItem> GetOrCreateListItem(Func<TItem> createListItemDelegate)
        {
            lock (this.sync)
            {
                MfLog.Debug($"Locked scope IN. Pool size: {this.list.Count}");

                if (!this.TryGetItemNTS(out RotatedListItem<TItem> listItem))
                {
                    listItem = null;
                    try
                    {
                        // Wait for the next item to be created.
                        if (this.task != null)
                        {
                            // Blocks under the lock until any running background build finishes,
                            // so the spare it produces is used instead of a second one being built
                            // inline.
                            Task.WaitAll(this.task);
                        }

                        if (this.nextItem == null)
                        {
                            this.nextItem = createListItemDelegate();
                        }

                        // The spare is cleared once wrapped so it cannot be wrapped twice.
                        // Detaching the entry before adding it keeps TryGetItemNTS from handing it
                        // to another caller.
                        listItem = new RotatedListItem<TItem>(this.nextItem, this.maxClientContextAge);
                        this.nextItem = null;
                        listItem.MarkAsDetached();

                        if (this.list.AddLast(listItem) == null)
                        {
                            throw new ApplicationException("Couldn't add the item to the list. Please restart the vault and try again. If the problem continues, contact M-Files support.");
                        }
                    }
                    catch
                    {
                        // At most one of these two is non-null here, because nextItem is cleared
                        // right after listItem is created. The object that was built is therefore
                        // disposed once.
                        listItem?.Dispose();
                        (this.nextItem as IDisposable)?.Dispose();
                        throw;
                    }

                    MfLog.Debug($"Added new item to pool");
                }

                // Runs on both the reuse and create paths, so the pool keeps one spare ahead; no
                // second build starts while one runs. A failed build leaves nextItem null, and the
                // next call builds inline.
                if (this.nextItem == null && (this.task == null || this.task.IsCompleted))
                {
                    // The continuation writes nextItem outside the lock. A null build result
                    // leaves nextItem unset, so a later call starts another build.
                    this.task = Task.Run(createListItemDelegate).ContinueWith(previousTask =>
                    {
                        if (previousTask.IsFaulted || previousTask.IsCanceled)
                        {
                            this.nextItem = null;
                            return;
                        }

                        if (previousTask.Result != null)
                        {
                            this.nextItem = previousTask.Result;
                        }
                    });
                }

                MfLog.Debug($"Locked scope OUT. Pool size: {this.list.Count}");
                return listItem;
            }
        }

        /// <summary>
        /// Takes no lock itself, so it must be called while sync is held. It scans from the head,
        /// removing null and expired entries, skipping detached ones, and detaching the first free
        /// entry and moving it to the tail. Example: [A expired attached, B detached, C free]
        /// disposes A, skips B, returns C, and leaves [B, C].
        /// </summary>
        private bool TryGetItemNTS(out RotatedListItem<TItem> item)
        {
            item = null;

            LinkedListNode<RotatedListItem<TItem>> node = this.list.First;

            bool isCreatedNewTask = false;

            while (node != null)
            {
                if (node.Value == null)
                {
                    MfLog.Warn($"Resolved to null node value.");
                    LinkedListNode<RotatedListItem<TItem>> nextNode = node.Next;
                    list.Remove(node);
                    node = nextNode;
                    continue;
                }

                if (node.Value.HasExpired())
                {
                    // An expired item still held by a caller is only flagged and removed from the
                    // list; MarkAsAttached disposes it when it comes back.
                    if (node.Value.IsDetached)
                    {
                        // Detached, dispose later.
                        node.Value.MarkToDispose = true;
                    }
                    else
                    {
                        node.Value.Dispose();
                        // Records that an item was disposed, so a garbage collection is queued on
                        // a pool thread only if the scan ends without returning an item.
                        isCreatedNewTask = true;
                    }

                    LinkedListNode<RotatedListItem<TItem>> nextNode = node.Next;
                    list.Remove(node);
                    node = nextNode;

                    continue;
                }

                if (node.Value.IsDetached)
                {
                    node = node.Next;
                    continue;
                }

                // Detach and rotate.
                node.Value.MarkAsDetached();
                item = node.Value;
                this.list.Remove(node);
                // Moving the chosen node to the tail makes later scans reach other free items
                // first, so reuse rotates through the pool.
                this.list.AddLast(node);
                if (item == null)
                {
                    throw new NullReferenceException("item");
                }
                return true;
            }

            if (isCreatedNewTask)
            {
                Task.Run(() => { GC.Collect(); });
            }
            return false;
        }

        /// <summary>
        /// An invalid item is flagged and removed. Any flagged item, whether flagged here, on
        /// expiry or by ClearAll, is disposed instead of being made free again.
        /// </summary>
        protected void MarkAsAttached(RotatedListItem<TItem> item)
        {
            lock (this.sync)
            {
                if (!item.IsValid)
                {
                    item.MarkToDispose = true;
                    this.list.Remove(item);
                    MfLog.Warn($"Removed and disposed invalid list item.");
                }

                if (item.MarkToDispose)
                {
                    item.Dispose();
                    return;
                }

                item.MarkAsAttached();
            }
        }

        /// <summary>
        /// Disposes free items at once and flags items still held by callers so that MarkAsAttached
        /// disposes them on return. The pending build is awaited first so that its result is
        /// disposed here rather than stored after the clear.
        /// </summary>
        public void ClearAll()
        {
            lock (this.sync)
            {
                for (LinkedListNode<RotatedListItem<TItem>> node = list.First; node != null; node = node.Next)
                {
                    if (node.Value.IsDetached)
                    {
                        node.Value.MarkToDispose = true;
                        continue;
                    }

                    node.Value.Dispose();
                }

                this.list.Clear();

                if (task != null)
                {
                    Task.WaitAll(task);
                }
                this.task = null;

                (this.nextItem as IDisposable)?.Dispose();
                this.nextItem = null;
            }
        }
    }
}
