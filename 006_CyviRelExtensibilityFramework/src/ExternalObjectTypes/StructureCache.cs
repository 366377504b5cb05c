using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    public class StructureCache
    {
        /// <summary>
        /// In legacy mode an unresolved reference is not looked up again until 60 seconds after the
        /// failure.
        /// </summary>
        internal static readonly TimeSpan FailureRetryDelay = TimeSpan.FromSeconds(60);

        private readonly bool cacheFailedResolutions;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="StructureCache" /> class.
        /// </summary>
        public StructureCache()
            : this(cacheFailedResolutions: false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StructureCache" /> class.
        /// </summary>
        /// <param name="cacheFailedResolutions">
        /// When <see langword="true"/>, a resolution result is cached and
        /// returned on later calls even if it is unresolved.
        /// <see langword="false"/> for legacy behavior, where an unresolved
        /// result is not cached and is retried once <see cref="FailureRetryDelay"/>
        /// has passed.
        /// </param>
        public StructureCache(bool cacheFailedResolutions)
        {
            this.cacheFailedResolutions = cacheFailedResolutions;
        }

        // Injectable clock used for the failed-entry retry delay.
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        #endregion

        #region Fields
        /// <summary>
        /// Cached references.
        /// </summary>
        private Dictionary<Tuple<Type, string>, System.Threading.Tasks.Task<MFIdentifier>> refCache
            = new Dictionary<Tuple<Type, string>, System.Threading.Tasks.Task<MFIdentifier>>();

        /// <summary>
        /// Cached valuelists (that are not internal, e.g., state lists for classes).
        /// </summary>
        private Dictionary<int, System.Threading.Tasks.Task<MFilesAPI.ObjTypeAdmin>> objTypeCache
            = new Dictionary<int, System.Threading.Tasks.Task<MFilesAPI.ObjTypeAdmin>>();

        /// <summary>
        /// UTC time of each cached failed resolution, keyed like refCache.
        /// Consulted only in legacy mode, to bound per-call load; cacheFailedResolutions
        /// mode never consults it.
        /// </summary>
        private Dictionary<Tuple<Type, string>, DateTime> failureTimes
            = new Dictionary<Tuple<Type, string>, DateTime>();
        #endregion Fields

        #region Methods
        /// <summary>
        /// Resolves the specified identifier.
        /// </summary>
        /// <remarks>
        /// In cacheFailedResolutions mode the first result for a given identifier
        /// is cached for the life of this StructureCache instance and returned on
        /// every later call, resolved or not.
        /// In legacy mode an unresolved result is not cached and the lookup is
        /// retried once <see cref="FailureRetryDelay"/> has passed.
        /// </remarks>
        private MFIdentifier Resolve(IOperationContext context, Type type, MFIdentifier identifier)
        {
            if (identifier == null)
                return null;
            if (identifier.IsEmpty)
                return identifier;

            // The key pairs the target type with the identifier's string form, so the same text
            // caches separately per type.
            var cacheKey = Tuple.Create(type, (string)identifier);
            if (identifier.IsResolved)
            {
                if (identifier.ResolvedType != type)
                    throw new ArgumentException("Not a " + type.Name + " reference.", nameof(identifier));

                // Update the cache
                lock (this.refCache)
                    this.refCache[cacheKey] = System.Threading.Tasks.Task.FromResult(identifier);
                return identifier;
            }

            // Checked after the resolved branch, so both modes accept an already resolved
            // identifier the same way.
            if (this.cacheFailedResolutions)
            {
                return this.ResolveAndCacheAnyResult(context, type, identifier, cacheKey);
            }

            System.Threading.Tasks.Task<MFIdentifier> resolvedTask;
            lock (this.refCache)
            {
                // Inside a recent-failure window the input is returned unresolved with no vault
                // query.
                if (this.IsRecentFailure(cacheKey))
                    return identifier;

                if (!this.refCache.TryGetValue(cacheKey, out resolvedTask))
                {
                    // The lookup runs on a copy, so the caller's identifier is never changed by
                    // the background resolve.
                    var temp = new MFIdentifier().Set(identifier);
                    // Started under the lock so that concurrent callers for one key share a single
                    // task; it is awaited outside the lock.
                    resolvedTask = System.Threading.Tasks.Task.Run(() => temp.Resolve(context.TransactionVault, type));
                    this.refCache[cacheKey] = resolvedTask;
                }
            }

            MFIdentifier resolved;
            try
            {
                resolved = resolvedTask.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // An exception removes the task so a later call retries, then rethrows to the
                // caller.
                this.Forget(cacheKey, resolvedTask);
                throw;
            }

            if (!resolved.IsResolved)
            {
                // An unresolved result is dropped from the cache and timed; the input is returned
                // unchanged, not the copy.
                this.Forget(cacheKey, resolvedTask);
                lock (this.refCache)
                    this.failureTimes[cacheKey] = this.UtcNow();
                return identifier;
            }
            return resolved;
        }

        /// <summary>
        /// cacheFailedResolutions-mode resolution: the FIRST result for a given
        /// <paramref name="key"/> (resolved OR unresolved) is cached for the life of
        /// this instance and returned on every later call. An unresolved result is
        /// therefore cached too -- later calls return the identifier unchanged with
        /// no re-query. Nothing is evicted. A faulted cached task
        /// is surfaced as-is; the caller's normal exception handling applies.
        /// </summary>
        private MFIdentifier ResolveAndCacheAnyResult(IOperationContext context, Type type, MFIdentifier identifier, Tuple<Type, string> key)
        {
            System.Threading.Tasks.Task<MFIdentifier> task;
            lock (this.refCache)
            {
                if (!this.refCache.TryGetValue(key, out task))
                {
                    // Unlike legacy mode, this resolves the caller's own identifier and caches the
                    // task even if it faults.
                    task = System.Threading.Tasks.Task.Run(() => identifier.Resolve(context.TransactionVault, type));
                    this.refCache[key] = task;
                }
            }
            // The faulted-result case is left to the caller's normal exception
            // handling. In that case we would also need to remove the item from the cache to
            // allow others to eventually resolve without exceptions. This is not
            // likely to be a problem for this use case, unless resolving is unimplemented
            // in the vault.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// True when the recorded failure for <paramref name="key"/> is younger than
        /// <see cref="FailureRetryDelay"/>. An expired entry is removed so the lookup
        /// is retried. Caller must hold the refCache lock.
        /// </summary>
        private bool IsRecentFailure(Tuple<Type, string> key)
        {
            DateTime at;
            if (!this.failureTimes.TryGetValue(key, out at))
                return false;
            // For example, a failure recorded at 10:00:00 blocks lookups until 10:01:00; the first
            // call from then on removes the entry and resolves again.
            if (this.UtcNow() - at < FailureRetryDelay)
                return true;
            this.failureTimes.Remove(key);
            return false;
        }

        /// <summary>
        /// Removes a failed entry, but only if the cache still references the
        /// failed task. A concurrent success for the same key may have replaced it,
        /// and must not be disturbed.
        /// </summary>
        private void Forget(Tuple<Type, string> key, System.Threading.Tasks.Task<MFIdentifier> failed)
        {
            lock (this.refCache)
            {
                System.Threading.Tasks.Task<MFIdentifier> current;
                // Reference comparison keeps a newer task for the same key that replaced the
                // failed one.
                if (this.refCache.TryGetValue(key, out current) && ReferenceEquals(current, failed))
                    this.refCache.Remove(key);
            }
        }

        /// <summary>
        /// Resolves the specified identifier.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="identifier">Identifier to resolve.</param>
        /// <returns></returns>
        public MFIdentifier ResolvePropertyDef(IOperationContext context, MFIdentifier identifier)
        {
            return this.Resolve(context, typeof(MFilesAPI.PropertyDef), identifier);
        }
        /// <summary>
        /// Resolves the specified identifier.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="identifier">Identifier to resolve.</param>
        /// <returns></returns>
        public MFIdentifier ResolveValueList(IOperationContext context, MFIdentifier identifier)
        {
            // Value lists are resolved as object types.
            return this.Resolve(context, typeof(MFilesAPI.ObjType), identifier);
        }

        /// <summary>
        /// Gets an <see cref="MFilesAPI.ObjTypeAdmin"/> object.
        /// </summary>
        /// <remarks>
        /// Use this for value lists/state lists.
        /// </remarks>
        public MFilesAPI.ObjTypeAdmin GetObjTypeAdmin(IOperationContext context, int id)
        {
            System.Threading.Tasks.Task<MFilesAPI.ObjTypeAdmin> resolvedTask;
            lock (this.objTypeCache)
            {
                // Cached per ID for the life of this instance; a faulted task stays cached and
                // rethrows on every later call.
                if (!this.objTypeCache.TryGetValue(id, out resolvedTask))
                {
                    resolvedTask = System.Threading.Tasks.Task.Run(() => context.TransactionVault.ObjectTypeOperations.GetObjectTypeAdmin(id));
                    this.objTypeCache[id] = resolvedTask;
                }
            }
            return resolvedTask.GetAwaiter().GetResult();
        }
        #endregion Methods
    }
}
