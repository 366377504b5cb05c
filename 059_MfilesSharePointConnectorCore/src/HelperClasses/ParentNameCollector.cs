/*
 * Prepares a deferred lookup of a child's parent name. The parent list or folder is queued for
 * loading with only its display name, and a delegate is returned that reads the title or name. The
 * caller must execute the client query before invoking that delegate, because the delegate only
 * reads properties that the query loads.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using System;

namespace Mfiles.SharePoint.Connector.Core.HelperClasses
{
    public class ParentNameCollector : IParentNameCollector
    {
        private IPropertyLoader _propertyLoader;

        public ParentNameCollector(IPropertyLoader propertyLoader)
        {
            _propertyLoader = propertyLoader;
        }

        public Func<string> PrepareParentNameCollection(ConnectorIdentity childIdentity, IWebAdaptor parentWeb)
        {
            var parentIdentity = childIdentity.GetParentIdentity();
            // The parent is treated as a list when its identity is a list folder, and as an
            // ordinary folder in every other case.
            if (!parentIdentity.IsListFolder())
            {
                return PrepareNameCollectionFromFolder(parentWeb, parentIdentity);
            }

            return PrepareNameCollectionFromList(parentWeb, parentIdentity);
        }

        private Func<string> PrepareNameCollectionFromFolder(IWebAdaptor web, ConnectorIdentity folderIdentity)
        {
            var parentFolder = web.PrepareCollectionOfFolderByUrl(folderIdentity.SharePointUrl, "Parent");

            // Whether the grandparent is a folder is passed on to the property loader, together
            // with a display-name-only request and no further properties.
            bool hasFoldersAsParent = folderIdentity.GetParentIdentity().IsFolder;

            _propertyLoader.SetFolderPropertiesUpToBeLoaded(parentFolder, PropertyRequest.OnlyDisplayName(), PropertyRequest.NoProperties(), false, hasFoldersAsParent);

            // The closure captures the folder adaptor, so Name is read at call time and not when
            // the lookup is prepared.
            return () =>
            {
                return parentFolder.Name;
            };
        }

        private Func<string> PrepareNameCollectionFromList(IWebAdaptor web, ConnectorIdentity listIdentity)
        {
            var parentList = web.PrepareCollectionOfListByUrl(listIdentity.SharePointUrl);
            _propertyLoader.SetListPropertiesUpToBeLoaded(parentList, PropertyRequest.OnlyDisplayName());

            return () =>
            {
                return parentList.Title;
            };
        }
    }
}
