/*
 * Maps types to ILogSensitivityFilter instances; LogSensitivityCustomFormatter uses it to pick the
 * filter for a log argument. A filter is stored under each type its GetSupportedTypes reports, or
 * under TType for the generic overload. Each registration also adds this factory to the filter's
 * FactoryRegistrations. Lookups try the exact type first and then, when allowed, search the type's
 * interfaces recursively. Register and Remove(filter) take the lock; lookups, Clear and the
 * enumerating properties run without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Logging
{
    public class LogSensitivityFilterFactory
    {
        private ILogger Logger { get; } = LogManager.GetLogger(typeof(LogSensitivityFilterFactory));
        /// <summary>
        /// One filter can sit under several keys, one for each type it supports.
        /// </summary>
        protected Dictionary<Type, ILogSensitivityFilter> Filters { get; } = new Dictionary<Type, ILogSensitivityFilter>();
        private readonly object _lock = new object();

        public LogSensitivityFilterFactory()
        { }

        /// <summary>
        /// Every filter is registered with overwriting on, so when two filters share a type, the
        /// later one in the sequence wins.
        /// </summary>
        public LogSensitivityFilterFactory(IEnumerable<ILogSensitivityFilter> filters)
        {
            foreach (var filter in filters)
                Register(filter, true);
        }

        public void Register(ILogSensitivityFilter filter, bool overwriteExistingRegistrations = true)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            lock (_lock)
            {
                // Each supported type is handled on its own. When overwriting is off, a clash
                // skips only that type, and the filter's other types are still registered.
                foreach (var type in filter.GetSupportedTypes())
                {
                    // With overwriting on, the old filter is removed through Remove(Type), which
                    // drops it from every type it supports. For example, if A covers X and Y and B
                    // is then registered for X, A loses Y as well. Remove takes the lock again,
                    // which Monitor allows on the same thread.
                    if (Filters.ContainsKey(type))
                    {
                        if (!overwriteExistingRegistrations)
                        {
                            Logger?
                                .Warn(
                                    $"Attempted to register {filter.GetType().FullName} for type ",
                                    $"{type.FullName}, but a filter already exists and overwriteExistingRegistrations ",
                                    $"is set to false.  Skipping registration.");
                            continue;
                        }
                        else
                            Remove(type);
                    }

                    Logger.Debug($"Registering {filter.GetType().FullName} as sensitivity filter for {type.FullName}");
                    Filters.Add(type, filter);
                    filter.FactoryRegistrations.Add(this);
                }
            }
        }
        
        /// <summary>
        /// Registers the filter only under TType and does not consult GetSupportedTypes.
        /// </summary>
        public void Register<TType>(ILogSensitivityFilter<TType> filter, bool overwriteExistingRegistrations = true)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            lock (_lock)
            {
                if (Filters.ContainsKey(typeof(TType)))
                {
                    if (!overwriteExistingRegistrations)
                    {
                        Logger?
                            .Warn(
                                $"Attempted to register {filter.GetType().FullName} for type ",
                                $"{typeof(TType).FullName}, but a filter already exists and ",
                                $"overwriteExistingRegistrations is set to false.  Skipping registration.");
                        // A clash here skips the whole registration, because there is only one
                        // type.
                        return;
                    }
                    else
                        Remove<TType>();
                }

                Logger.Debug($"Registering {filter.GetType().FullName} ", $"as sensitivity filter for {typeof(TType).FullName}");
                Filters.Add(typeof(TType), filter);
                filter.FactoryRegistrations.Add(this);
            }
        }

        /// <summary>
        /// A live view of the dictionary keys, read without the lock.
        /// </summary>
        public IEnumerable<Type> RegisteredTypes => Filters.Keys;

        /// <summary>
        /// Distinct collapses a filter registered under several types into one entry, so its custom
        /// flags are not repeated once per type.
        /// </summary>
        public IEnumerable<ILogSensitivityFilter> RegisteredFilters => Filters.Values.Distinct();

        public IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
        {
            return RegisteredFilters.SelectMany(f => f.GetSupportedCustomFlags());
        }

        /// <summary>
        /// Every key the filter reports is removed, even one now held by a different filter. A key
        /// added through Register&lt;TType&gt; that is not among the reported types stays
        /// registered.
        /// </summary>
        public void Remove(ILogSensitivityFilter filter)
        {
            if (null == filter)
                throw new ArgumentNullException(nameof(filter));
            lock (_lock)
            {
                filter.FactoryRegistrations.Remove(this);
                foreach (var type in filter.GetSupportedTypes())
                {
                    Logger.Debug($"Removing {filter.GetType().FullName} as sensitivity filter for {type.FullName}");
                    if (Filters.ContainsKey(type))
                        Filters.Remove(type);
                }
            }
        }

        /// <summary>
        /// The type is resolved as TryGetFilter does, including through interfaces, and the filter
        /// found is removed along with all its types. An unknown type is only traced.
        /// </summary>
        public void Remove(Type type)
        {
            if (null == type)
                throw new ArgumentNullException(nameof(type));

            if (TryGetFilter(type, out ILogSensitivityFilter filter))
                Remove(filter);
            else
                Logger.Trace($"Attempted to remove filter for type {type.FullName}, but none was found");
        }

        public void Remove<TType>()
        {
            Remove(typeof(TType));
        }

        /// <summary>
        /// Detaches this factory from each stored filter, once per key, and then empties the map.
        /// </summary>
        public virtual void Clear()
        {
            foreach (var filter in this.Filters.Values)
                filter?.FactoryRegistrations.Remove(this);
            this.Filters.Clear();
        }

        public ILogSensitivityFilter GetFilter(Type type, bool allowRegistrationsByInterface = true)
        {
            if (this.TryGetFilter(type, out ILogSensitivityFilter filter, allowRegistrationsByInterface))
                return filter;

            // Thrown without a message when neither the type nor, if allowed, any of its
            // interfaces has a filter.
            throw new KeyNotFoundException();
        }

        public ILogSensitivityFilter<TType> GetFilter<TType>(bool allowRegistrationsByInterface = true)
        {
            // The filter found must also implement ILogSensitivityFilter<TType>; otherwise
            // KeyNotFoundException is thrown, just as if no filter had been found.
            if (this.TryGetFilter(typeof(TType), out ILogSensitivityFilter filter, allowRegistrationsByInterface))
                if (filter is ILogSensitivityFilter<TType> typedFilter)
                    return typedFilter;

            throw new KeyNotFoundException();
        }
        
        /// <summary>
        /// Only the exact type and its interfaces are tried, never its base classes. Interfaces are
        /// tried in GetInterfaces order, and the first hit wins. A null type returns false with a
        /// null filter.
        /// </summary>
        public bool TryGetFilter(Type type, out ILogSensitivityFilter filter, bool allowRegistrationsByInterface = true)
        {
            filter = null;

            if (null == type) return false;

            filter = Filters.ContainsKey(type) ? Filters[type] : null;
            if (filter != null)
                return true;

            if (allowRegistrationsByInterface)
            {
                foreach (var baseType in type.GetInterfaces())
                {
                    if (this.TryGetFilter(baseType, out filter, true)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always searches interfaces. It returns false when the filter found is not typed for
        /// TType.
        /// </summary>
        public bool TryGetFilter<TType>(out ILogSensitivityFilter<TType> filter)
        {
            filter = null;
            if (this.TryGetFilter(typeof(TType), out ILogSensitivityFilter untypedFilter, true))
            {
                if (untypedFilter is ILogSensitivityFilter<TType> typedFilter)
                {
                    filter = typedFilter;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same search as TryGetFilter without fetching the filter. HasFilter can
        /// therefore be true while GetFilter&lt;TType&gt; still throws for a filter that is not
        /// typed for TType.
        /// </summary>
        public bool HasFilter(Type type, bool allowRegistrationsByInterface = true)
        {
            if (null == type)
                return false;

            if (Filters.ContainsKey(type))
                return true;

            if (allowRegistrationsByInterface)
            {
                foreach (var baseType in type.GetInterfaces())
                    if (HasFilter(baseType, allowRegistrationsByInterface))
                        return true;
            }

            return false;
        }

        public bool HasFilter<TType>(bool allowRegistrationsByInterface = true)
        {
            return this.HasFilter(typeof(TType), allowRegistrationsByInterface);
        }

        /// <summary>
        /// A static default instance of the <see cref="LogSensitivityFilterFactory" />.
        /// </summary>
        public static LogSensitivityFilterFactory Default { get; set; } = new LogSensitivityFilterFactory();
    }
}
