/*
 * Crawls a SharePoint Online folder tree in batches and can save and restore how far it got. A
 * processing queue holds pending folders and fetched objects. Each batch pops a folder when no
 * fetched objects are waiting, asks a folder-content source built from the client for that
 * folder's subfolders and objects, and queues them. It then drains objects into the response. The
 * queue is empty after construction, so MoveToFirstPosition or MoveToPosition must seed it before
 * batches return anything. Public batch and move calls run with the client context attached.
 */
using Mfiles.Connectors.Wrapping;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using static CyviRel.Extensibility.ExternalRepositories.CrawlerResponse;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler.FolderCrawler
{
	public sealed class SharePointFolderCrawler : MarshalByRefObject, IConnectorCrawler, IAuthorizationInfoSource
	{
		public AuthorizationInformation AuthorizationInformation => _client.AuthorizationInformation;

		/// <summary>
		/// Time budget per batch. It is checked only at the end of each loop pass, so a slow folder
		/// fetch can run past it.
		/// </summary>
		private const int MaximumBatchProcessingTimeInMilliseconds = 15000;
		private ProcessingQueue processingQueue;
		private CrawlerFolder rootFolder;
		private Mfiles.SharePoint.Connector.Online.ConnectorOperations.ISharePointClientOnline _client;
		private Func<Mfiles.SharePoint.Connector.Online.ConnectorOperations.ISharePointClientOnline, IFolderContentsForIndexing> _createFolderContentSource;
		private bool _internalCrawler;

		/// <summary>
		/// Any failure while reading the JSON is logged to the Application event log and turns into
		/// null, so callers test for null and get no exception.
		/// </summary>
		public static CrawlerPosition DeserializePosition(string position)
		{
			var serializer = new DataContractJsonSerializer(
			typeof(CrawlerPosition),
			new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(position)))
			{
				try
				{
					return (CrawlerPosition)serializer.ReadObject(stream);
				}
				catch (Exception ex)
				{
					string message = $"Reading the previous crawling position failed: {ex}.";
					using (var eventLog = new EventLog("Application"))
					{
						eventLog.Source = "M-Files Connector for SharePoint Online";
						eventLog.WriteEntry(message, EventLogEntryType.Error, 3);
					}

					return null;
				}
			}
		}

		public static string SerializePosition(CrawlerPosition position)
		{
			var serializer = new DataContractJsonSerializer(
			typeof(CrawlerPosition),
			new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
			using (var stream = new MemoryStream())
			{
				serializer.WriteObject(stream, position);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		/// <summary>
		/// A stored position that fails to parse, or that has neither folders nor an object, never
		/// matches. Otherwise its Path is compared with the path of the current queue state.
		/// </summary>
		public bool ComparePositions(string position)
		{
			var deserializedPosition = DeserializePosition(position);

			if ((deserializedPosition?.Path.Folders?.Count() ?? 0) == 0)
			{
				if (deserializedPosition?.Path.Object == null)
				{
					return false;
				}
			}
			return deserializedPosition.Path.Equals(GetCurrentPosition().Path);
		}

		public bool CanReturnRemovedObjects => false;


		public bool HasMoreObjects
		{
			get
			{
				if (processingQueue.ItemsInQueue)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Empty string when the queue has no root folder.
		/// </summary>
		public string PositionRoot => this.processingQueue.RootFolder?.Identity.Id ?? "";
		private int CrawlingPositionVersion => this.processingQueue.StructureVersion;

		public SharePointFolderCrawler(
				Mfiles.SharePoint.Connector.Online.ConnectorOperations.ISharePointClientOnline client,
				Func<Mfiles.SharePoint.Connector.Online.ConnectorOperations.ISharePointClientOnline, IFolderContentsForIndexing> createFolderContentSource = null,
				bool internalCrawler = false)
		{
			MfLog.Debug("Instantiating folder crawler");

			_client = client;
			_createFolderContentSource = createFolderContentSource;
			// The queue starts empty, so HasMoreObjects stays false until a move method seeds it.
			this.processingQueue = new ProcessingQueue(2);
			_internalCrawler = internalCrawler;
		}

		public void Dispose()
		{
		}

		public string GetCurrentPositionAsString()
		{
			return SerializePosition(GetCurrentPosition());
		}

		/// <summary>
		/// Returns the latest position, so that it can be saved.
		/// </summary>
		private CrawlerPosition GetCurrentPosition()
		{
			// Bundles the queue's structure version with its pending folders and objects, which
			// MoveToPosition later turns back into a queue through GetPositionForCrawler.
			var position = new CrawlerPosition(
				this.CrawlingPositionVersion,
				this.processingQueue.GetFoldersForPosition(),
				processingQueue.GetObjectsForPosition());

			return position;
		}

		public CrawlerResponse GetNextBatch(int preferredBatchSize)
		{
			return CallWithClientAttached(
				() =>
				{
					return GetNextBatchWithClientAttached(preferredBatchSize);
				});
		}

		internal CrawlerResponse GetNextBatchWithClientAttached(int preferredBatchSize)
		{
			if (!HasMoreObjects)
			{
				return new CrawlerResponse();
			}
			// Declared outside the try so the catch can name the folder being read. It is reset to
			// null once that folder's contents are queued, so later failures are rethrown
			// unwrapped.
			CrawlerFolder currentFolder = null;
			try
			{
				var stopwatch = new Stopwatch();
				stopwatch.Start();

				var allobjects = new List<ObjectVersionData>(preferredBatchSize);
				var crawlerObjects = new List<CrawlerObject>(preferredBatchSize);
				do
				{
					// Prefetch more data, if it isn't yet available.
					if (!this.processingQueue.ObjectsInQueue)
					{
						// At most one folder is expanded per pass, and only when the object
						// backlog is empty.
						if (processingQueue.TryPopFolder(out currentFolder))
						{
							FolderContents folderContents = this._createFolderContentSource.Invoke(this._client).GetFolderContentsForIndexing(currentFolder);
							foreach (var folder in folderContents.Folders)
							{

								// Each subfolder is queued with a link to its parent.
								this.processingQueue.PushFolder(folder, currentFolder);
							}

							foreach (var crawlerobject in folderContents.Objects)
							{
								this.processingQueue.PushObject(crawlerobject);
							}

							currentFolder = null;
						}
					}

					// If there's a backlog of objects that have been fetched, but aren't yet returned, return objects from the backlog. If that's empty, pop folders from the queue to fill the backlog first.
					while (this.processingQueue.ObjectsInQueue && crawlerObjects.Count < preferredBatchSize)
					{
						// For example, with preferredBatchSize 100 and a backlog of 250, 100
						// objects move here and are flushed below. The loop then ends because
						// allobjects holds 100, and 150 objects stay queued for the next call.
						crawlerObjects.Add(processingQueue.PopObject());
					}

					if (crawlerObjects.Count >= preferredBatchSize)
					{
						// Duplicates are dropped during the flush, so a flush can add fewer
						// objects than were popped. The loop may then run again and push the total
						// past preferredBatchSize.
						allobjects.AddRange(GetNewAndModifiedObjects(crawlerObjects.Select(o => o.Data)));
						crawlerObjects.Clear();
					}

				} while (
					processingQueue.ItemsInQueue
					&& allobjects.Count < preferredBatchSize
					&& stopwatch.ElapsedMilliseconds < MaximumBatchProcessingTimeInMilliseconds);

				// Folders are pruned only after every fetched object has been popped, so the saved
				// position still covers folders with pending objects.
				if (!processingQueue.ObjectsInQueue)
				{
					processingQueue.RemoveProcessedFolders();
				}

				// Flushes any partial batch left when the loop ended on time or on an empty queue.
				// The batch may be empty.
				allobjects.AddRange(GetNewAndModifiedObjects(crawlerObjects.Select(o => o.Data)));

				// HasMoreObjects is read after pruning, so it reflects what is still queued.
				return new CrawlerResponse
				{
					Iteration = CrawlerIteration.ContinuationToken,
					NewAndModifiedObjects = allobjects.Select(o => o.Identity).ToList(),
					NewAndModifiedObjectsData = allobjects,
					MoreDataAvailable = this.HasMoreObjects ? DataAvailability.MoreDataAvailable : DataAvailability.AllDataFound
				};
			}
			catch (Exception ex)
			{
				if (currentFolder?.Identity != null)
				{
					throw new Exception($"Reading the contents of the folder '{currentFolder.Identity.ToString()}' failed.", ex);
				}

				throw;
			}
		}

		private IEnumerable<ObjectVersionData> GetNewAndModifiedObjects(IEnumerable<ObjectVersionData> allObjects)
		{
			return GetObjectDataForIndexing(allObjects.ToList()).Select(r => r.Result);
		}

		private List<ObjectVersionDataResponse> GetObjectDataForIndexing(IReadOnlyList<ObjectVersionData> inputData)
		{
			// Keeps the first item for each Identity, so inputs A, B, A give A and B.
			return inputData
				.GroupBy(d => d.Identity)
				.Select(group => group.First())
				.Select(d => new ObjectVersionDataResponse(d.Identity, d))
				.ToList();
		}

		public bool MoveToPosition(string position)
		{
			return CallWithClientAttached(
				() =>
				{
					return MoveToPositionWithClientAttached(position);
				});
		}

		internal bool MoveToPositionWithClientAttached(string position)
		{
			var parsedPosition = DeserializePosition(position);
			// An unreadable position leaves the current queue untouched.
			if (parsedPosition == null)
			{
				return false;
			}

			var createFolderContentSource = this._createFolderContentSource.Invoke(this._client);

			// The whole queue is replaced, and the root folder is taken from the restored queue.
			this.processingQueue = parsedPosition.GetPositionForCrawler(
				createFolderContentSource);

			this.rootFolder = processingQueue.RootFolder;

			return true;
		}

		public void MoveToFirstPosition()
		{
			this.MoveToFirstPosition("__ROOT__|__ROOT__|F");
		}

		public void MoveToFirstPosition(string folderIdentity)
		{
			MfLog.Debug("Setting folder crawler root folder to " + folderIdentity + ".");
			// Any earlier crawl state is discarded, and the root is queued with no parent.
			this.processingQueue = new ProcessingQueue(2);

			rootFolder = CrawlerFolder.Root(new FolderIdentity(folderIdentity));

			this.processingQueue.PushFolder(rootFolder, null);
			MfLog.Debug("Starting folder crawling the node " + folderIdentity + ".");
		}

		public void MoveToLatestPosition()
		{
			throw new NotImplementedException(nameof(this.MoveToLatestPosition));
		}

		private T CallWithClientAttached<T>(Func<T> handler)
		{
			try
			{
				// Integer division truncates, so 52,428,800 bytes logs as 50.
				var memory = GC.GetTotalMemory(false) / 1024 / 1024;
				MfLog.Debug($"Memory usage at {memory}.");
				this._client.AttachClientContext();
				return handler();
			}
			finally
			{
				// Detaching runs even when attaching or the handler throws.
				this._client.DetachClientContext();
			}
		}
	}
}
