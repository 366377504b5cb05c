/*
 * Turns SharePoint Online change records into connector adaptors for webs, lists, files and
 * folders, and narrows item changes down to those that point at files. Webs and lists loaded
 * through the client are cached for the session, keyed by web id and by "webId:listId", so changes
 * against the same container reuse one client object. Loads are queued with the client and sent by
 * ExecuteQuery. The cache helpers can defer that call, so a public method can send the container
 * loads and the item loads in one round trip. A web that fails to open during item filtering is
 * cached as null, and later lookups of it throw NotFoundException.
 */
using Microsoft.SharePoint.Client;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using DisplayNameCache = Mfiles.SharePoint.Connector.Online.ConnectorOperations.DisplayNameCache;
using Mfiles.SharePoint.Connector.Online.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
	public class ChangedObjectCollectionSession : IObjectCollectionSession
	{
		/// <summary>
		/// Lists keyed by "webId:listId". An entry may still have pending loads if it was stored
		/// with deferred execution.
		/// </summary>
		private readonly Dictionary<string, List> _listsByIdentityString;
		/// <summary>
		/// Webs by id. A null value marks a web that GetItemChangesForFiles could not open.
		/// </summary>
		private readonly Dictionary<Guid, Web> _websByGuid;
		private readonly ISharePointClientOnline _client;
		private readonly bool _hasAzureADAwareness;

		public ChangedObjectCollectionSession(ISharePointClientOnline client, bool hasAzureADAwareness, HashSet<string> blacklist = null)
		{
			_client = client;
			_hasAzureADAwareness = hasAzureADAwareness;
			_listsByIdentityString = new Dictionary<string, List>();
			_websByGuid = new Dictionary<Guid, Web>();
		}

		public IWebAdaptor CollectWeb(Guid webId, bool allProperties = false)
		{
			// The query runs at once. With allProperties, the adaptor's full property set and the
			// parent web URL are loaded as well.
			Web web = CollectWebOrGetFromCache(webId, false, allProperties);

			if (web.IsNullOnServer())
				throw new ServerObjectNullReferenceException();

			var result = new OnlineWebAdaptor(web, null, null, _hasAzureADAwareness, _client.SiteId.ToString());

			// The parent path is only resolved when allProperties loaded ParentWeb. A web whose
			// parent is null on the server gets no parent path.
			if (allProperties && !web.ParentWeb.IsNullOnServer())
				result.ParentFolderDisplayNameAsPath = _client.GetDisplayNameAsPath(web.ParentWeb.ServerRelativeUrl, DisplayNameCache.NodeKind.Web, web.ParentWeb.ServerRelativeUrl);

			return result;
		}

		public IObjectInfoCarrier CollectObjectFromListItem(Guid webId, Guid listId, int listItemId, string changeType)
		{
			MfLog.Debug($"Collecting the object associated with change item {webId}:{listId}:{listItemId} of type {changeType}");
			// The web and the list (Title and Hidden only) are just queued here. They come back
			// together with the item's File and Folder in the single ExecuteQuery below.
			List list = CollectListOrGetFromCache(listId, webId, true);
			ListItem item = list.GetItemById(listItemId);
			_client.Load(item.File);
			_client.Load(item.Folder);
			_client.ExecuteQuery();

			// Changes in hidden lists are reported as not found instead of being collected.
			if (list.Hidden) throw new NotFoundException();

			IObjectInfoCarrier objectCarrier = null;

			// An unknown ServerObjectIsNull counts as null, so the file branch is taken only when
			// the server confirmed a file. Otherwise the folder branch is tried.
			if (!item.File.ServerObjectIsNull.GetValueOrDefault(true))
			{
				objectCarrier = LoadAndCollectFile(item.File);
			}
			else if (!item.Folder.ServerObjectIsNull.GetValueOrDefault(true))
			{
				objectCarrier = LoadAndCollectFolder(item.Folder);
			}
			else
				throw new ServerObjectNullReferenceException();

			return objectCarrier;
		}

		public IFileAdaptor CollectFileFromWeb(Guid webId, Guid fileId, string changeType)
		{
			MfLog.Debug($"Collecting the file associated with change file {webId}:{fileId} of type {changeType}");

			// The web is only queued here. LoadAndCollectFile's ExecuteQuery resolves it together
			// with the file.
			Web web = CollectWebOrGetFromCache(webId, true);
			File file = web.GetFileById(fileId);
			var result = LoadAndCollectFile(file);

			MfLog.Debug($"Collected the file associated with change file {webId}:{fileId}");
			return result;
		}

		public IListAdaptor CollectList(Guid webId, Guid listId, string changeType)
		{
			MfLog.Debug($"Collecting the objects associated with change item {webId}:{listId} of type {changeType}");
			// Runs at once with the full list property set and the parent web URL, which the
			// parent path below needs.
			List list = CollectListOrGetFromCache(listId, webId, false, true);

			// Only visible document libraries are collected. Other list types and hidden lists are
			// rejected like missing objects.
			if (list.BaseType != BaseType.DocumentLibrary || list.Hidden)
				throw new ServerObjectNullReferenceException();

			OnlineListAdaptor result = null;

			if (!list.ServerObjectIsNull.GetValueOrDefault(true))
			{
				result = new OnlineListAdaptor(list, new HashSet<string>(), _hasAzureADAwareness, _client.SiteId.ToString());
				result.ParentFolderDisplayNameAsPath = _client.GetDisplayNameAsPath(list.ParentWeb.ServerRelativeUrl, DisplayNameCache.NodeKind.Web, list.ParentWeb.ServerRelativeUrl);
			}
			else
				throw new ServerObjectNullReferenceException();

			MfLog.Debug($"Collected the object associated with change item {webId}:{listId}");
			return result;
		}

		public IEnumerable<IChange> GetItemChangesForFiles(IEnumerable<IChange> changes)
		{
			// Keeps only item changes and groups them by web and list, so each container is opened
			// once per group.
			var itemChanges = changes.Where(c => c is ItemChange).Select(c => c as ItemChange).GroupBy(c => c.WebId.ToString() + ":" + c.ListId.ToString());

			var checkedChanges = new Dictionary<ItemChange, ListItem>();

			foreach (IGrouping<string, ItemChange> grouping in itemChanges)
			{
				Guid webId = grouping.First().WebId;
				Guid listId = grouping.First().ListId;

				Web cachedWeb;
				// Skips a group whose web is cached as null, meaning an earlier attempt to open it
				// failed. Uncached or loaded webs go ahead.
				if (!_websByGuid.TryGetValue(webId, out cachedWeb) || cachedWeb != null)
				{
					try
					{
						cachedWeb = CollectWebOrGetFromCache(webId, false);
					}
					catch
					{
						// Remembering the failure stops later groups for the same web from trying
						// it again.
						_websByGuid[webId] = null;
						continue;
					}

					List list;
					try
					{
						list = CollectListOrGetFromCache(listId, webId, false);
					}
					catch
					{
						// A list that cannot be loaded drops its whole group of changes.
						continue;
					}

					var itemInfos = new Dictionary<ItemChange, ListItem>();
					int itemCount = grouping.Count();
					// Item loads are sent in batches so that one bad item id cannot fail the whole
					// list. The batch size starts at 50, falls to 10 and then to 1 after failures,
					// and goes back to 10 after a successful single-item batch.
					int limit = 50;
					for (int i = 0; i < itemCount; i++)
					{
						ItemChange change = grouping.ElementAt(i);
						ListItem item;
						item = list.GetItemById(change.ItemId);

						_client.Load(item, li => li.FileSystemObjectType);
						itemInfos.Add(change, item);

						// A batch is sent when it is full or when the last item of the group has
						// been queued.
						if (i == itemCount - 1 || itemInfos.Count == limit)
						{
							try
							{
								_client.ExecuteQuery();

								foreach (KeyValuePair<ItemChange, ListItem> li in itemInfos)
								{
									checkedChanges.Add(li.Key, li.Value);
								}

								if (limit == 1)
									limit = 10;
							}
							catch
							{
								// At size 1 the batch holds only the failing item, so that item is
								// dropped and the loop moves on to the next one.
								if (limit == 1)
								{
									itemInfos.Clear();
									continue;
								}
								if (limit == 50)
									limit = 10;
								else if (limit == 10)
									limit = 1;

								// Rewinds so that, after the loop's increment, the retry starts at
								// the batch's first item with the smaller size. Example: items
								// 0..49 fail at i = 49; i becomes -1, then 0, and the next batch
								// covers items 0..9.
								i -= itemInfos.Count;
							}

							itemInfos.Clear();
						}
					}
				}
			}
			if (checkedChanges.Count == 0)
			{
				return new List<IChange>();
			}
			// Only changes whose item resolved to a file are returned. Folders and dropped items
			// are left out.
			return checkedChanges.Where(l => l.Value.FileSystemObjectType == FileSystemObjectType.File).Select(l => l.Key).ToList();
		}

		private OnlineFileAdaptor LoadAndCollectFile(File file)
		{
			var fileProperties = OnlineFileAdaptor.GetPropertiesToLoad(true);
			_client.Load(file, fileProperties);
			// This parent web URL is passed as the third argument of GetDisplayNameAsPath below.
			_client.Load(file, f => f.ListItemAllFields.ParentList.ParentWeb.ServerRelativeUrl);
			_client.ExecuteQuery();

			if (file.ListItemAllFields.ParentList.Hidden)
				throw new NotFoundException();

			if (file.IsNullOnServer())
				throw new ServerObjectNullReferenceException();

			if (file.ListItemAllFields.IsNullOnServer() || file.ListItemAllFields.ParentList.IsNullOnServer())
				throw new ServerObjectNullReferenceException();

			var fileAdapter = new OnlineFileAdaptor(file, _hasAzureADAwareness, _client.SiteId.ToString());

			DisplayNameCache.NodeKind? nodeType = null;
			string parentFolderUrl = null;
			string listUrl = file.ListItemAllFields.ParentList.ParentWeb.ServerRelativeUrl;
			// A file inside a subfolder takes its parent path from FileDirRef with the Folder
			// kind. A file at the library root uses the list's root folder URL with the List kind.
			if (fileAdapter.IsFolderParent)
			{
				nodeType = DisplayNameCache.NodeKind.Folder;
				parentFolderUrl = fileAdapter.FileDirRef;
			}
			else
			{
				nodeType = DisplayNameCache.NodeKind.List;
				parentFolderUrl = file.ListItemAllFields.ParentList.RootFolder.ServerRelativeUrl;
			}

			fileAdapter.ParentFolderDisplayNameAsPath = _client.GetDisplayNameAsPath(parentFolderUrl, nodeType.Value, listUrl);

			return fileAdapter;
		}

		private OnlineFolderAdaptor LoadAndCollectFolder(Folder folder)
		{
			var folderProperties = OnlineFolderAdaptor.GetPropertiesToLoad(true, true, false, true, false, new HashSet<string>());
			_client.Load(folder, folderProperties);
			_client.Load(folder, fo => fo.ParentFolder.ServerRelativeUrl, fo => fo.ListItemAllFields.ParentList.RootFolder.ServerRelativeUrl, fo => fo.ListItemAllFields.ParentList.ParentWeb.ServerRelativeUrl);
			_client.ExecuteQuery();

			// Unlike the file checks, an unknown ServerObjectIsNull is taken as not null here.
			if (folder.ServerObjectIsNull.GetValueOrDefault(false) || folder.ListItemAllFields.IsNullOnServer())
				throw new ServerObjectNullReferenceException();

			DisplayNameCache.NodeKind? nodeType = null;

			// A folder directly under the library root gets the List node kind for its parent
			// path, and deeper folders get Folder. The comparison is case-sensitive.
			if (string.Compare(folder.ParentFolder.ServerRelativeUrl, folder.ListItemAllFields.ParentList.RootFolder.ServerRelativeUrl) == 0)
			{
				nodeType = DisplayNameCache.NodeKind.List;
			}
			else
			{
				nodeType = DisplayNameCache.NodeKind.Folder;
			}

			var listUrl = folder.ListItemAllFields.ParentList.ParentWeb.ServerRelativeUrl;
			var result = new OnlineFolderAdaptor(folder, folder.ParentFolder.Name, false, new HashSet<string>(), _hasAzureADAwareness, _client.SiteId.ToString())
			{
				ParentFolderDisplayNameAsPath = _client.GetDisplayNameAsPath(folder.ParentFolder.ServerRelativeUrl, nodeType.Value, listUrl)
			};

			return result;
		}

		/// <summary>
		/// Returns the cached web if it already has what the caller needs: LastItemModifiedDate is
		/// the sign of a full load, and ServerRelativeUrl of a basic one. Otherwise it queues a
		/// fresh load, runs it unless deferred, and replaces the cache entry. A deferred entry is
		/// stored before its query runs, so until then the property check fails and a second call
		/// queues the load again.
		/// </summary>
		private Web CollectWebOrGetFromCache(Guid webId, bool deferQueryExecution, bool allProperties = false)
		{
			Web web;

			if (_websByGuid.TryGetValue(webId, out web))
			{
				// A null entry is the marker for a web that failed to open earlier.
				if (web == null)
					throw new NotFoundException();

				if (allProperties)
				{
					if (web.IsPropertyAvailable("LastItemModifiedDate"))
						return web;
				}
				else
				{
					if (web.IsPropertyAvailable("ServerRelativeUrl"))
						return web;
				}
			}

			web = PrepareWebCollection(webId, allProperties);

			if (!deferQueryExecution)
				_client.ExecuteQuery();

			_websByGuid[webId] = web;
			return web;
		}

		private List CollectListOrGetFromCache(Guid listId, Guid webId, bool deferQueryExecution, bool allProperties = false)
		{
			string listIdentityString = string.Format("{0}:{1}", webId, listId);

			List list;

			// Without allProperties a cached list is returned once Hidden is loaded, even one
			// holding only Title and Hidden.
			if (_listsByIdentityString.TryGetValue(listIdentityString, out list))
			{
				if (allProperties)
				{
					if (list.IsPropertyAvailable("ServerRelativeUrl"))
						return list;
				}
				else
				{
					if (list.IsPropertyAvailable("Hidden"))
						return list;
				}
			}

			// The web is only queued, so its load goes out with the same query as the list.
			Web web = CollectWebOrGetFromCache(webId, true);
			list = web.Lists.GetById(listId);

			if (allProperties)
			{
				var listProperties = OnlineListAdaptor.GetPropertiesToLoad(true);
				_client.Load(list, listProperties);
				_client.Load(list, l => l.ParentWeb.ServerRelativeUrl);
			}
			else
			{
				_client.Load(list, l => l.Title);
				_client.Load(list, l => l.Hidden);
			}

			if (!deferQueryExecution)
				_client.ExecuteQuery();

			// A deferred list is cached before its query runs. If that query fails, the entry
			// keeps no loaded properties and is loaded again on the next call.
			_listsByIdentityString[listIdentityString] = list;
			return list;
		}

		private Web PrepareWebCollection(Guid webId, bool allProperties)
		{
			// Only queues loads; the caller decides when to run them. Id and ServerRelativeUrl are
			// always requested, which is what the cache check for a basic web looks for.
			Web web = _client.OpenWebById(webId);

			if (allProperties)
			{
				var webProperties = OnlineWebAdaptor.GetPropertiesToLoad(true, false, new HashSet<string>());
				_client.Load(web, webProperties);
				_client.Load(web, w => w.ParentWeb.ServerRelativeUrl);
			}

			_client.Load(web, w => w.Id, w => w.ServerRelativeUrl);

			return web;
		}
	}
}
