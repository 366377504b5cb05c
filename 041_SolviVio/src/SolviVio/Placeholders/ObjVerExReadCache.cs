/*
 * ObjVerExReadCache keeps loaded ObjVerEx objects in two concurrent dictionaries: one keyed by
 * exact object version, and one keyed by object ID that holds the version latest to this user.
 * Every Resolve overload ends in either the ObjVerEx path or the ObjVer path. The ObjVer path
 * records each request in a CacheResolutionOperation and batches the cache misses into at most two
 * multi-object vault calls, one for specific versions and one for latest versions. It caches the
 * results, then fills the gaps in request order. Unresolved entries are dropped, and results can
 * be filtered by a session's read permission.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Common;
using MFilesAPI;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Helper to cache object versions that are read during expansion.
    /// </summary>
    public class ObjVerExReadCache
    {

        public Vault Vault { get; private set; }

        /// <summary>
        /// Keys are matched through ObjVerEqualityComparer rather than by reference, so separately
        /// created ObjVer instances can hit the same entry.
        /// </summary>
        private ConcurrentDictionary<ObjVer, ObjVerEx> cache = new ConcurrentDictionary<ObjVer, ObjVerEx>(new ObjVerEqualityComparer());

        /// <summary>
        /// This dictionary holds only versions whose Info reports them as latest to this user;
        /// requests with Version -1 look here.
        /// </summary>
        private ConcurrentDictionary<ObjID, ObjVerEx> latestCache = new ConcurrentDictionary<ObjID, ObjVerEx>(new ObjIDEqualityComparer());

        public ObjVerExReadCache(Vault vault, IEnumerable<ObjVerEx> objVerExs = null)
        {
            Vault = vault;

            // Preloading tolerates objects that no longer exist; they are simply not cached.
            if (objVerExs != null)
                Resolve(objVerExs, allowMissing: true);
        }

        public void Cache(ObjVerEx objVerEx)
        {
            if (objVerEx == null)
                return;

            // The object is loaded first so that Info is available for the latest check and the
            // cache holds only loaded objects.
            objVerEx.EnsureLoaded();

            cache[objVerEx.ObjVer] = objVerEx;

            // A latest version is stored under both keys. An older version never overwrites the
            // latest entry.
            if (objVerEx.Info.ThisVersionLatestToThisUser)
                latestCache[objVerEx.ObjID] = objVerEx;
        }

        /// <summary>
        /// The single-item overloads return null when the object cannot be found or the session
        /// cannot read it.
        /// </summary>
        public ObjVerEx Resolve(Lookup lookup, SessionInfo userSession = null)
        {
            if (lookup == null)
                throw new ArgumentNullException(nameof(lookup));
            return Resolve(new Lookup[] { lookup }, userSession)
                .FirstOrDefault();
        }

        public ObjVerEx Resolve(ObjID objID, SessionInfo userSession = null)
        {
            if (objID == null)
                throw new ArgumentNullException(nameof(objID));
            return Resolve(new ObjID[] { objID }, userSession)
                .FirstOrDefault();
        }

        public ObjVerEx Resolve(ObjVer objVer, SessionInfo userSession = null)
        {
            if (objVer == null)
                throw new ArgumentNullException(nameof(objVer));
            return Resolve(new ObjVer[] { objVer }, userSession)
                .FirstOrDefault();
        }

        public List<ObjVerEx> Resolve(Lookups lookups, SessionInfo userSession = null)
        {
            if (lookups == null)
                throw new ArgumentNullException(nameof(lookups));
            return Resolve(lookups.Cast<Lookup>(), userSession);
        }

        public List<ObjVerEx> Resolve(ObjIDs objIDs, SessionInfo userSession = null)
        {
            if (objIDs == null)
                throw new ArgumentNullException(nameof(objIDs));
            return Resolve(objIDs.Cast<ObjID>(), userSession);
        }

        public List<ObjVerEx> Resolve(ObjVers objVers, SessionInfo userSession = null)
        {
            if (objVers == null)
                throw new ArgumentNullException(nameof(objVers));
            return Resolve(objVers.Cast<ObjVer>(), userSession);
        }

        public List<ObjVerEx> Resolve(IEnumerable<Lookup> lookups, SessionInfo userSession = null)
        {
            if (lookups == null)
                throw new ArgumentNullException(nameof(lookups));

            var objVers = lookups.Select(l =>
            {
                var objVer = new ObjVerClass();

                objVer.Type = l.ObjectType;
                // The lookup's version carries over unchanged, so a lookup with Version -1 takes
                // the latest path.
                objVer.ID = l.Item;
                objVer.Version = l.Version;

                return objVer;
            });

            return Resolve(objVers, userSession);
        }

        public List<ObjVerEx> Resolve(IEnumerable<ObjID> objIDs, SessionInfo userSession = null)
        {
            if (objIDs == null)
                throw new ArgumentNullException(nameof(objIDs));

            var objVers = objIDs.Select(o =>
            {
                var objVer = new ObjVerClass();

                objVer.Type = o.Type;
                objVer.ID = o.ID;
                // Version -1 marks a request for the latest version.
                objVer.Version = -1;

                return objVer;
            });

            return Resolve(objVers, userSession);
        }

        public List<ObjVerEx> Resolve(IEnumerable<ObjVer> objVers, SessionInfo userSession = null)
        {
            if (objVers == null)
                throw new ArgumentNullException(nameof(objVers));

            var op = new CacheResolutionOperation();

            foreach (var objVer in objVers)
            {
                Include(objVer, op);
            }

            return Resolve(op, userSession);
        }

        public List<ObjVerEx> Resolve(IEnumerable<ObjVerEx> objVerExs, SessionInfo userSession = null, bool allowMissing = true)
        {
            if (objVerExs == null)
                throw new ArgumentNullException(nameof(objVerExs));

            var newList = new List<ObjVerEx>();

            foreach (var o in objVerExs)
            {
                ObjVerEx existing = null;

                // Only unloaded instances are swapped for cached ones. Loaded instances are kept
                // and re-cached below, which refreshes their entries.
                if (!o.IsLoaded)
                {
                    if (o.SpecificVersion)
                        cache.TryGetValue(o.ObjVer, out existing);
                    else
                        latestCache.TryGetValue(o.ObjID, out existing);
                }

                if (existing != null)
                    newList.Add(existing);
                else
                    newList.Add(o);
            }

            // All remaining unloaded objects load in one batch. With allowMissing, a missing
            // object stays unloaded and is filtered out below.
            ObjVerEx.EnsureAllLoaded(newList, allowMissing);

            foreach (var o in newList)
            {
                if (o.IsLoaded)
                    Cache(o);
            }

            return newList
                .Where(o => o.IsLoaded && (userSession == null || o.CanCurrentUserRead(userSession)))
                .ToList();
        }

        private class CacheResolutionOperation
        {
            public List<ObjVer> Request = new List<ObjVer>();

            public List<ObjVerEx> Response = new List<ObjVerEx>();

            public HashSet<ObjVer> Specific = new HashSet<ObjVer>(new ObjVerEqualityComparer());

            public HashSet<ObjVer> Latest = new HashSet<ObjVer>(new ObjVerEqualityComparer());
        }

        private void Include(ObjVer objVer, CacheResolutionOperation op)
        {
            op.Request.Add(objVer);
            ObjVerEx existing = null;

            // Misses are collected in sets, so a duplicate request causes only one vault read.
            if (objVer.Version == -1)
            {
                if (!latestCache.TryGetValue(objVer.ObjID, out existing))
                    op.Latest.Add(objVer);
            }
            else
            {
                if (!cache.TryGetValue(objVer, out existing))
                    op.Specific.Add(objVer);
            }

            // A slot is added for every request, even when the object is not cached, so
            // Response[i] keeps matching Request[i]. For example, two requests for the same object
            // with Version -1 give two null slots but one Latest entry; after loading, both slots
            // receive the same object.
            op.Response.Add(existing);
        }

        private List<ObjVerEx> Resolve(CacheResolutionOperation op, SessionInfo userSession)
        {
            if (op.Specific.Count > 0)
                Load(op, false);
            if (op.Latest.Count > 0)
                Load(op, true);

            for (int i = 0; i < op.Response.Count; i++)
            {
                if (op.Response[i] == null)
                {
                    var objVer = op.Request[i];

                    ObjVerEx existing;
                    // A second lookup runs after loading. Objects the vault did not return stay
                    // null and are removed below.
                    if ((objVer.Version == -1 && latestCache.TryGetValue(objVer.ObjID, out existing)) || (objVer.Version != -1 && cache.TryGetValue(objVer, out existing)))
                        op.Response[i] = existing;
                }
            }

            return op.Response
                .Where(o => o != null && (userSession == null || o.CanCurrentUserRead(userSession)))
                .ToList();
        }

        private void Load(CacheResolutionOperation op, bool latest)
        {
            var vers = new ObjVersClass();
            foreach (var ov in latest ? op.Latest : op.Specific)
                vers.Add(-1, ov);

            // The latest flag asks the vault for the latest versions. Cache stores them under the
            // object ID only when they are latest to this user; otherwise the request slot stays
            // empty.
            var res = Vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(vers, latest, true, false, true);

            foreach (var r in res.Cast<ObjectVersionAndProperties>())
            {
                Cache(new ObjVerEx(Vault, r));
            }
        }
    }
}
