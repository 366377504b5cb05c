using Microsoft.SharePoint.Client;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Pools;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations.DisplayNameCache;
using CyviRel.Logging;
using Microsoft.Identity.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using FieldUserValue = Microsoft.SharePoint.Client.FieldUserValue;
using User = Microsoft.SharePoint.Client.User;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    /// <summary>
    /// Implementation notes:
    /// 
    /// 1) Connector is multi user. Single user connections must be chosen by an MFilesUser id.
    /// 
    /// 
    /// </summary>
    public class SharePointClientOnline : ISharePointClientOnline
    {

        #region Private fields

        /// <summary>
        /// Shared pool owned by the caller; this instance only obtains its per-principal pool from
        /// it and never disposes it.
        /// </summary>
        private ConnectionPool<ClientContextWithThrottlingSupport> connectionClientContextPool;
        /// <summary>
        /// Maps SharePoint site user ids to Azure AD object ids. Entries are only added, never
        /// replaced or removed, for the life of this instance.
        /// </summary>
        private ConcurrentDictionary<int, string> _aadObjectIds { get; set; } = new ConcurrentDictionary<int, string>();
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the authorization information of the site.
        /// </summary>
        public AuthorizationInformation AuthorizationInformation { get; }

        /// <summary>
        /// Gets the site <see cref="SharePointUrl"/> of the SharePoint site collection.
        /// </summary>
        public SharePointUrl Root { get; }


        /// <summary>
        /// The SharePoint site id.
        /// This information is retrieved only once when the repository session is opened.
        /// </summary>
        public Guid SiteId { get; private set; }

        /// <summary>
        /// The SharePoint ssite root web id.
        /// This information is retrieved only once when the repository session is opened.
        /// </summary>
        public Guid RootWebId { get; private set; }

        /// <summary>
        /// The server relative url to the web root.
        /// </summary>
        public string WebRootServerRelativeUrl { get; private set; }

        /// <summary>
        /// The title of the web root.
        /// </summary>
        public string WebRootTitle { get; private set; }

        /// <summary>
        /// True true the current user is SharePoint Site Admin.
        /// This information is retrieved only once when the repository session is opened.
        /// </summary>
        public bool IsSiteAdmin { get; private set; }

        /// <summary>
        /// Throws a NullReferenceException unless a client context is attached, because the pooled
        /// item is taken from _sharePointClient.
        /// </summary>
        public Microsoft.SharePoint.Client.Web Web => _sharePointClient.Item.Web;

        #endregion

        #region Private properties

        /// <summary>
        /// Null while no context is attached. Every member that goes through the client context
        /// needs AttachClientContext to have been called first.
        /// </summary>
        private PoolItem<ClientContextWithThrottlingSupport> _sharePointClient { get; set; }
        private bool HasClientContextAttached { get; set; } = false;
        private IDisplayNameCache DisplayNameCache { get; }
        private readonly PrincipalPool<ClientContextWithThrottlingSupport> _clientContextPool;
        private Configuration ProviderConfig { get; }

        #endregion

        #region Constructors

        public SharePointClientOnline(Configuration repositorySessionConfig, 
            IRepositorySessionInformationAdaptor repositorySessionInformation,
            ConnectionPool<ClientContextWithThrottlingSupport> connectionClientContextPool,
            Func<ITokenCollector, IClientContextBuilder<ClientContextWithThrottlingSupport>> clientContextBuilderDelegate,
            Func<IAuthenticationDataStore, IAuthenticationDataUpdater> authenticationUpdaterCreator)
        {
            try
            {
                MfLog.Debug($"Has Authentication data: {repositorySessionInformation.AuthenticationData != null}");
                ProviderConfig = repositorySessionConfig;
                Root = SharePointUrl.FromAbsoluteUrl(repositorySessionConfig.Location);

                // The pool key is built from the user type, plus the user id for MFiles users. All
                // sessions of one M-Files user therefore share client contexts, and every user of
                // any other type shares a single pool.
                string principalId = CreateMfilesPincipalId(repositorySessionInformation.MFilesUser);
                this.connectionClientContextPool = connectionClientContextPool;

                Func<Microsoft.SharePoint.Client.ClientContext, UserInfo> userFetcher = 
                    (Microsoft.SharePoint.Client.ClientContext client) =>
                    {
                        // Keeps only the last part of a claims login name. For example,
                        // "i:0#.f|membership|user@x" becomes "user@x".
                        return new UserInfo(new UserIdentity("notused"), client.Web.CurrentUser.LoginName.Split('|').Last<string>());
                        
                    };

                _clientContextPool = connectionClientContextPool.GetOrCreatePrincipalPool(
                    principalId, clientContextBuilderDelegate, userFetcher, authenticationUpdaterCreator);
                
                // Must run before SetMembersUsingAttachedClientContext so that the pool holds
                // current credentials when the first context is created.
                _clientContextPool.UpdatePrincipalAuthorization(
                    repositorySessionInformation.AuthenticationData, 
                    repositorySessionInformation.AuthenticationDataStore, 
                    out var updatedUserInfo);

                // Reads site and root web data once. DisplayNameCache below depends on
                // WebRootServerRelativeUrl and WebRootTitle, so this call has to come before it.
                SetMembersUsingAttachedClientContext();

                var builderInformation = _clientContextPool.GetClientContextBuilderInformation();
                AuthorizationInformation = GetAuthorizationInformation(
                    builderInformation, updatedUserInfo, repositorySessionInformation);

                // The cache is only created when display paths are built from titles. When
                // ShowLocationAsServerPath is set it stays null, and GetDisplayNameAsPath returns
                // before it would use it.
                if (!ProviderConfig.AdvancedSettings.ShowLocationAsServerPath)
                {
                    DisplayNameCache = new DisplayNameCache.DisplayNameCache(this);
                    MfLog.Debug("Display names cache initialized.");
                }
            }
            catch (Exception error)
            {
                MfLog.Error(error, "Failed to construct SharePointOnline");
                throw;
            }

            MfLog.Debug("Finished instantiating client ");
        }

        private static AuthorizationInformation GetAuthorizationInformation(
            ClientContextBuilderInformation builderInformation,
            UserInfo authorizedUserInfo, 
            IRepositorySessionInformationAdaptor repositorySessionInformation)
        {
            // An app-only principal has no user identity, so only the client id is recorded. The
            // user branch expects AuthenticationData to be non-null.
            if (builderInformation.IsApplicationPrincipal == true)
                return AuthorizationInformation.CreateForAppOnlyPrincipal(
                    repositorySessionInformation.AuthenticationReason,
                    builderInformation.ClientId);

            return AuthorizationInformation.CreateForAuthenticatedUser(
                repositorySessionInformation.AuthenticationReason,
                authorizedUserInfo,
                repositorySessionInformation.AuthenticationData.AuthenticationProvider);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Queues the given properties of a client object for loading with the attached client context.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            _sharePointClient.Item.Load(clientObject, retrievals);
        }

        /// <summary>
        /// Queues a query of the given client object collection with the attached client context.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> clientObjects)
           where T : ClientObject
        {
            return _sharePointClient.Item.LoadQuery(clientObjects);
        }

        /// <summary>
        /// Queues a query of the given client objects with the attached client context.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects)
           where T : ClientObject
        {
            return _sharePointClient.Item.LoadQuery(clientObjects);
        }
        
        /// <summary>
        /// Adds an Azure AD object Id for a sharepoint List Item Id.
        /// </summary>
        /// <param name="sharepointId">SharePoint ListItem Id.</param>
        /// <param name="aadObjectId">The Azure AD Object Id.</param>
        public void AddAadObjectId(int sharepointId, string aadObjectId)
        {
            // If the azure ad object id is null then we can't do valuable
            // things with it
            if (string.IsNullOrEmpty(aadObjectId) || sharepointId <= 0)
                return;

            // If we already had an azure ad object id then we don't bother to save the entry
            if (!_aadObjectIds.ContainsKey(sharepointId))
                _aadObjectIds.TryAdd(sharepointId, aadObjectId);
        }

        /// <summary>
        /// Tries to get the Azure AD object Id if it has previously resolved the mapping
        /// between SharePoint List Item Id and Azure Ad Object Id.
        /// </summary>
        /// <param name="sharepointId">The List Item Id.</param>
        /// <param name="aadObjectId">The found Azure AD Object Id.</param>
        /// <returns>True, if able to find the Azure AD Object Id. False Otherwise.</returns>
        public bool TryGetAadObjectId(int sharepointId, out string aadObjectId)
        {
            // A lookup that misses is fetched from the server. A miss, a failed query or an empty
            // id all come back as false, and failures are not cached, so the next call retries.
            var found = _aadObjectIds.TryGetValue(sharepointId, out aadObjectId);
            
            // If the cache didn't have an id, go fetch the AzureAD object Id from the server
            if (!found)
            {
                try
                {
                    var user = Web.SiteUsers.GetById(sharepointId);
                    // Queues only AadObjectId so the round trip stays small. The caller must have
                    // a context attached.
                    _sharePointClient.Item.Load(user, (u) => u.AadObjectId);
                    // Runs any other requests already queued on the same context too.
                    ExecuteQuery();
                    aadObjectId = user.AadObjectId?.NameId;
                    found = !string.IsNullOrEmpty(aadObjectId);
                    // Add the resolved mapping to cache
                    if (found)
                        _aadObjectIds.TryAdd(sharepointId, aadObjectId);
                }
                catch (Exception)
                {
                    found = false;
                    aadObjectId = null;
                }
            }

            return found;
        }

        /// <summary>
        /// Executes the queued requests of the attached client context.
        /// </summary>
        public void ExecuteQuery()
        {
            try
            {
                _sharePointClient.Item.ExecuteQuery();
            }
            catch (AuthenticationFailedException authenticationFailed)
            {
                MfLog.Warn("Authentication failed: " + authenticationFailed.Message);
                // After an authentication failure every pooled context for this principal is
                // discarded, so that none of them reuse the stale credentials.
                _clientContextPool.ClearAll();
                throw;
            }
            catch (Exception error)
            {
                string errorType = error.GetType().FullName;
                MfLog.Warn("Got an error of type " + errorType + " while executing query: " + error.Message +
                    Environment.NewLine + "Stack Trace: " + error.StackTrace);
                
                // Converts other errors into connector exceptions. A converted authentication
                // failure also clears the pool, as above.
                var convertedMappedEx = ExceptionConverter.ConvertException(error);

                if (convertedMappedEx is AuthenticationFailedException)
                {
                    _clientContextPool.ClearAll();
                }

                throw convertedMappedEx;
            }
        }

        // This function will enable the lazy getters to work in objects retrieved from a finished query
        public void AttachClientContext()
        {
            try
            {
                // Takes a context from the principal pool. On failure the state is reset, so
                // DetachClientContext later sees nothing attached.
                _sharePointClient = _clientContextPool.GetOrCreatePoolItem();

                HasClientContextAttached = _sharePointClient != null;
            }
            catch (Exception error)
            {
                MfLog.Error(error, "Could not attach to client context.");
                _sharePointClient = null;
                HasClientContextAttached = false;
                throw;
            }
        }

        // Hands the attached client context back to the pool
        public void DetachClientContext()
        {
            // A context that is held while the flag is false is a broken state and is reported as
            // an error, not ignored.
            if (!HasClientContextAttached && _sharePointClient != null)
            {
                throw new ApplicationException("Invalid client state.");
            }
            if (!HasClientContextAttached)
            {
                return;
            }
            // A context that still has unexecuted queued requests is marked invalid, so the pool
            // does not hand out a context carrying stale work.
            if (_sharePointClient.Item.HasPendingRequest)
            {
                _sharePointClient.ListItem.IsValid = false;
            }
            if (_sharePointClient != null)
            {
                _clientContextPool.MarkAsAttached(_sharePointClient);
            }
            // Resets HasClientContextAttached, so a second detach returns early.
            _sharePointClient = null;
            HasClientContextAttached = false;
        }

        /// <summary>
        /// Opens the web with the provided Id.
        /// The line between this function and <see cref="OpenWebUsingPath"/> is fluid.
        /// </summary>
        /// <param name="webId">The id of the <see cref="Web"/> object that you are trying to fetch.</param>
        /// <returns> A <see cref="Web"/> that is not yet loaded. You still need to load required properties to fetch data.</returns>
        public Microsoft.SharePoint.Client.Web OpenWebById(Guid webId)
        {
            return _sharePointClient.Item.Site.OpenWebById(webId);
        }

        /// <summary>
        /// Opens a specific web using a resource path retrieved from <see cref="ResourcePath.FromServerRelativeUrl(string)"/>.
        /// </summary>
        /// <param name="path">The result of a <see cref="ResourcePath.FromServerRelativeUrl(string)"/> call where the provided
        /// serverRelativeUrl should be retrieved from the <see cref="SharePointUrl"/> class.</param>
        /// <returns>A <see cref="Microsoft.SharePoint.Client.Web"/> that is not yet loaded.
        /// You still need to load required properties to fetch data.</returns>
        public Microsoft.SharePoint.Client.Web OpenWebUsingPath(ResourcePath path)
        {
            return _sharePointClient.Item.Site.OpenWebUsingPath(path);
        }

        /// <summary>
        /// Create a change log query, that can be used to fetch the speficied changes from server.
        /// </summary>
        /// <param name="query">The <see cref="ChangeQuery"/> to execute</param>
        /// <returns><see cref="ChangeCollection"/></returns>
        public ChangeCollection GetChanges(ChangeQuery query)
        {
            // Returns null, instead of throwing, when no context is attached.
            return _sharePointClient?.Item?.Site.GetChanges(query);
        }

        public IOperationContext GetNewOperationContext(IGraphClientAdaptor graphClientAdaptor, Core.Factories.IFactoryComplex factoryComplex)
        {
            var helperContainer = HelperContainer.CreateFunctioningHelperContainer();
            // A Graph-capable adaptor gets the Azure AD aware context; any other adaptor gets the
            // plain online context.
            if (graphClientAdaptor is IGraphClient graphClient)
            {
                return new AzureADAwareOnlineOperationContext(this, graphClient, ProviderConfig, helperContainer, factoryComplex);
            }
            else
            {
                return new OnlineOperationContext(this, ProviderConfig, helperContainer, factoryComplex);
            }
        }

        public string GetDisplayNameAsPath(ConnectorIdentity connectorIdentity)
        {
            NodeKind? nodeKind = null;
            if (connectorIdentity.IsWeb)
            {
                nodeKind = NodeKind.Web;
            }
            else if (connectorIdentity.IsListFolder())
            {
                nodeKind = NodeKind.List;
            }
            else if (connectorIdentity.IsFolder)
            {
                nodeKind = NodeKind.Folder;
            }
            else
            {
                // Only webs, list folders and folders have display paths. The check order matters
                // because a list folder would also satisfy IsFolder.
                throw new ArgumentException("Unexpected connector identity type.");
            }

            return GetDisplayNameAsPath(connectorIdentity.SharePointUrl.Value, nodeKind.Value, connectorIdentity.SharePointNearestWebUrl.Value);
        }

        public string GetDisplayNameAsPath(string serverRelativeUrl, NodeKind nodeKind, string nearestWebUrl)
        {
            if (string.IsNullOrEmpty(serverRelativeUrl)) { throw new ArgumentNullException(nameof(serverRelativeUrl)); }
            // With ShowLocationAsServerPath set, the server relative url is returned as is and
            // nearestWebUrl is not required.
            if (ProviderConfig.AdvancedSettings.ShowLocationAsServerPath)
            {
                return serverRelativeUrl;
            }
            if (string.IsNullOrEmpty(nearestWebUrl)) { throw new ArgumentNullException(nameof(nearestWebUrl)); }

            if (DisplayNameCache.GetDisplayNameAsPath(serverRelativeUrl, nodeKind, nearestWebUrl, out var displayNameAsPath))
            {
                return displayNameAsPath;
            }
            else
            {
                // When the cache cannot resolve titles, the raw server relative url is shown
                // instead.
                return serverRelativeUrl;
            }
        }

        #endregion


        #region Private methods

        private static string CreateMfilesPincipalId(CyviRelUserInfo mfilesUserInfo)
        {
            if (mfilesUserInfo == null)
            {
                throw new ArgumentNullException(nameof(mfilesUserInfo));
            }

            var sb = new StringBuilder();
            sb.Append(mfilesUserInfo.UserType.ToString());

            // Only MFiles users are told apart by id; every other user type maps to one key per
            // type.
            if (mfilesUserInfo.UserType == MFilesUserType.MFiles)
            {
                sb.Append('|');
                sb.Append(mfilesUserInfo.UserId.ToString());
            }

            return sb.ToString();
        }



        // Reads the site information once using a temporarily attached client context
        private void SetMembersUsingAttachedClientContext()
        {
            try
            {
                AttachClientContext();

                // These properties are assumed to be loaded on a fresh context; reading them
                // otherwise throws. The finally block always returns the context to the pool.
                SiteId = _sharePointClient.Item.Site.Id;
                RootWebId = _sharePointClient.Item.Web.Id;
                IsSiteAdmin = _sharePointClient.Item.Web.CurrentUser.IsSiteAdmin;
                WebRootServerRelativeUrl = _sharePointClient.Item.Web.ServerRelativeUrl;
                WebRootTitle = _sharePointClient.Item.Web.Title;
            }
            finally
            {
                DetachClientContext();
            }
        }
        #endregion
    }
}
