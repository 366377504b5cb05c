/*
 * Tracks one scenario run: the objects found, the objects filtered out, per-object errors and the
 * target states, plus stored start and completion times and a retry count. Stored values sit under
 * the namespace "<instance id>.Common". That namespace is passed to the collection, error and
 * target helpers, and each keeps its own keys under it. Totals come from counters those helpers
 * store, while the managed and unmanaged splits are computed from the in-memory bag. ClearScenario
 * empties the objects and errors; Reset also zeroes the times and retry count and empties the
 * targets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviRel.AIVaultAppFramework;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Models;
using SolviVio.Configuration;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.State
{
    public class CommonScenarioState : IScenarioState
    {
        [XmlIgnore]
        public Vault Vault { get; }

        [XmlIgnore]
        public string InstanceId { get; }

        /// <summary>
        /// For an EvaluationState built with instance id "X", InstanceId is "X.Evaluation", so this
        /// yields "X.Evaluation.Common".
        /// </summary>
        protected string Namespace => $"{InstanceId}.Common";
        public ObjectReferenceCollection ObjectReferenceCollection { get; }
        public ObjectReferenceCollection FilteredCollection { get; }
        public ErrorsState Errors { get; }
        public TargetStateCollection TargetStates { get; }

        /// <summary>
        /// Guards BytesOfFilesProcessed in ClearScenario. It is protected, so subclasses can lock
        /// on it too.
        /// </summary>
        protected readonly object lockObject = new object();

        /// <summary>
        /// TargetStateCollection loads its stored targets when it is created, so constructing this
        /// object reads the vault.
        /// </summary>
        public CommonScenarioState(Vault vault, string instanceId)
        {
            Vault = vault;
            InstanceId = instanceId;
            ObjectReferenceCollection = new ObjectReferenceCollection("ScenarioObjects", vault, Namespace);
            FilteredCollection = new ObjectReferenceCollection("FilteredObjects", vault, Namespace);
            Errors = new ErrorsState(vault, Namespace);
            TargetStates = new TargetStateCollection(vault, Namespace, "TargetStates");
        }

        /// <summary>
        /// Clear stores an empty set, then each AddTarget reloads the stored targets and writes
        /// them back, so n names cost n+1 writes. If a reload fails, AddTarget throws
        /// InvalidOperationException partway through, with the earlier names already stored.
        /// </summary>
        public void PopulateTargetStates(List<string> stateNames)
        {
            TargetStates.Clear();
            foreach (var state in stateNames)
            {
                TargetStates.AddTarget(new TargetState(state));
            }
        }

        public DateTime UnmanagedCompletionTime
        {
            get => NvsSettingsHelper.Get<DateTime>(Vault, Namespace, nameof(UnmanagedCompletionTime));
            set => NvsSettingsHelper.Set<DateTime>(Vault, Namespace, nameof(UnmanagedCompletionTime), value);
        }
        public DateTime CompletionTime
        {
            get => NvsSettingsHelper.Get<DateTime>(Vault, Namespace, nameof(CompletionTime));
            set => NvsSettingsHelper.Set<DateTime>(Vault, Namespace, nameof(CompletionTime), value);
        }
        public DateTime ManagedCompletionTime
        {
            get => NvsSettingsHelper.Get<DateTime>(Vault, Namespace, nameof(ManagedCompletionTime));
            set => NvsSettingsHelper.Set<DateTime>(Vault, Namespace, nameof(ManagedCompletionTime), value);
        }
        public DateTime StartTime
        {
            get => NvsSettingsHelper.Get<DateTime>(Vault, Namespace, nameof(StartTime));
            set => NvsSettingsHelper.Set<DateTime>(Vault, Namespace, nameof(StartTime), value);
        }

        /// <summary>
        /// FilteredObjectCount and Count read stored counters. ManagedCount and UnmanagedCount
        /// count only the objects added to this instance's bag, so after a restart Count can be
        /// non-zero while both splits are 0.
        /// </summary>
        public long FilteredObjectCount => FilteredCollection.Count;
        public int RetryCount
        {
            get => NvsSettingsHelper.Get<int>(Vault, Namespace, nameof(RetryCount));
            set => NvsSettingsHelper.Set<int>(Vault, Namespace, nameof(RetryCount), value);
        }
        /// <summary>
        /// Kept only in memory, unlike the stored times and counters.
        /// </summary>
        public long BytesOfFilesProcessed { get; set; }
        public long Count => ObjectReferenceCollection.Count;
        public long ManagedCount => ObjectReferenceCollection.ManagedCount;
        public long UnmanagedCount => ObjectReferenceCollection.UnmanagedCount;

        public void AddScenarioObject(ObjectReference objRef)
        {
            ObjectReferenceCollection.AddObject(objRef);
        }

        public void AddScenarioObject(ObjID objId)
        {
            ObjectReferenceCollection.AddObject(objId);
        }

        public void AddMultipleObjects(List<ObjectReference> objects)
        {
            ObjectReferenceCollection.AddMultipleObjects(objects);
        }
        public void AddMultipleFilteredObjects(List<ObjID> objects)
        {
            FilteredCollection.AddMultipleObjects(objects);
        }
        /// <summary>
        /// Returns the live bag. Clear replaces it with a new bag, so a reference a caller holds
        /// stops following the collection after a clear.
        /// </summary>
        public ConcurrentBag<ObjectReference> ScenarioObjectsLocal => ObjectReferenceCollection.ObjectsLocal;

        /// <summary>
        /// These forward to TargetStates, whose aggregates return DateTime.MinValue until every
        /// relevant target has its time.
        /// </summary>
        public DateTime UnmanagedRetrievalCompletionTime => TargetStates.UnmanagedRetrievalCompletionTime;
        public DateTime ManagedRetrievalCompletionTime => TargetStates.ManagedRetrievalCompletionTime;
        public DateTime LastModifiedRetrievalCompletionTime => TargetStates.LastModifiedRetrievalCompletionTime;
        public DateTime LastModifiedRetrievalStartTime => TargetStates.LastModifiedRetrievalStartTime;

        public virtual void ClearScenario()
        {
            ObjectReferenceCollection.Clear();
            FilteredCollection.Clear();
            Errors.Clear();

            lock (lockObject)
            {
                BytesOfFilesProcessed = 0;
            }
        }
        /// <summary>
        /// ErrorsState ignores a null key.
        /// </summary>
        public void AddError(ObjID key, Exception exception)
        {
            Errors.AddOrAppendError(key, exception);
        }

        /// <summary>
        /// The stored times go back to DateTime.MinValue and the retry count to 0 before the
        /// targets and the scenario data are cleared.
        /// </summary>
        public virtual void Reset()
        {
            UnmanagedCompletionTime = DateTime.MinValue;
            ManagedCompletionTime = DateTime.MinValue;
            CompletionTime = DateTime.MinValue;
            StartTime = DateTime.MinValue;
            RetryCount = 0;
            TargetStates.Clear();
            ClearScenario();
        }
        
    }
}
