/*
 * Keeps the list of targets for a scenario in memory and mirrors it to vault storage as JSON.
 * Reads come from the shared named values "<namespace>.SharedSettings" under the collection name,
 * and writes go through JsonStateHelpers.SetMinimal. The constructor loads the list once, and
 * AddTarget reloads it before each write. The date properties fold the per-target times into one
 * value, with DateTime.MinValue meaning not yet reached.
 */
using CyviRel.BatchProcessor.Helpers;
using MFilesAPI;
using Newtonsoft.Json;
using NLog.Layouts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CyviRel.BatchProcessor.Components.State
{
    public class TargetStateCollection
    {
        [XmlIgnore]
        private Vault Vault { get; }

        [XmlIgnore]
        private string Namespace { get; }

        private string CollectionName { get; } = "TargetStates";
        public ConcurrentBag<TargetState> TargetsLocal { get; set; } = [];
        private readonly object lockObject = new object();
        /// <summary>
        /// Set by RefreshTargetsFromServer; AddTarget checks it and refuses to write after a failed
        /// load.
        /// </summary>
        private bool lastRefreshFailed;

        public TargetStateCollection(Vault vault, string nameSpace, string collectionName)
        {
            Vault = vault;
            Namespace = nameSpace;
            CollectionName = collectionName;
            RefreshTargetsFromServer();
        }
        /// <summary>
        /// Reloads first, so the write-back includes the stored targets and not only the local
        /// copy. After a failed load it throws before adding, so the stored list is not replaced by
        /// a possibly outdated local one.
        /// </summary>
        public void AddTarget(TargetState target)
        {
            lock (lockObject)
            {
                RefreshTargetsFromServer();
                if (lastRefreshFailed)
                {
                    throw new InvalidOperationException($"Could not read stored targets '{CollectionName}'; the target was not added.");
                }
                TargetsLocal.Add(target);
                UpdateServerWithLocalEntries();
            }
        }
        /// <summary>
        /// Stores the now empty local set through SetTargets.
        /// </summary>
        public void Clear()
        {
            lock (lockObject)
            {
                TargetsLocal = [];
                UpdateServerWithLocalEntries();
            }
        }
        /// <summary>
        /// A single target with id "Vault" gives DateTime.MaxValue. Otherwise, an empty list or any
        /// non-Vault target without a time gives MinValue; if neither applies, the latest time
        /// across all targets is returned. For example, A at 10:00 and B at 11:00 give 11:00, but
        /// if B is still MinValue the result is MinValue.
        /// </summary>
        public DateTime UnmanagedRetrievalCompletionTime
        {
            get
            {
                if (TargetsLocal.Count == 1 && TargetsLocal.FirstOrDefault().Id == "Vault")
                {
                    return DateTime.MaxValue;
                }
                if (TargetsLocal.Count == 0 || TargetsLocal.Where(x => x.Id != "Vault").Any(x => x.UnmanagedRetrievalCompletionTime == DateTime.MinValue))
                {
                    return DateTime.MinValue;
                }
                return TargetsLocal.Max(x => x.UnmanagedRetrievalCompletionTime);
            }
        }
        /// <summary>
        /// Unlike the unmanaged time, no target is exempt here: an empty list or any target at
        /// MinValue yields MinValue; otherwise the latest time is returned.
        /// </summary>
        public DateTime ManagedRetrievalCompletionTime
        {
            get
            {
                if (TargetsLocal.Count == 0 || TargetsLocal.Any(x => x.ManagedRetrievalCompletionTime == DateTime.MinValue))
                {
                    return DateTime.MinValue;
                }
                return TargetsLocal.Max(x => x.ManagedRetrievalCompletionTime);
            }
        }
        public DateTime LastModifiedRetrievalCompletionTime
        {
            get
            {
                if (TargetsLocal.Count == 0 || TargetsLocal.Any(x => x.LastModifiedRetrievalCompletionTime == DateTime.MinValue))
                {
                    return DateTime.MinValue;
                }
                return TargetsLocal.Max(x => x.LastModifiedRetrievalCompletionTime);
            }
        }
        public DateTime LastModifiedRetrievalStartTime
        {
            get
            {
                if (TargetsLocal.Count == 0 || TargetsLocal.Any(x => x.LastModifiedRetrievalStartTime == DateTime.MinValue))
                {
                    return DateTime.MinValue;
                }
                return TargetsLocal.Max(x => x.LastModifiedRetrievalStartTime);
            }
        }
        /// <summary>
        /// Returns null if no target has that id; if several share it, returns the first one the
        /// bag yields.
        /// </summary>
        public TargetState GetTarget(string targetId)
        {
            lock (lockObject)
            {
                return TargetsLocal.FirstOrDefault(x => x.Id == targetId);
            }
        }

        /// <summary>
        /// Any exception is caught and only sets lastRefreshFailed, and TargetsLocal then keeps its
        /// previous contents. A missing key counts as success and gives an empty list.
        /// </summary>
        public void RefreshTargetsFromServer()
        {
            try
            {
                var namedValues = Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSharedValue, $"{Namespace}.SharedSettings");
                var serializerSettings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    Formatting = Formatting.Indented
                };
                if (namedValues.Contains(CollectionName))
                {
                    // The JSON is deserialized into a HashSet, so entries that are equal under
                    // TargetState equality collapse into one.
                    var collection = JsonConvert.DeserializeObject<HashSet<TargetState>>((string)namedValues[CollectionName], serializerSettings);
                    TargetsLocal = new ConcurrentBag<TargetState>(collection);
                }
                else
                {
                    TargetsLocal = [];
                }
                lastRefreshFailed = false;
            }
            catch (Exception)
            {
                lastRefreshFailed = true;
            }
        }
        /// <summary>
        /// The lock is re-entrant, so AddTarget and Clear can call this while already holding it.
        /// </summary>
        public void UpdateServerWithLocalEntries()
        {
            lock (lockObject)
            {
                // ToHashSet removes duplicates from the bag before the set is stored.
                SetTargets(TargetsLocal.ToHashSet());
            }
        }

        private void SetTargets(HashSet<TargetState> value)
        {
            JsonStateHelpers.SetMinimal(Vault, Namespace, CollectionName, value);
        }
    }
}
