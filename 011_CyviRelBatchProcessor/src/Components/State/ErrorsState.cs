/*
 * Records error messages per object during a scenario, keyed by ObjectReference. A total is stored
 * under "<namespace>.Errors" with the key "ErrorsDuringScenarioCount", while the message sets live
 * only in memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviRel.AIVaultAppFramework;
using CyviRel.BatchProcessor.Models;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.State
{
    public class ErrorsState
    {
        [XmlIgnore] private Vault Vault { get; }

        [XmlIgnore] private string Namespace { get; }

        protected string CollectionName { get; } = "ErrorsDuringScenario";

        public ConcurrentDictionary<ObjectReference, HashSet<string>> ErrorsLocal { get; set; } = [];
        private readonly object lockObject = new object();

        public ErrorsState(Vault vault, string nameSpace)
        {
            Vault = vault;
            Namespace = $"{nameSpace}.Errors";
        }

        public uint Count
        {
            get => NvsSettingsHelper.Get<uint>(Vault, Namespace, CollectionName + nameof(Count));
            set => NvsSettingsHelper.Set<uint>(Vault, Namespace, CollectionName + nameof(Count), value);
        }

        /// <summary>
        /// Each call raises Count by one, even when the message is already in the object's set. For
        /// example, two identical exceptions for one object leave one message but a Count of 2. A
        /// null key returns without counting.
        /// </summary>
        public void AddOrAppendError(ObjID key, Exception exception)
        {
            if (key == null)
            {
                return;
            }
            var objRef = new ObjectReference(key);
            if (ErrorsLocal.ContainsKey(objRef))
            {
                ErrorsLocal[objRef].Add(exception.Message);
            }
            else
            {
                ErrorsLocal.TryAdd(objRef,
                    new HashSet<string>() { exception.Message });
            }
            lock (lockObject)
            {
                Count++;
            }
        }

        /// <summary>
        /// Replaces the dictionary with a new one instead of emptying the old one, then stores a
        /// count of 0.
        /// </summary>
        public void Clear()
        {
            ErrorsLocal = [];
            lock (lockObject)
            {
                Count = 0;
            }
        }
    }
}
