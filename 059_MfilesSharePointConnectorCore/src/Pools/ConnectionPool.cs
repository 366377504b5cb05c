using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using CyviRel.Logging;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    /// <summary>
    /// Connection pool handles connections to the same PS. Thus all pools created, should have same configuration.
    /// </summary>
    /// <typeparam name="TClientContext">The client context.</typeparam>
    public class ConnectionPool<TClientContext>
        where TClientContext : class
    {
        /// <summary>
        /// One collector, passed in by ServicePool, is shared by every principal builder made from
        /// this pool.
        /// </summary>
        private readonly ITokenCollector _tokenCollector;

        public TimeSpan MaxClientcontextAge { get; private set; }
        public TimeSpan AuthenticationSyncPeriod { get; private set; }

        /// <summary>
        /// Creates connection pool.
        /// </summary>
        /// <param name="maxClientcontextAge">How long Sharepoint ClientContext objects can be used until <see cref="Mfiles.SharePoint.Connector.Core.Interface.Client.Sharepoint.SharepointClientContext.Expired" /> returns true</param>
        /// <param name="tokenCollector">Token collector.</param>
        public ConnectionPool(
            TimeSpan maxClientcontextAge,
            TimeSpan authenticationSyncPeriod,
            ITokenCollector tokenCollector
        )
        {
            this.MaxClientcontextAge = maxClientcontextAge;
            this.AuthenticationSyncPeriod = authenticationSyncPeriod;
            this._tokenCollector = tokenCollector;
        }

        /// <summary>
        /// Keyed by principal id; one principal pool per signed-in user or API key within this
        /// connection.
        /// </summary>
        private Dictionary<string/*M-Files principal ID (Session Info -> ExplicitId), which is unique for SID + vault GUID*/, PrincipalPool<TClientContext>/*for each principal*/>
            pool = new Dictionary<string, PrincipalPool<TClientContext>>();

        private object sync = new object();

        public int Count()
        {
            lock (sync)
            {
                return pool.Count;
            }
        }

        /// <summary>
        /// Updates the connection pool with the given configuration.
        /// </summary>
        /// <param name="configuration">The new configuration.</param>
        public void UpdateFromConfiguration(Configuration configuration)
        {
            // The new ages apply only to principal pools created after this call. Clearing right
            // away drops the existing pools, which were built with the old settings.
            this.MaxClientcontextAge = configuration.AdvancedSettings.MaxClientContextAge;
            this.AuthenticationSyncPeriod = configuration.AdvancedSettings.AuthenticationSyncPeriod;
            this.ClearAll();
        }


        /// <summary>
        /// Gets or creates the principal pool.
        /// </summary>
        /// <param name="mfilesPrincipalId">The M-Files principal id.</param>
        /// <param name="clientContextBuilderDelegate">The client context builder delegate.</param>
        /// <param name="getAuthorizedUser">Given a client context, get the user information from it's UserId, either SharePoint UserId or ApplicationId depending on the principal</param>
        /// <param name="authenticationUpdaterCreator">Synchronizes authentication information, given (new) GetAuthenticationDataStore from M-Files.</param>
        /// <returns>New or existing principal pool</returns>
        public PrincipalPool<TClientContext> GetOrCreatePrincipalPool(
            string mfilesPrincipalId,
            Func<ITokenCollector, IClientContextBuilder<TClientContext>> clientContextBuilderDelegate,
            Func<TClientContext, UserInfo> getAuthorizedUser,
            Func<IAuthenticationDataStore, IAuthenticationDataUpdater> authenticationUpdaterCreator)
        {
            // The builder delegate runs only once per principal, on first use, and inside the
            // lock. A second caller with different delegates gets the existing pool.
            lock (sync)
            {
                PrincipalPool<TClientContext> principalPool;

                if (!pool.TryGetValue(mfilesPrincipalId, out principalPool))
                {
                    var clientContextBuilder = clientContextBuilderDelegate.Invoke(_tokenCollector); 
                    principalPool = new PrincipalPool<TClientContext>(
                        this.MaxClientcontextAge,
                        clientContextBuilder,
                        AuthenticationSyncPeriod,
                        getAuthorizedUser,
                        authenticationUpdaterCreator
                    );

                    pool.Add(mfilesPrincipalId, principalPool);
                }

                return principalPool;
            }
        }

        /// <summary>
        /// Clears and disposes every principal pool before removing it from the map, so their
        /// clients are released and their authentication sync loops stop.
        /// </summary>
        public void ClearAll()
        {
            lock (sync)
            {
                foreach (var principalPool in pool.Values)
                {
                    principalPool.ClearAll();
                    principalPool.Dispose();
                }

                pool.Clear();

                // Dictionary.Clear always leaves the count at zero, so this warning cannot fire
                // here.
                if (pool.Count != 0)
                {
                    MfLog.Warn("Connection pool is not empty after cleaning.");
                }
            }
        }
    }
}
