/*
 * Gathers the visible children of a SharePoint container into one FolderContents. Sub-websites,
 * lists and folders become folder entries in that order, and files become object entries. Before
 * each child's data is built, its ParentFolderDisplayNameAsPath is set, so the folder and object
 * data factories see the display-name path of the parent. A case-insensitive blacklist hides
 * folders and lists by name. The collection methods return lazy sequences, so the carriers are
 * modified and the factories are called only while CollectContainerContents enumerates them.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;
using Mfiles.SharePoint.Connector.Core.Factories;
using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public class ContentCollector : IContentCollector
    {
        private readonly IFolderDataFactory _folderDataFactory;
        private readonly IObjectDataFactory _objectVersionDataFactory;
        /// <summary>
        /// Holds lowercased copies so that lookups against ToLower names ignore case.
        /// </summary>
        private readonly HashSet<string> _blacklistAsLowercase;

        public ContentCollector(IFolderDataFactory folderDataFactory, IObjectDataFactory objectVersionDataFactory, HashSet<string> blacklist)
        {
            _folderDataFactory = folderDataFactory;
            _objectVersionDataFactory = objectVersionDataFactory;

            // Lowercasing happens once in the constructor, so later changes to the caller's set
            // have no effect here.
            _blacklistAsLowercase = new HashSet<string>();

            foreach (string item in blacklist)
            {
                _blacklistAsLowercase.Add(item.ToLower());
            }
        }

        public FolderContents CollectContainerContents(IContainer container, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest)
        {
            FolderContents result = new FolderContents();

            // Websites are added first, then lists, then folders. This order is the order of
            // Folders in the result.
            foreach (var folder in CollectValidWebsites(container, folderDataRequest))
            {
                result.Folders.Add(folder);
            }

            foreach (var folder in CollectValidLists(container, folderDataRequest))
            {
                result.Folders.Add(folder);
            }

            foreach (var folder in CollectValidFolders(container, folderDataRequest))
            {
                result.Folders.Add(folder);
            }

            foreach (var file in CollectValidFiles(container, objectDataRequest))
            {
                result.Objects.Add(file);
            }

            return result;
        }

        private IEnumerable<ObjectVersionData> CollectValidFiles(IContainer container, ObjectVersionDataRequest objectDataRequest)
        {
            var parentIdentity = container.Identity;
            // If ObjectInfoCarrier is null, both parts concatenate as empty, and the path becomes
            // just "/".
            string parentFolderDisplayNameAsPath = container.ObjectInfoCarrier?.ParentFolderDisplayNameAsPath + "/" + container.ObjectInfoCarrier?.DisplayName;


            // Select is deferred, so the path is assigned and the factory is called only when the
            // sequence is enumerated.
            return container.Files.Select(file =>
            {
                // Each file identity is derived from the container identity with the file's server
                // URL and marked as an object item.
                var childIdentity = parentIdentity.With(file.ServerUrl, itemType: ConnectorOperations.ItemType.Object);

                // The path must be set before CreateObjectData, because the factory reads it from
                // the carrier.
                file.ParentFolderDisplayNameAsPath = parentFolderDisplayNameAsPath;

                return _objectVersionDataFactory.CreateObjectData(file, childIdentity, objectDataRequest);
            });
        }

        private IEnumerable<FolderData> CollectValidFolders(IContainer container, FolderDataRequest folderDataRequest)
        {
            string parentFolderDisplayNameAsPath = container.ObjectInfoCarrier?.ParentFolderDisplayNameAsPath + "/" + container.ObjectInfoCarrier?.DisplayName;
            var parentIdentity = container.Identity;

            return container.Folders
                .Where(folder => ShouldFolderBeShown(folder, container))
                .Select(folder =>
                {
                    folder.ParentFolderDisplayNameAsPath = parentFolderDisplayNameAsPath;
                    return CreateFolderData(folderDataRequest, folder, parentIdentity);
                });
        }

        private IEnumerable<FolderData> CollectValidLists(IContainer container, FolderDataRequest folderDataRequest)
        {
            var parentIdentity = container.Identity;
            string displayName = "/" + container.ObjectInfoCarrier?.DisplayName;
            // At the root, the container's own name is left out, so top-level lists get only the
            // parent path. For example, a parent path of "" stays "", while a site named "Team"
            // under "/Hub" gives "/Hub/Team".
            if (parentIdentity.IsRoot)
            {
                displayName = null;
            }

            string parentFolderDisplayNameAsPath = container.ObjectInfoCarrier?.ParentFolderDisplayNameAsPath + displayName;

            return container.Lists
                .Where(list => ShouldListBeShown(list))
                .Select(list =>
                {
                    list.ParentFolderDisplayNameAsPath = parentFolderDisplayNameAsPath;
                    return CreateFolderData(folderDataRequest, list, parentIdentity);
                });
        }

        private IEnumerable<FolderData> CollectValidWebsites(IContainer container, FolderDataRequest folderDataRequest)
        {
            var parentIdentity = container.Identity;
            string displayName = "/" + container.ObjectInfoCarrier?.DisplayName;
            // The same root rule as for lists applies, so top-level websites do not carry the
            // root's display name.
            if (parentIdentity.IsRoot)
            {
                displayName = null;
            }

            string parentFolderDisplayNameAsPath = container.ObjectInfoCarrier?.ParentFolderDisplayNameAsPath + displayName;

            return container.Websites
                .Where(website => website.AppInstanceId == Guid.Empty)
                .Select(website =>
                {
                    website.ParentFolderDisplayNameAsPath = parentFolderDisplayNameAsPath;
                    return CreateFolderData(folderDataRequest, website, parentIdentity, true);
                });
        }

        private FolderData CreateFolderData(FolderDataRequest folderDataRequest, IObjectInfoCarrier folder, ConnectorIdentity parentIdentity, bool isWeb = false)
        {
            // Every child folder identity extends the parent identity with the child's server URL.
            var folderIdentity = parentIdentity.With(folder.ServerUrl);
            if (isWeb)
            {
                // For a website, the nearest web URL is reset to the site itself, so identities
                // below it refer to this web rather than to the parent web.
                folderIdentity = folderIdentity.With(nearestWebUrl: folder.ServerUrl);
            }

            return _folderDataFactory.CreateFolderData(folder, folderDataRequest, folderIdentity);
        }

        private bool ShouldFolderBeShown(IFolderAdaptor folder, IContainer parentContainer)
        {
            // A folder named "Forms" (in any case) is hidden only when its parent is a list. A
            // "Forms" folder under another container type still shows.
            if (folder.Name.EqualsCaseInsensitive("Forms") && parentContainer.Type == ContainerType.List)
            {
                return false;
            }

            // The blacklist is matched against the folder name.
            if (_blacklistAsLowercase.Contains(folder.Name.ToLower()))
            {
                return false;
            }

            return true;
        }

        private bool ShouldListBeShown(IListAdaptor list)
        {
            if (list.Hidden)
            {
                return false;
            }

            // Only visible document libraries pass, and every other list base type is hidden.
            if (list.BaseType != ListBaseType.DocumentLibrary)
            {
                return false;
            }

            // For lists, the blacklist is matched against the title rather than a URL name.
            if (_blacklistAsLowercase.Contains(list.Title.ToLower()))
            {
                return false;
            }

            return true;
        }
    }
}
