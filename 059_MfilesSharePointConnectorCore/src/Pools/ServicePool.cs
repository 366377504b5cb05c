using System;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Adaptors;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    /// <summary>
    /// Pool for M-Files to SharePoint connections using per repository and M-Files principal (user, API-key) client context.
    /// Connections are identified by the repository name as given in the UsedConnection repository setting.
    /// Principals are identified by the SessionInfo.
    /// </summary>
    /// <typeparam name="TClientContext">ClientContext implementation used, see <see cref="Mfiles.SharePoint.Connector.Core.Adaptors.Sharepoint.ClientContextAdaptor" /> for examples.</typeparam>
    public class ServicePool<TClientContext>
        where TClientContext : class
    {
        /// <summary>
        /// Collection of repository connections.
        /// </summary>
        private readonly Dictionary<string /* connectionId, i.e. name of SP repository */, ConnectionPool<TClientContext> /* per M-Files principal */>
            pool = new Dictionary<string, ConnectionPool<TClientContext>>();

        private object sync = new object();

        /// <summary>
        /// Gets or creates connection pool of ConnectionPools, which in turn are pools of clientcontexts for each principal
        /// </summary>
        /// <param name="connectionId">Name of the repository as it is in the UsedConnection repository setting</param>
        /// <param name="maxClientContextAge">How long Sharepoint ClientContext objects can be used until
        ///     <see cref="Mfiles.SharePoint.Connector.Core.Adaptors.Sharepoint.ClientContextAdaptor.Expired" /> returns true</param>
        /// <param name="authenticationSyncPeriod">How often authentication data is synchronized.</param>
        /// <returns>Connection pool</returns>
        public ConnectionPool<TClientContext> GetOrCreateConnectionPool(
            string connectionId,
            TimeSpan maxClientContextAge,
            TimeSpan authenticationSyncPeriod)
        {
            lock (sync)
            {
                // Creation and insertion happen under one lock, so concurrent callers for the same
                // connection id get the same pool. A later call with different ages returns the
                // existing pool unchanged; its settings change only through
                // UpdateConnectionPoolConfiguration.
                if (!pool.TryGetValue(connectionId, out var connectionPool))
                {
                    // Each connection pool gets its own token collector, which all of its
                    // principal pools share.
                    var tokenCollector = new AccessTokenCollector(new HttpClientHandler());
                    connectionPool = new ConnectionPool<TClientContext>(
                        maxClientContextAge, 
                        authenticationSyncPeriod, 
                        tokenCollector
                    );
                    pool.Add(connectionId, connectionPool);
                }

                return connectionPool;
            }
        }

        /// <summary>
        /// Returns null, not an exception, when the connection id is unknown.
        /// </summary>
        public ConnectionPool<TClientContext> GetConnectionPool(string connectionId)
        {
            lock (sync)
            {
                if (!pool.TryGetValue(connectionId, out var connectionPool))
                    connectionPool = null;

                return connectionPool;
            }
        }

        /// <summary>
        /// Removing an unknown id counts as success. A known pool has its clients cleared before
        /// the entry is dropped, so no clients are left behind.
        /// </summary>
        public bool RemoveConnectionPool(string connectionId)
        {
            lock (sync)
            {
                if (!pool.TryGetValue(connectionId, out var connectionPool))
                    return true;

                connectionPool?.ClearAll();

                return pool.Remove(connectionId);
            }
        }

        /// <summary>
        /// Updates the connection pool with the given configuration and cleans it from old connection clients.
        /// </summary>
        /// <param name="connectionId">Id of the connection.</param>
        /// <param name="configuration">The new configuration.</param>
        public void UpdateConnectionPoolConfiguration(string connectionId, RepositorySessionConfiguration.Configuration configuration)
        {
            // An unknown connection id is ignored here; no pool is created for it.
            lock (sync)
            {
                if (pool.TryGetValue(connectionId, out var connectionPool))
                {
                    connectionPool?.UpdateFromConfiguration(configuration);
                }
            }
        }

        /// <summary>
        /// Every connection pool is cleared before the dictionary is emptied, so its clients are
        /// released rather than just forgotten.
        /// </summary>
        public void ClearAll()
        {
            lock (sync)
            {
                foreach (var pair in pool)
                {
                    pair.Value.ClearAll();
                }
                
                pool.Clear();
            }
        }

        public int Count()
        {
            lock (sync)
            {
                return pool.Count;
            }
        }

    }
}
