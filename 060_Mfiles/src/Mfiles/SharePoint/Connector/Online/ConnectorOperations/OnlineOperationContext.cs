/*
 * Implements SharePoint Online reads and uploads for the connector: containers (webs, lists,
 * folders), files, users, groups, site administrators and recycle bins. Each public or overridden
 * entry point turns a connector identity into a ConnectorIdentity, builds client objects and
 * queues property loads on _sharePointOnlineClient, then calls ExecuteQuery before reading any
 * loaded value. Results are wrapped in Online adaptor classes that receive the shared _blacklist,
 * the HasAzureADAwareness flag and the site id. Principal lookups fall back from site groups to
 * site users. Web container reads retry with smaller sub-web batches when SharePoint reports a
 * request limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint.Client;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using System.Linq.Expressions;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Online.HelperClasses;
using Mfiles.SharePoint.Connector.Core.HelperClasses;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    /// <summary>
    /// OnlineOperationContext is the class containing all the SharePoint Online specific operation methods like getting,
    /// updating, creating and deleting.
    /// </summary>
    public partial class OnlineOperationContext : CoreOperationContext
    {
        /// <summary>
        /// Kept alongside the base client with the Online interface type so that Online-only
        /// members such as Web, OpenWebUsingPath, SiteId and GetDisplayNameAsPath can be reached.
        /// </summary>
        protected readonly ISharePointClientOnline _sharePointOnlineClient;

        /// <summary>
        /// True when the runtime type is AzureADAwareOnlineOperationContext or derives from it;
        /// every adaptor built here receives this flag.
        /// </summary>
        private bool HasAzureADAwareness => this is AzureADAwareOnlineOperationContext;



        public OnlineOperationContext(ISharePointClientOnline sharePointOnlineClient, Configuration configuration, HelperContainer helperContainer, IFactoryComplex factoryComplex) : base(sharePointOnlineClient, configuration, helperContainer, factoryComplex)
        {
            _sharePointOnlineClient = sharePointOnlineClient;
        }

        /// <summary>
        /// Exception translation is handed to ExceptionConverter so that callers of the base class
        /// only see ConnectorException.
        /// </summary>
        protected override ConnectorException GuaranteeConnectorException(Exception e)
        {
            return ExceptionConverter.GuaranteeConnectorException(e);
        }

        protected override void ExecuteQuery() => _sharePointOnlineClient.ExecuteQuery();

        /// <summary>
        /// Converts the public FolderIdentity into a ConnectorIdentity and hands off to the private
        /// overload, which does the actual loading.
        /// </summary>
        protected override IContainer GetContainer(FolderIdentity folderIdentity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, bool includeChildren, CancellationToken cancellationToken)
        {
            ConnectorIdentity connectorIdentity = FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity(folderIdentity);

            return GetContainer(connectorIdentity, objectDataRequest, folderDataRequest, includeChildren, cancellationToken);
        }

        public override IRecycleBinAdaptor GetRecycleBin(string webUrl = null)
        {
            // The site's recycle bin, or the one of the web at the given server-relative URL.
            var recycleBin = webUrl == null
                ? _sharePointOnlineClient.Web.RecycleBin
                : _sharePointOnlineClient.OpenWebUsingPath(ResourcePath.FromDecodedUrl(webUrl)).RecycleBin;
            // The load and query run at once, so the returned adaptor wraps a recycle bin whose
            // data is already fetched.
            _sharePointOnlineClient.Load(recycleBin);
            ExecuteQuery();
            return new OnlineRecycleBinAdaptor(recycleBin);
        }

        protected override IEnumerable<IPrincipalAdaptor> GetSiteAdministrators()
        {
            // Every site user is fetched, and the administrator filter runs in memory afterwards;
            // ToList runs it once, before returning.
            var siteUsers = _sharePointOnlineClient.Web.SiteUsers;
            _sharePointOnlineClient.Load(siteUsers);
            ExecuteQuery();
            return siteUsers.Where(u => u.IsSiteAdmin).Select(u => new OnlinePrincipalAdaptor(u)).ToList();
        }

        protected override IPrincipalAdaptor GetCurrentUser(bool includeGroupMemberships = false)
        {
            var currentUser = _sharePointOnlineClient.Web.CurrentUser;

            // When includeGroupMemberships is true the property set is widened, so group
            // memberships arrive in the same query.
            var properties = OnlinePrincipalAdaptor.GetUserPropertiesToLoad(includeGroupMemberships);

            _sharePointOnlineClient.Load(currentUser, properties);

            ExecuteQuery();

            return new OnlinePrincipalAdaptor(currentUser);
        }

        protected override IEnumerable<IPrincipalAdaptor> GetSiteGroups(UserGroupDataRequest request)
        {
            var web = _sharePointOnlineClient.Web;

            var groupProperties = OnlinePrincipalAdaptor.GetGroupPropertiesToLoad(false);
            var userProperties = OnlinePrincipalAdaptor.GetUserPropertiesToLoad(false);

            LoadSiteGroups(web, request, groupProperties, userProperties);

            List<IPrincipalAdaptor> siteGroups = new List<IPrincipalAdaptor>();

            // These filters read web.SiteGroups and web.SiteUsers in memory, so both must be
            // loaded with CanCurrentUserViewMembership and PrincipalType before this point. Groups
            // whose membership the current user can't view are left out.
            var groupAdaptors = web.SiteGroups.Where(g => g.CanCurrentUserViewMembership).Select(g => new OnlinePrincipalAdaptor(g));
            siteGroups.AddRange(groupAdaptors);

            // Site users that are not plain users, such as security groups or distribution lists,
            // are reported as groups too, after the SharePoint groups.
            var userAdaptors = web.SiteUsers.Where(u => u.PrincipalType != PrincipalType.User).Select(u => new OnlinePrincipalAdaptor(u));
            siteGroups.AddRange(userAdaptors);

            return siteGroups;
        }

        /// <summary>
        /// Loads members only for groups whose membership the current user can view, in batches of
        /// the configured size. Example: with a batch size of 10 and 25 viewable groups,
        /// LoadSiteGroupMembersInBatchs runs with 10, then 10, then the remaining 5 after the loop.
        /// </summary>
        private void LoadSiteGroupMembers(GroupCollection siteGroups, Expression<Func<User, object>>[] userProperties)
        {
            List<Group> siteGroupsCanUserView = new List<Group>();

            int sizeOfBatch = Configuration.BatchSizeForSiteGroupGetMembersQueries;

            foreach (Group group in siteGroups)
            {
                if (group.CanCurrentUserViewMembership)
                {
                    siteGroupsCanUserView.Add(group);
                }

                // The batch check runs on every group, not only on added ones, so a batch is
                // flushed as soon as it is full.
                if (siteGroupsCanUserView.Count >= sizeOfBatch)
                {
                    LoadSiteGroupMembersInBatchs(siteGroupsCanUserView, userProperties);
                    siteGroupsCanUserView.Clear();
                }
            }

            if (siteGroupsCanUserView.Count > 0)
            {
                LoadSiteGroupMembersInBatchs(siteGroupsCanUserView, userProperties);
            }
        }

        protected override IPrincipalAdaptor GetGroup(string groupId, bool includeMembers)
        {
            // An ID that ExtractId can't parse raises a plain Exception, not NotFoundException.
            if (!OnlinePrincipalAdaptor.ExtractId(groupId, out int idOnSite))
            {
                throw new Exception($@"The ID ""{groupId}"" of an external repository user group couldn't be parsed.");
            }

            Web web = _sharePointOnlineClient.Web;

            // Site groups are searched first; a null result sends the lookup on to site users,
            // which also holds principals like security groups.
            Principal groupOrUser = SearchFromSiteGroups(idOnSite, web, OnlinePrincipalAdaptor.GetGroupPropertiesToLoad(false), OnlinePrincipalAdaptor.GetUserPropertiesToLoad(false), includeMembers);

            if (groupOrUser == null)
            {
                groupOrUser = SearchFromSiteUsers(idOnSite, web, OnlinePrincipalAdaptor.GetUserPropertiesToLoad(false));
            }

            if (groupOrUser == null)
            {
                throw new NotFoundException("Could not find user group with id: " + groupId);
            }

            return new OnlinePrincipalAdaptor(groupOrUser);
        }

        /// <summary>
        /// Any exception from the lookup or the query is swallowed and reported as null. Callers
        /// turn that null into NotFoundException.
        /// </summary>
        protected User SearchFromSiteUsers(int idOnSite, Web web, Expression<Func<User, object>>[] userProperties)
        {
            User user = null;

            try
            {
                user = web.SiteUsers.GetById(idOnSite);
                _sharePointOnlineClient.Load(user, userProperties);
                ExecuteQuery();
            }
            catch
            {
                user = null;
            }

            return user;
        }

        protected override IPrincipalAdaptor GetUser(string userId, bool includeGroupMemberships)
        {
            var web = _sharePointOnlineClient.Web;

            var userProperties = OnlinePrincipalAdaptor.GetUserPropertiesToLoad(includeGroupMemberships);

            // userId must be a decimal integer; int.Parse throws FormatException or
            // OverflowException before any lookup otherwise.
            User user = SearchFromSiteUsers(int.Parse(userId), web, userProperties);

            if (user == null)
            {
                throw new NotFoundException("Could not find user with id: " + userId);
            }

            return new OnlinePrincipalAdaptor(user);
        }

        protected override IConnectorFile GetFile(ObjectVersionIdentity identity, ObjectVersionDataRequest request)
        {
            var connectorIdentity = FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity(identity);

            return GetFile(connectorIdentity, request);
        }

        /// <summary>
        /// Resolves the parent folder and the current file state, then hands the stream, its byte
        /// size and both to ContentUploader. The file is read again afterwards, so the result
        /// reflects the server after the upload.
        /// </summary>
        protected override IConnectorFile UploadBigFile(ObjectVersionIdentity objectId, IStreamWrapper content)
        {
            ConnectorIdentity connectorIdentity = FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity(objectId);
            ConnectorIdentity parentConnectorIdentity = connectorIdentity.GetParentIdentity();

            Folder parentFolder = GetFolder(parentConnectorIdentity);

            bool parentIsList = parentConnectorIdentity.IsListFolder();

            long sizeOfStreamInBytes = GetSizeOfStream(content);
            IConnectorFile connectorFile = GetFile(connectorIdentity, null);

            OnlineFolderAdaptor parentFolderAdaptor = new OnlineFolderAdaptor(parentFolder, "Parent", parentIsList, _blacklist, HasAzureADAwareness, _sharePointOnlineClient.SiteId.ToString());
            var uploader = new ContentUploader();
            uploader.UploadBigFile(connectorIdentity, content, parentFolderAdaptor, sizeOfStreamInBytes, connectorFile, _sharePointOnlineClient);

            return GetFile(connectorIdentity, null);
        }

        /// <summary>
        /// Same flow as UploadBigFile, but without measuring the stream or reading the existing
        /// file before the upload.
        /// </summary>
        protected override IConnectorFile UploadSmallFile(ObjectVersionIdentity objectId, IStreamWrapper content)
        {
            ConnectorIdentity connectorIdentity = FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity(objectId);
            ConnectorIdentity parentConnectorIdentity = connectorIdentity.GetParentIdentity();

            bool parentIsList = parentConnectorIdentity.IsListFolder();

            Folder parentFolder = GetFolder(parentConnectorIdentity);

            OnlineFolderAdaptor parentFolderAdaptor = new OnlineFolderAdaptor(parentFolder, "Parent", parentIsList, _blacklist, HasAzureADAwareness, _sharePointOnlineClient.SiteId.ToString());
            var uploader = new ContentUploader();
            uploader.UploadSmallFile(connectorIdentity, content, parentFolderAdaptor, _sharePointOnlineClient);

            return GetFile(connectorIdentity, null);
        }

        /// <summary>
        /// Exactly one out value is set: the list, with Title queued, for list identities, or the
        /// folder, with Name queued, otherwise. The other stays null. Nothing is queried here.
        /// </summary>
        private void CheckFolderType(Web parentWeb, ConnectorIdentity identity, out List parentListFolder, out Folder parentFolder)
        {
            parentListFolder = null;
            parentFolder = null;

            if (identity.IsListFolder())
            {
                var resourcePath = ResourcePath.FromDecodedUrl(identity.SharePointUrl.Value);
                parentListFolder = parentWeb.GetListUsingPath(resourcePath);

                _sharePointOnlineClient.Load(parentListFolder, f => f.Title);
            }
            else
            {
                parentFolder = GetFolder(identity);
                _sharePointOnlineClient.Load(parentFolder, f => f.Name);
            }
        }

        /// <summary>
        /// A null request means no folder data was asked for; any usage other than Required also
        /// gives false.
        /// </summary>
        private bool FolderPermissionsNeeded(FolderDataRequest request)
        {
            if (request == null) return false;
            return request.Permissions.Usage == RequestPartUsage.Required;
        }

        /// <summary>
        /// Chooses web, list or folder handling from the identity. One ExecuteQuery then sends the
        /// loads that the chosen builder queued.
        /// </summary>
        private IContainer GetContainer(ConnectorIdentity folderIdentity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, bool includeChildren, CancellationToken cancellationToken)
        {
            IContainer container = null;

            if (folderIdentity.IsWeb)
            {
                container = GetWebContainer(folderIdentity, folderDataRequest, includeChildren, cancellationToken);
            }
            else if (folderIdentity.IsListFolder())
            {
                container = GetListContainer(folderIdentity, objectDataRequest, folderDataRequest, includeChildren);
            }
            else
            {
                container = GetFolderContainer(folderIdentity, objectDataRequest, folderDataRequest, includeChildren);
            }

            ExecuteQuery();

            // IsNullOnServer can only be checked after the query, which is why the query comes
            // before it.
            if (container.IsNullOnServer)
            {
                throw new NotFoundException("Container with identity " + folderIdentity.Id + " is null on the server.");
            }

            ConnectorIdentity parentIdentity = folderIdentity.GetParentIdentity();

            // Identities without a parent skip the parent display path and the blacklist check.
            if (parentIdentity != null)
            {
                container.ObjectInfoCarrier.ParentFolderDisplayNameAsPath = _sharePointOnlineClient.GetDisplayNameAsPath(parentIdentity);
                HelperContainer.EnsureObjectIsNotBlacklisted(container.ObjectInfoCarrier, _blacklist);
            }

            return container;
        }

        /// <summary>
        /// A new FileCollector and its helpers are built on every call, so no state is kept between
        /// file reads. A null request is passed through as is.
        /// </summary>
        private IConnectorFile GetFile(ConnectorIdentity identity, ObjectVersionDataRequest request)
        {

            PropertyLoader propertyLoader = new PropertyLoader(_sharePointOnlineClient, _blacklist);
            var collector = new Core.HelperClasses.FileCollector(new Online.HelperClasses.WebSiteCollector(_sharePointOnlineClient, HasAzureADAwareness), propertyLoader, _sharePointOnlineClient, new ParentNameCollector(propertyLoader), new ConnectorFileFactory(FactoryComplex.ObjectDataFactory), _blacklist);

            return collector.CollectFile(identity, request);
        }

        /// <summary>
        /// Opens the nearest web by its decoded URL and resolves the folder by server-relative path
        /// within it. Both URLs must be unencoded paths because FromDecodedUrl is used. Only client
        /// objects are built here; nothing is fetched.
        /// </summary>
        private Folder GetFolder(ConnectorIdentity identity)
        {
            var webResourcePath = ResourcePath.FromDecodedUrl(identity.SharePointNearestWebUrl.Value);
            var web = _sharePointOnlineClient.OpenWebUsingPath(webResourcePath);

            var resourcePath = ResourcePath.FromDecodedUrl(identity.SharePointUrl.Value);
            return web.GetFolderByServerRelativePath(resourcePath);
        }

        /// <summary>
        /// Same resolution as GetFolder, but returns the list at the identity's URL.
        /// </summary>
        private List GetList(ConnectorIdentity identity)
        {
            var webResourcePath = ResourcePath.FromDecodedUrl(identity.SharePointNearestWebUrl.Value);
            var web = _sharePointOnlineClient.OpenWebUsingPath(webResourcePath);

            var resourcePath = ResourcePath.FromDecodedUrl(identity.SharePointUrl.Value);
            return web.GetListUsingPath(resourcePath);
        }

        private FolderContainer GetFolderContainer(ConnectorIdentity identity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, bool includeChildren)
        {
            Folder folder = GetFolder(identity);

            bool folderPermissionsNeeded = FolderPermissionsNeeded(folderDataRequest);
            bool objectPermissionsNeeded = ObjectPermissionsNeeded(objectDataRequest);

            // Reads IsFolder on the parent identity, which is dereferenced without a null check,
            // so a folder identity here must have a parent.
            bool parentIsLibrary = identity.GetParentIdentity().IsFolder;
            var properties = OnlineFolderAdaptor.GetPropertiesToLoad(folderPermissionsNeeded, objectPermissionsNeeded, includeChildren, parentIsLibrary, false, _blacklist);

            _sharePointOnlineClient.Load(folder, properties);

            // The function runs later, on the loaded folder, so the properties it reads must be
            // among those loaded.
            Func<Folder, string> functionForParentNameCollection = GetFunctionForParentNameCollection(identity);

            OnlineFolderAdaptor folderAdaptor = new OnlineFolderAdaptor(folder, functionForParentNameCollection, false, _blacklist, HasAzureADAwareness, _sharePointOnlineClient.SiteId.ToString());

            return new FolderContainer(identity, folderAdaptor);
        }

        private Func<Folder, string> GetFunctionForParentNameCollection(ConnectorIdentity childIdentity)
        {
            Func<Folder, string> functionToUse;

            if (childIdentity.GetParentIdentity().IsListFolder())
            {
                // A folder directly under a list takes its parent name from the list title,
                // reached through the folder's list item.
                functionToUse = (Folder f) => f.ListItemAllFields.ParentList.Title;
            }
            else
            {
                // A deeper folder takes its parent name from its parent folder's Name.
                functionToUse = (Folder f) => f.ParentFolder.Name;
            }

            return functionToUse;
        }

        private ListContainer GetListContainer(ConnectorIdentity identity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, bool includeChildren)
        {
            List list = GetList(identity);

            bool folderPermissionsNeeded = FolderPermissionsNeeded(folderDataRequest);
            bool objectPermissionsNeeded = ObjectPermissionsNeeded(objectDataRequest);

            _sharePointOnlineClient.Load(list, OnlineListAdaptor.GetPropertiesToLoad(folderPermissionsNeeded));

            Folder rootFolder = list.RootFolder;
            _sharePointOnlineClient.Load(rootFolder, OnlineFolderAdaptor.GetPropertiesToLoad(folderPermissionsNeeded, objectPermissionsNeeded, includeChildren, false, true, _blacklist));

            // The list is fetched here so that Hidden can be checked; GetContainer then calls
            // ExecuteQuery again.
            _sharePointOnlineClient.ExecuteQuery();

            // Hidden lists are reported as not found instead of being returned.
            if (list.Hidden)
            {
                throw new NotFoundException();
            }

            OnlineListAdaptor listAdaptor = new OnlineListAdaptor(list, _blacklist, HasAzureADAwareness, _sharePointOnlineClient.SiteId.ToString());

            return new ListContainer(identity, listAdaptor);
        }

        private WebContainer GetWebContainer(ConnectorIdentity identity, FolderDataRequest folderDataRequest, bool includeChildren, CancellationToken cancellationToken)
        {
            // A batch size of 0 is used when children are not wanted; -1 asks for unlimited
            // sub-web batches when the configuration allows it.
            int batchSize = 0;

            if (includeChildren)
            {
                batchSize = Configuration.TryUnlimitedBatchSizeForSubWebsQueries ? -1 : Configuration.BatchSizeForSubWebsQueries;
            }

            while (true)
            {
                try
                {
                    // Cancellation is checked before every attempt, including retries.
                    cancellationToken.ThrowIfCancellationRequested();
                    return GetWebContainer(identity, folderDataRequest, batchSize, includeChildren);
                }
                catch (Exception e)
                {
                    // Only a request-limit error from SharePoint, matched by message text, leads
                    // to a retry; any other exception goes straight up.
                    if (!e.Message.Contains("Microsoft.SharePoint.SPRequestLimitExceededException"))
                    {
                        throw;
                    }

                    // The batch shrinks on each limit error: unlimited falls back to the
                    // configured size, then to 1, and a failure at 1 or 0 is rethrown. Example:
                    // with a configured size of 50, the attempts run with -1, 50 and 1, then the
                    // error is rethrown.
                    if (batchSize == -1)
                    {
                        batchSize = Configuration.BatchSizeForSubWebsQueries;
                    }
                    else if (batchSize > 1)
                    {
                        batchSize = 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// A null request or any usage other than Required means object permissions are not loaded.
        /// </summary>
        private bool ObjectPermissionsNeeded(ObjectVersionDataRequest request)
        {
            if (request == null) return false;
            return request.Permissions.Usage == RequestPartUsage.Required;
        }
    }
}
