/*
 * Keeps object references in an in-memory ConcurrentBag and stores a matching counter under the
 * given namespace with the key "<collection name>Count". Adds skip references that are already in
 * the bag, so the stored counter grows only by the entries actually added.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CyviRel.AIVaultAppFramework;
using CyviRel.BatchProcessor.Models;
using MFilesAPI;
using System.Xml.Serialization;

namespace CyviRel.BatchProcessor.Components.State
{
    public class ObjectReferenceCollection
    {
        [XmlIgnore] private Vault Vault { get; }

        [XmlIgnore] private string ProvidedNamespace { get; }
    
        protected string CollectionName { get; }
        public ConcurrentBag<ObjectReference> ObjectsLocal { get; set; } = [];
        private readonly object lockObject = new object();
        public ObjectReferenceCollection(string collectionName, Vault vault, string nameSpace)
        {
            CollectionName = collectionName;
            Vault = vault;
            ProvidedNamespace = nameSpace;
        }
        /// <summary>
        /// These are computed from the bag on every call, so they reflect only objects added
        /// through this instance.
        /// </summary>
        public long ManagedCount => ObjectsLocal.Where(x => x.IsManaged).Count();
        public long UnmanagedCount => ObjectsLocal.Where(x => !x.IsManaged).Count();
        public long Count
        {
            get => NvsSettingsHelper.Get<long>(Vault, ProvidedNamespace, CollectionName + "Count");
            set => NvsSettingsHelper.Set<long>(Vault, ProvidedNamespace, CollectionName + "Count", value);
        }
        public void AddObject(ObjectReference objRef)
        {
            if (objRef == null)
            {
                return;
            }
            // Contains relies on ObjectReference equality, and the counter changes only when the
            // item is new. A null reference is ignored.
            if (!ObjectsLocal.Contains(objRef))
            {
                ObjectsLocal.Add(objRef);
                lock (lockObject)
                {
                    Count++;
                }
            }
        }
        public void AddObject(ObjID objId)
        {
            AddObject(new ObjectReference(objId));
        }

        /// <summary>
        /// Wraps each ObjID in an ObjectReference, then uses the list overload.
        /// </summary>
        public void AddMultipleObjects(List<ObjID> objects)
        {
            var newObjects = objects.Select(x => new ObjectReference(x)).ToList();
            AddMultipleObjects(newObjects);
        }
        /// <summary>
        /// Filters the input against the bag, adds the rest, and raises the stored counter by that
        /// number. For example, 3 objects of which 1 is already present add 2. A null or empty list
        /// writes nothing.
        /// </summary>
        public void AddMultipleObjects(List<ObjectReference> objects)
        {
            if (objects == null || objects.Count == 0)
            {
                return;
            }
            var newObjects = objects.Where(obj => !ObjectsLocal.Contains(obj)).ToList();
            foreach (var obj in newObjects)
            {
                ObjectsLocal.Add(obj);
            }
            lock (lockObject)
            {
                Count += newObjects.Count;
            }
        }
        /// <summary>
        /// Replaces the bag and stores 0.
        /// </summary>
        public void Clear()
        {
            ObjectsLocal = [];
            Count = 0;
        }
    }
}
