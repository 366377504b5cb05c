/*
 * Looks up Azure AD directory objects through Microsoft Graph, using an app principal certificate
 * credential and a rate-limited HTTP pipeline, and keeps what it finds in two caches. Found
 * objects, including those learned as members or owners, sit in a memory cache with a five-minute
 * sliding expiration; ids Graph reported as not found go into a separate set that this class never
 * clears. The Graph client is built once in the constructor, and every lookup refuses to run while
 * it is null. Graph calls are made synchronously by blocking on Result, and failures are rethrown
 * wrapped as GraphException.
 */
using Azure.Core;
using Azure.Identity;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using IoPath = System.IO.Path;
using GraphException = Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD.GraphException;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations.TokenHelper;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public class GraphClient : IGraphClient, IGraphClientAdaptor
    {
        private GraphServiceClient _graphServiceClient;
        private CacheItemPolicy _expirationPolicy;
        private MemoryCacheTS ADObjectCache { get; }
        /// <summary>
        /// Used as a concurrent set of ids Graph has reported as not found; the byte value carries
        /// no meaning.
        /// </summary>
        private ConcurrentDictionary<string, byte> _notFoundADObjects;

        public GraphClient(Configuration repositorySessionConfig, string siteRealm)
        {
            // Location must be an absolute URI; a relative or malformed value throws
            // UriFormatException before any client is built.
            var o365App = new Uri(repositorySessionConfig.Location, UriKind.Absolute).Authority;
            try
            {
                // CreateGraphClient returns null when the app principal is marked not configured;
                // construction still succeeds then, and lookups fail later with the configuration
                // error.
                _graphServiceClient = CreateGraphClient(repositorySessionConfig.AppPrincipalSettings, siteRealm, o365App);
            }
            catch (Exception ex)
            {
                _graphServiceClient = null;
                throw GraphExceptionConverter.ConvertException(ex);     // Throw this AFTER the _graphServiceClient is set to null
            }
            
            ADObjectCache = new MemoryCacheTS();
            _notFoundADObjects = new ConcurrentDictionary<string, byte>();

            // The same policy object is shared by every cache entry, so each entry is dropped once
            // it has gone five minutes without being accessed.
            _expirationPolicy = new CacheItemPolicy();
            _expirationPolicy.RemovedCallback = RemovedCallback;
            _expirationPolicy.SlidingExpiration = TimeSpan.FromMinutes(5);
        }

        private static void RemovedCallback(CacheEntryRemovedArguments arg)
        {
        }

        /// <summary>
        /// Search a directory object from Azure AD by id
        /// </summary>
        /// <param name="id">The id of the object we are searching for</param>
        /// <param name="includeOwners">Should we include owners of Azure AD object?</param>
        /// <param name="includeMembers">Should we include members of Azure AD object?</param>
        /// <param name="skipCache">Should we skip the cache and search directly from Azure AD?</param>
        /// <returns>Returns the Azure AD object data, from the cache or from Azure AD.</returns>
        /// <exception cref="NotFoundException">The object could not be found earlier.</exception>
        public DirectoryObjectData SearchDirectoryObjectFromAzureAD(string id, bool includeOwners = false, bool includeMembers = false, bool skipCache = false)
        {
            if (_graphServiceClient == null)
            {
                throw new Exception("No configuration for Azure AD app principal could be found.");
            }

            // saveCache records whether anything was fetched, so the entry is written back only
            // when something new was loaded.
            var saveCache = false;
            DirectoryObjectData dirObj = null;

            // With skipCache the cache is not read, but a successful fetch below still writes the
            // fresh result back into it.
            if (!skipCache)
            {
                dirObj = ADObjectCache.Get(id) as DirectoryObjectData;
            }

            if (dirObj == null)
            {
                // The not-found set is checked only on a cache miss, and skipCache bypasses it so
                // an id that was missing before can be tried again.
                if (!skipCache && _notFoundADObjects.ContainsKey(id))
                {
                    MfLog.Warn( $"The object with the ID \"{id}\" was not searched from Azure AD because it couldn't be found earlier.");
                    throw new NotFoundException($"No object with the ID {id} could be found from Azure AD.");
                }

                try
                {
                    // Blocking on Result makes the async Graph call synchronous; any failure
                    // surfaces as an exception caught below.
                    dirObj = new DirectoryObjectData(_graphServiceClient.DirectoryObjects[id].Request().GetAsync().Result); 
                    saveCache = true;
                }
                catch (Exception ex)
                {
                    MfLog.Warn( $"No object with the ID \"{id}\" could be found from Azure AD.");
                    // The exception is converted only to classify it: ids that map to
                    // NotFoundException are remembered so later lookups fail fast, while the
                    // caller receives the GraphException, not the converted ConnectorException.
                    var convertedToGraphException = GraphExceptionConverter.ConvertToGraphException(ex);
                    var convertedException = GraphExceptionConverter.ConvertException(convertedToGraphException);
                    if(convertedException is NotFoundException)
                    {
                        _notFoundADObjects.TryAdd(id, 0);
                    }
                    throw convertedToGraphException;
                }
            }

            // Members are fetched only when requested and not already loaded; because an empty
            // list counts as not loaded, a group with no members is queried again on every such
            // call.
            if (includeMembers && !dirObj.HasMembers)
            {
                dirObj.Members = FetchMembersFromAzureAD(dirObj.DirectoryObject);
                foreach (DirectoryObject member in dirObj.Members)
                {
                    // Each member is cached as a bare entry only when absent, so an existing entry
                    // that already holds its own members or owners is not replaced.
                    if (ADObjectCache.Get(member.Id) == null)
                    {
                        ADObjectCache.Set(member.Id, new DirectoryObjectData(member), _expirationPolicy);
                    }
                }
                saveCache = true;
            }

            // Owners follow the same rule as members, and each owner is cached as a bare entry
            // when absent.
            if (includeOwners && !dirObj.HasOwners)
            {
                dirObj.Owners = FetchOwnersFromAzureAD(dirObj.DirectoryObject);
                foreach (DirectoryObject owner in dirObj.Owners)
                {
                    if (ADObjectCache.Get(owner.Id) == null)
                    {
                        ADObjectCache.Set(owner.Id, new DirectoryObjectData(owner), _expirationPolicy);
                    }
                }
                saveCache = true;
            }

            if (saveCache)
            {
                // Writing under the requested id stores the newly fetched object or lists and
                // restarts that entry's sliding expiration.
                ADObjectCache.Set(id, dirObj, _expirationPolicy);
            }

            return dirObj;
        }

        /// <summary>
        /// Gets members of the Azure AD group or directory role
        /// </summary>
        /// <param name="group">The group or directory role whose members are fetched.</param>
        /// <returns>Returns a set of Azure AD objects that was found from Azure AD. If couldn't find members, empty list.</returns>
        private ICollection<DirectoryObject> FetchMembersFromAzureAD(DirectoryObject group)
        {
            if (_graphServiceClient == null)
            {
                throw new Exception("No configuration for Azure AD app principal could be found.");
            }

            List<DirectoryObject> members = new List<DirectoryObject>();
            try
            {
                // Groups and directory roles use different Graph endpoints; an object of any other
                // type yields an empty list without a request.
                if (group is Microsoft.Graph.Group)
                {
                    var resultPage = _graphServiceClient.Groups[group.Id].Members.Request().GetAsync().Result;
                    do
                    {
                        if (resultPage != null && resultPage.Count > 0)
                        {
                            foreach (var member in resultPage)
                            {
                                // Only groups, users and directory roles are kept; other member
                                // types on the page are dropped.
                                if (member is Microsoft.Graph.Group || member is Microsoft.Graph.User || member is Microsoft.Graph.DirectoryRole)
                                {
                                    members.Add(member);
                                }
                            }
                        }

                        // Paging stops when Graph supplies no next-page request or when a fetched
                        // page is empty.
                        if (resultPage.NextPageRequest is null)
                        {
                            break;
                        }
                        resultPage = resultPage.NextPageRequest.GetAsync().Result;
                    }
                    while (resultPage.Count > 0);
                }
                else if (group is Microsoft.Graph.DirectoryRole)
                {
                    var resultPage = _graphServiceClient.DirectoryRoles[group.Id].Members.Request().GetAsync().Result;
                    do
                    {
                        if (resultPage != null && resultPage.Count > 0)
                        {
                            foreach (var member in resultPage)
                            {
                                if (member is Microsoft.Graph.Group || member is Microsoft.Graph.User || member is Microsoft.Graph.DirectoryRole)
                                {
                                    members.Add(member);
                                }
                            }
                        }

                        if (resultPage.NextPageRequest is null)
                        {
                            break;
                        }
                        resultPage = resultPage.NextPageRequest.GetAsync().Result;
                    }
                    while (resultPage.Count > 0);
                }
            }
            catch (Exception ex)
            {
                // Every failure, not only a missing object, is logged with this message and
                // rethrown wrapped as a GraphException.
                MfLog.Warn( $"No object with the ID \"{group.Id}\" could be found from Azure AD.");
                throw GraphExceptionConverter.ConvertToGraphException(ex);
            }
            return members;
        }

        /// <summary>
        /// Gets owners of the Azure AD group
        /// </summary>
        /// <param name="group">The group whose owners are fetched.</param>
        /// <returns>Returns a set of Azure AD objects that was found from Azure AD. If couldn't find owners, empty list.</returns>
        private ICollection<DirectoryObject> FetchOwnersFromAzureAD(DirectoryObject group)
        {
            if (_graphServiceClient == null)
            {
                throw new Exception("No configuration for Azure AD app principal could be found.");
            }

            List<DirectoryObject> owners = new List<DirectoryObject>();
            try
            {
                // Owners are always read from the groups endpoint, whatever the object's type,
                // with the same paging and type filter as members.
                var resultPage = _graphServiceClient.Groups[group.Id].Owners.Request().GetAsync().Result;
                do
                {
                    if (resultPage != null && resultPage.Count > 0)
                    {
                        foreach (var owner in resultPage)
                        {
                            if (owner is Microsoft.Graph.Group || owner is Microsoft.Graph.User || owner is Microsoft.Graph.DirectoryRole)
                            {
                                owners.Add(owner);
                            }
                        }
                    }

                    if (resultPage.NextPageRequest is null)
                    {
                        break;
                    }
                    resultPage = resultPage.NextPageRequest.GetAsync().Result;
                }
                while (resultPage.Count > 0);
            }
            catch (Exception ex)
            {
                // Unlike the member lookup, this failure is logged at debug level; the exception
                // is wrapped the same way.
                MfLog.Debug( $"No object with the ID \"{group.Id}\" could be found from Azure AD.");
                throw GraphExceptionConverter.ConvertToGraphException(ex);
            }
            return owners;
        }

        private GraphServiceClient CreateGraphClient(ApplicationAuthorizationSettings appPrincipalSettings, string siteRealm, string domain)
        {
            // A null settings object does not take this early return, since null compared with
            // false evaluates to false.
            if (appPrincipalSettings?.IsConfigured == false)
            {
                return null;
            }

            // Called only from the constructor, where the field is still null, so this branch runs
            // there and assigns the field directly.
            if(_graphServiceClient is null)
            {

                X509Certificate2 certificate = CertificateLoader.LoadCertificate(appPrincipalSettings);
                var tokenCredentialOptions = new TokenCredentialOptions { AuthorityHost = AzureAuthorityHosts.AzurePublicCloud };
                // siteRealm is passed as the tenant id, and the certificate authenticates the
                // app's client id against the public Azure cloud.
                ClientCertificateCredential tokenCredential = new ClientCertificateCredential(siteRealm, appPrincipalSettings.ClientId, certificate, tokenCredentialOptions);

                // The limiter is looked up by a key built from the client id, together with the
                // realm, and is then placed in the HTTP pipeline so each Graph request passes
                // through it.
                var rateLimiter = RateLimiterGlobalStorage.GetRateLimiter("app|" + appPrincipalSettings.ClientId, siteRealm);
                HttpClient httpClient = GraphClientFactory.Create(BuildDefaultMiddlewareHandlers(tokenCredential, rateLimiter));
                _graphServiceClient = new GraphServiceClient(httpClient, "https://graph.microsoft.com/v1.0");
            }
            MfLog.Debug( $"GraphServiceClient created succesfully." );
            return _graphServiceClient;
        }


        /// <summary>
        /// GraphClientFactory chains the handlers in list order with the first one outermost, so
        /// each request gets its token before it reaches the rate-limit handler.
        /// </summary>
        private static List<System.Net.Http.DelegatingHandler> BuildDefaultMiddlewareHandlers(TokenCredential tokenCredential, IRateLimiter rateLimiter)
        {
            var list = new List<System.Net.Http.DelegatingHandler>();

            var authProvider = new CustomTokenCredentialAuthProvider(tokenCredential);

            list.Add( new AuthenticationHandler(authProvider));
            list.Add( new RateLimitHandler(rateLimiter));

            return list;
        }
    }
}
