/*
 * Lists one folder's direct children through the operation context and turns them into crawler
 * folders and objects for indexing. GetFolderContentsForIndexing gets the raw listing from
 * GetFolderContentsFromConnector, wraps each child with the listed folder as its parent, and sorts
 * both lists so an unchanged folder lists in the same order every time. The position parser in
 * this namespace relies on that order to find where a saved crawl stopped.
 */
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler.FolderCrawler
{
	public class FolderContentSource : IFolderContentsForIndexing
	{
		private IOperationContext _context;

		/// <summary>
		/// Decides whether the connector is asked for per-object and per-folder permissions.
		/// </summary>
		private readonly NamedAclUsage _namedAclUsage;

		public FolderContentSource
			(
			IOperationContext context,
			NamedAclUsage namedAclUsage
			)
		{ 
			_context = context;
			_namedAclUsage = namedAclUsage; 
		}

		public FolderContents GetFolderContentsForIndexing(CrawlerFolder folder)
		{
			List<CrawlerFolder> folders = new List<CrawlerFolder>();
			List<CrawlerObject> objects = new List<CrawlerObject>();

			// Stays null if the connector returns nothing, and the method then returns empty
			// contents.
			CyviRel.Extensibility.ExternalRepositories.FolderContents sourceFolders = null;
			try
			{
				sourceFolders = GetFolderContentsFromConnector(folder.Identity);
			}
			catch (ConnectorException ex)
			{
				// If the container object has been deleted, return a folder contents representing this fact.
				if (ex.ErrorType == ErrorType.ObjectNotFound || ex.ErrorType == ErrorType.ObjectVersionNotFound)
					return new FolderContents(folders, objects);
				else
					throw;
			}

			if (sourceFolders != null)
			{
				FolderDataCollection subFolders = sourceFolders.Folders;
				// Every subfolder gets an equal share of this folder's weight, so four subfolders
				// get 0.25 each. With no subfolders the division gives infinity, but then no
				// folder is created to carry it.
				double privateFolderWeight = 1.0 / subFolders.Count();
				foreach (var subFolder in subFolders)
				{
					folders.Add(new CrawlerFolder(subFolder.Identity, folder, false, privateFolderWeight));
					// A subfolder that also carries object data is indexed as an object of the
					// listed folder as well.
					if (subFolder.ObjectData != null)
					{
						objects.Add(new CrawlerObject(subFolder.ObjectData, folder));
					}
				}
				foreach (var obj in sourceFolders.Objects)
				{
					objects.Add(new CrawlerObject(obj, folder));
				}
				// The sort makes the order independent of the connector's order. The position
				// parser finds a saved folder or object by its index in these lists.
				folders.Sort(CrawlerFolder.ConsistentOrderComparer);
				objects.Sort(); 
			}
			return new FolderContents(folders, objects);
		}

		private CyviRel.Extensibility.ExternalRepositories.FolderContents GetFolderContentsFromConnector(FolderIdentity folder)
		{
			// The two string lists are left empty, and the required parts are set below.
			var objectVersionDataRequest = new HostObjectVersionDataRequest
			(
			new RepositoryConnectorConfiguration<Configuration>().Declaration,
			new ReadOnlyCollection<string>(new List<string>()),
			new ReadOnlyCollection<string>(new List<string>())
			);
			var folderDataRequest = new HostFolderDataRequest
			(
			new RepositoryConnectorConfiguration<Configuration>().Declaration
			);

			objectVersionDataRequest.SetPropertiesRequest(RequestPartUsage.Required);
			// Permissions are not asked for on each object when the named ACL is always applied,
			// because it is then used instead of the connector's permissions.
			objectVersionDataRequest.SetPermissionsRequest(_namedAclUsage == NamedAclUsage.Always ? RequestPartUsage.Ignored : RequestPartUsage.Required);
			objectVersionDataRequest.SetIndexingInfoRequest(RequestPartUsage.Required);
			objectVersionDataRequest.SetObjectInfoRequest(RequestPartUsage.Required);
			objectVersionDataRequest.SetLocationRequest(RequestPartUsage.Required);

			// The folder request embeds the object request and copies its permission usage, so
			// folders follow the same named ACL rule as objects.
			folderDataRequest.SetObjectDataRequest(RequestPartUsage.Required, objectVersionDataRequest);
			folderDataRequest.SetPermissionsRequest(objectVersionDataRequest.Permissions.Usage);

			return _context.GetFolderContents(folder, objectVersionDataRequest, folderDataRequest);
		}
	}
}
