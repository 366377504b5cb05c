/*
 * Wraps a MemoryCache so that Set, Get and Dispose run under one lock, and so that calls after
 * disposal never reach the disposed cache. After Dispose, Set silently drops the value and Get
 * returns null, the same result as for a missing key.
 */
using System;
using System.Runtime.Caching;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    /// <summary>
    /// Provides thread-safe wrapper for MemoryCache class
    /// </summary>
    public sealed class MemoryCacheTS : IDisposable
    {
        private MemoryCache Cache { get; set; }

        private object disposeLock = new object();
        private bool hasDisposed;

        public MemoryCacheTS()
        {
            // Creates a cache named "Storage" with an empty configuration collection.
            Cache = new MemoryCache("Storage", new System.Collections.Specialized.NameValueCollection());
        }

        /// <summary>
        /// The wrapper takes ownership of the passed cache, so Dispose disposes it too.
        /// </summary>
        public MemoryCacheTS(MemoryCache memoryCache)
        {
            this.Cache = memoryCache;
        }    

        public void Dispose()
        {
            lock (this.disposeLock)
            {
                if (this.hasDisposed)
                {
                    return;
                }

                Cache.Dispose();
                this.hasDisposed = true;
            }
        }

        public void Set(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            lock (this.disposeLock)
            {
                if (this.hasDisposed)
                {
                    return;
                }

                Cache.Set(key, value, policy, regionName);
            }
        }

        public object Get(string key, string regionName = null)
        {
            lock (this.disposeLock)
            {
                if (this.hasDisposed)
                {
                    return null;
                }
                return Cache.Get(key, regionName);
            }
        }
    }
}
