/*
 * Holds the state of a depth-first folder crawl and saves and restores its resume point.
 * ProcessingQueue keeps a stack of CrawlerFolder entries and a queue of CrawlerObject entries.
 * Path.Create reduces that state to the chain of folders above the next item, and CrawlerPosition
 * stores the path for serialization. On resume, CrawlerPosition lists each folder on the path
 * again through IFolderContentsForIndexing and rebuilds the stack and queue from the sorted
 * listings. CrawlerFolder weights estimate how much of the repository is still unvisited.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler.FolderCrawler
{
    /// <summary>
    /// A tool for comparing ObjectVersionIdentities for the purpose of creating consistent results in operations that read
    /// contents of folders.
    /// </summary>
    public class ConsistentObjectVersionIdentityComparer : IComparer<ObjectVersionIdentity>
    {
        /// <summary>
        /// A singleton instance of this comparer, since there is no need for a state.
        /// </summary>
        public static readonly ConsistentObjectVersionIdentityComparer Comparer = new ConsistentObjectVersionIdentityComparer();

        /// <summary>
        /// The constructor is private, so the static Comparer is the only instance.
        /// </summary>
        private ConsistentObjectVersionIdentityComparer() { }

        /// <summary>
        /// Performs an arbitrarily defined comparison of <paramref name="x"/> to <paramref name="y"/>.
        /// </summary>
        /// <param name="x">Identity to compare.</param>
        /// <param name="y">Identity to compare.</param>
        /// <returns>0 for equal objects, -1 if x is lower, 1 if x is higher.</returns>
        public int Compare(ObjectVersionIdentity x, ObjectVersionIdentity y)
        {
            // If the objects are the same, return 0.
            if (object.ReferenceEquals(x, y)) return 0;

            // An object missing its ID is lower than an object with an ID.
            if (x.Id == null && y.Id != null) return -1;
            // An object missing its ID is higher than an object with an ID.
            if (x.Id != null && y.Id == null) return 1;

            // Both sides here have an Id, or both lack one. Equal object identities fall back to
            // string.Compare of the version IDs, which orders a null version ID before any other.
            int objectResult = ObjectIdentity.Comparer.Compare(x, y);

            // If the objects are not equal, we can return that result; otherwise we need to additionally compare the version IDs.
            if (objectResult != 0)
                return objectResult;
            else
                return string.Compare(x.VersionId, y.VersionId);
        }
    }

    /// <summary>
    /// Class for storing folders in crawling queue.
    /// </summary>
    public class CrawlerFolder
    {
        /// <summary>
        /// Default weight share that this folder gets of the entire repository if we treat the entire repository as 100%.
        /// </summary>
        public double DefaultWeigthShareWithinParent { get; }

        /// <summary>
        /// Orders folders by identity only, so the weight share and the processed flag do not
        /// affect the sort.
        /// </summary>
        public static readonly IComparer<CrawlerFolder> ConsistentOrderComparer = new ConsistentComparerImpl();
        class ConsistentComparerImpl : IComparer<CrawlerFolder>
        {
            public int Compare(CrawlerFolder x, CrawlerFolder y)
                => FolderIdentity.Comparer.Compare(x.Identity, y.Identity);
        }

        /// <summary>
        /// The root has no parent and weight 1.0, which makes it the whole repository in GetWeigth.
        /// </summary>
        internal static CrawlerFolder Root(FolderIdentity identity)
            => new CrawlerFolder(identity, null, false, 1.0);

        /// <summary>
        /// The weight is NaN, so this instance is only fit as a lookup key. Its equality uses only
        /// Identity, so it still matches real entries in LastIndexOf, Except and hash sets.
        /// </summary>
        internal static CrawlerFolder Temporary(FolderIdentity identity, CrawlerFolder parent)
            => new CrawlerFolder(identity, parent, alreadyProcessed: false, weigthShareWithinParent: Double.NaN);

        internal CrawlerFolder
        (
            FolderIdentity identity,
            CrawlerFolder parent,
            bool alreadyProcessed,
            double weigthShareWithinParent
        )
        {
            Identity = identity;
            Parent = parent;
            Processed = alreadyProcessed;
            DefaultWeigthShareWithinParent = weigthShareWithinParent;
        }

        internal FolderIdentity Identity { get; private set; }
        internal CrawlerFolder Parent { get; private set; }
        internal bool Processed { get; private set; }

        /// <summary>
        /// Instances are never changed; marking a folder processed makes a copy with the same
        /// identity, parent and weight share.
        /// </summary>
        internal CrawlerFolder AsProcessed()
            => new CrawlerFolder(Identity, Parent, alreadyProcessed: true, weigthShareWithinParent: DefaultWeigthShareWithinParent);

        /// <summary>
        /// The weight is found by walking up the parent chain and multiplying the shares. Root,
        /// then a share of 0.5, then 0.25 gives 1 × 0.5 × 0.25 = 0.125. An entry in knownWeigths
        /// replaces that walk for its folder and every folder below it. The dictionary is only read
        /// here. A folder without a parent returns 1 whatever its own share.
        /// </summary>
        public double GetWeigth(Dictionary<FolderIdentity, double> knownWeigths)
        {
            if (knownWeigths != null && knownWeigths.TryGetValue(Identity, out double knownWeight))
            {
                return knownWeight;
            }
            if (Parent != null)
            {
                return Parent.GetWeigth(knownWeigths) * DefaultWeigthShareWithinParent;
            }
            return 1;
        }

        /// <summary>
        /// Only Identity decides equality, so a processed copy equals the unprocessed entry it came
        /// from.
        /// </summary>
        public override bool Equals(object obj) => Identity.Equals(((CrawlerFolder)obj).Identity);
#pragma warning disable RS1024 // Perhaps the reported hash function should just return what Identity.GetHashCode returns...
        public override int GetHashCode() => Identity.GetHashCode();
#pragma warning restore RS1024
    }

    public struct CrawlerObject : IComparable<CrawlerObject>
    {
        /// <summary>
        /// Wraps a bare identity with no parent. Path.Create gets an empty folder list from such an
        /// object.
        /// </summary>
        internal static CrawlerObject Legacy(ObjectVersionIdentity identity)
            => new CrawlerObject(data: new ObjectVersionData(identity), parent: null);

        public int CompareTo(CrawlerObject other)
        {
            return CompareObjectVersionIdentities(Identity, other.Identity);
        }

        internal CrawlerObject(ObjectVersionData data, CrawlerFolder parent)
        {
            Data = data;
            Parent = parent;
        }

        /// <summary>
        /// If Data is null, Identity is null too.
        /// </summary>
        internal ObjectVersionIdentity Identity => Data is ObjectVersionData dataInstance ? dataInstance.Identity : null;
        internal ObjectVersionData Data { get; private set; }
        internal CrawlerFolder Parent { get; private set; }
        internal bool HasParent => Parent != null;

        public override bool Equals(object obj) => Identity.Equals(((CrawlerObject)obj).Identity);

#pragma warning disable RS1024 // Perhaps the reported hash function should just return what Identity.GetHashCode returns...
        public override int GetHashCode() => Identity.GetHashCode();
#pragma warning restore RS1024

        private int CompareObjectVersionIdentities(ObjectVersionIdentity x, ObjectVersionIdentity y)
            => ConsistentObjectVersionIdentityComparer.Comparer.Compare(x, y);
    }

    [DataContract]
    public class CrawlerPosition
    {
        /// <summary>
        /// Saved in StructureVersion on every position this code creates and on every queue it
        /// rebuilds.
        /// </summary>
        public const int CurrentStructureVersion = 2;

        [DataMember(IsRequired = false, Name = "folders")]
        public FolderIdentity[] Folders { get; set; }

        [DataMember(IsRequired = false, Name = "objects")]
        public ObjectVersionIdentity[] Objects { get; set; }

        [DataMember(IsRequired = false, Name = "path")]
        public Path Path { get; set; }

        [DataMember(IsRequired = false, Name = "structureVersion")]
        public int StructureVersion { get; set; }

        [DataMember(IsRequired = false, Name = "createdAtUtc")]
        public DateTime CreatedAtUtc { get; set; } = DateTime.FromFileTimeUtc(0);

        public CrawlerPosition()
        {
        }

        /// <summary>
        /// Only the path is filled in here, and Folders and Objects stay null; Equals and
        /// GetHashCode count a missing Folders as empty.
        /// </summary>
        internal CrawlerPosition(int structureVersion, Stack<CrawlerFolder> folders, Queue<CrawlerObject> objects)
        {
            StructureVersion = structureVersion;
            CreatedAtUtc = DateTime.UtcNow;
            Path = Path.Create(folders, objects);
        }

        /// <summary>
        /// Rebuilds the crawl queue from Path alone; Folders and Objects are not read.
        /// </summary>
        internal ProcessingQueue GetPositionForCrawler(IFolderContentsForIndexing folderContentSource)
        {
            return ParsePathForCrawler(Path, folderContentSource);
        }

        public override bool Equals(object obj)
        {
            CrawlerPosition asThisType = obj as CrawlerPosition;
            if (asThisType == null) return false;
            if (object.ReferenceEquals(this, asThisType)) return true;

            // A missing array counts as empty, so a null Folders equals an empty Folders. The
            // length check avoids the sequence walk when the sizes differ.
            var theseFolders = Folders ?? new FolderIdentity[0];
            var thoseFolders = asThisType.Folders ?? new FolderIdentity[0];
            if (theseFolders.Length != thoseFolders.Length) return false;
            if (!theseFolders.SequenceEqual(thoseFolders)) return false;
            if (!object.Equals(Path, asThisType.Path)) return false;

            var theseObjects = Objects ?? new ObjectVersionIdentity[0];
            var thoseObjects = asThisType.Objects ?? new ObjectVersionIdentity[0];
            if (theseObjects.Length != thoseObjects.Length) return false;
            if (!theseObjects.SequenceEqual(thoseObjects)) return false;

            return true;
        }

#pragma warning disable RS1024 // This function is really not the best.
        /// <summary>
        /// Built only from the two array lengths, so equal positions always get equal hashes. With
        /// 3 folders and 2 objects the hash is 3 × 127 + 2 = 383.
        /// </summary>
        public override int GetHashCode()
        {
            // Not really very good hash value here but about all that is practical...
            return ((Folders?.Length ?? 0) * 127) + ((Objects != null) ? Objects.Length : 0);
        }
#pragma warning restore RS1024

        [OnDeserialized()]
        protected void OnDeserialized(StreamingContext context)
        {
            if (CreatedAtUtc < DateTime.FromFileTimeUtc(0))
                CreatedAtUtc = DateTime.FromFileTimeUtc(0);
        }

        /// <summary>
        /// Walks down the saved path from the root and lists each folder again. Each folder on the
        /// way is pushed as processed. Only its children that sort before the next path folder are
        /// pushed back as unprocessed; those after it are left out. The stack pops the last pushed
        /// folder first.
        /// </summary>
        private static ProcessingQueue ParsePathForCrawler(Path path, IFolderContentsForIndexing folderContentsSource)
        {
            Stack<CrawlerFolder> folders = new Stack<CrawlerFolder>();
            Queue<CrawlerObject> objects = new Queue<CrawlerObject>();

            CrawlerFolder parentFolder = CrawlerFolder.Root(path.Root);

            // The root is not in this sequence, since parentFolder already starts there.
            foreach (var folderToFind in path.GetFoldersExceptRoot())
            {
                folders.Push(parentFolder.AsProcessed());
                var currentContents = folderContentsSource.GetFolderContentsForIndexing(parentFolder);
                CrawlerFolder temporaryRepresentation = CrawlerFolder.Temporary(folderToFind, parentFolder);
                // Find the subfolder of the current folder that we need to go next.
                int idx = currentContents.Folders.LastIndexOf(temporaryRepresentation);
                int endIdx = idx >= 0 ? idx : currentContents.Folders.Count;
                for (int i = 0; i < endIdx; i++)
                {
                    // Add all folders not going to do
                    folders.Push(currentContents.Folders[i]);
                }
                // The next folder on the path is no longer listed. Every sibling has been pushed,
                // and the crawl resumes from them without going deeper.
                if (endIdx == currentContents.Folders.Count)
                {
                    // This folder does not have the folder which we should proceed
                    return new ProcessingQueue(CurrentStructureVersion, folders, objects);
                }
                // Uses the listed instance rather than the temporary one, so the real weight share
                // carries on down the path.
                parentFolder = currentContents.Folders[idx];
            }
            Path.LastSegment.Type lastSegmentType = path.GetLastSegment(out Path.LastSegment lastSegment);
            switch (lastSegmentType)
            {
                case Path.LastSegment.Type.Object:
                    folders.Push(parentFolder.AsProcessed());
                    var currentContents = folderContentsSource.GetFolderContentsForIndexing(parentFolder);
                    // The saved object is the next unprocessed one, so queueing starts at it, not
                    // after it. If it no longer exists, every object of the folder is queued
                    // again.
                    int idx = currentContents.Objects.FindIndex(child => child.Identity.Equals(path.Object));
                    int objStartIdx = idx >= 0 ? idx : 0;
                    for (int i = objStartIdx; i != currentContents.Objects.Count; ++i)
                    {
                        // Add all objects not going to process
                        objects.Enqueue(currentContents.Objects[i]);
                    }
                    // Add all folders except previously processed
                    foreach (CrawlerFolder child in currentContents.Folders)
                    {
                        // All subfolders of the object's folder are pushed, because objects are
                        // taken before that folder's subfolders.
                        folders.Push(child);
                    }
                    break;
                case Path.LastSegment.Type.Folder:
                    // Add the parent folder to continue from there.
                    folders.Push(parentFolder);
                    break;
                // An empty path yields an empty queue, unless the loop returned earlier.
                case Path.LastSegment.Type.Empty:
                    break;
                default:
                    break;
            }
            return new ProcessingQueue(CurrentStructureVersion, folders, objects);
        }
    }

    /// <summary>
    /// Holds one folder's sorted children as produced by an IFolderContentsForIndexing source.
    /// </summary>
    public class FolderContents
    {
        public List<CrawlerFolder> Folders { get; private set; }

        public List<CrawlerObject> Objects { get; private set; }

        public FolderContents(List<CrawlerFolder> folders, List<CrawlerObject> objects)
        {
            Folders = folders;
            Objects = objects;
        }

        public void RemoveFolders(IEnumerable<FolderIdentity> removedFolders)
        {
            // Matches by identity through temporary folders. Except also drops duplicate
            // identities from the remaining list.
            Folders = Folders.Except(removedFolders.Select(rf => CrawlerFolder.Temporary(rf, null))).ToList();
        }

        public void RemoveObjects(IEnumerable<ObjectVersionIdentity> removedObjectVersions)
        {
            var removedIdentities = new HashSet<ObjectVersionIdentity>(removedObjectVersions);
            // Keeps only objects whose version identity is not in the removed set.
            Objects = Objects.Where(o => !removedIdentities.Contains(o.Identity)).ToList();
        }
    }

    /// <summary>
    /// Object which presents a class hierarchy as a list of folder identities.
    /// </summary>
    [DataContract]
    public class Path
    {
        /// <summary>
        /// Reports whether a path ends at an object, at a folder, or at nothing.
        /// </summary>
        public struct LastSegment
        {
            public enum Type
            {
                Folder,
                Object,
                Empty
            }
            public FolderIdentity Folder { get; set; }
            public ObjectVersionIdentity Object { get; set; }
        }

        /// <summary>
        /// The root comes first and the folder that holds the next item comes last.
        /// </summary>
        [DataMember(IsRequired = false, Name = "folders", Order = 0)]
        public FolderIdentity[] Folders { get; set; }

        /// <summary>
        /// The next unprocessed object, or null when the crawl continues from a folder.
        /// </summary>
        [DataMember(IsRequired = false, Name = "object", Order = 1)]
        public ObjectVersionIdentity Object { get; set; }

        public FolderIdentity Root => Folders.FirstOrDefault();

        /// <summary>
        /// If objects are waiting, the path leads to the parent of the front object; otherwise it
        /// leads to the top folder of the stack. The walk follows Parent links up and stops after
        /// the stack's bottom entry, which Last() returns because a stack enumerates from the top.
        /// With a chain C, B, A and A at the bottom, ids are gathered as [C, B, A] and reversed to
        /// [A, B, C].
        /// </summary>
        internal static Path Create(Stack<CrawlerFolder> folders, Queue<CrawlerObject> objects)
        {
            CrawlerFolder parent;
            CrawlerObject lastObject;
            if (objects.Count > 0)
            {
                // If some objects haven't been processed,
                // add the folders that contain the unprocessed objects to the path.
                if (folders.Count == 0)
                {
                    // Waiting objects need at least one folder on the stack, so an empty stack
                    // here is rejected.
                    throw new ArgumentException(nameof(folders));
                }
                lastObject = objects.Peek();
                parent = lastObject.Parent;
            }
            else if (folders.Count > 0)
            {
                lastObject = default;
                parent = folders.Peek();        // If only folders and no objects, add the last parent folder to the path.
            }
            else
            {
                // With both collections empty the loop below does not run, and the result has no
                // folders and no object.
                parent = default; // Should not happen - If we have no folders, we have no objects either.
                lastObject = default;
            }

            var ids = new List<FolderIdentity>();

            for (; parent != null; parent = parent.Parent)
            {
                ids.Add(parent.Identity);
                if (parent.Equals(folders.Last()))
                    break;
            }

            ids.Reverse();
            var path = new Path()
            {
                Folders = ids.ToArray(),
                Object = lastObject.Identity,
            };
            return path;
        }

        public IEnumerable<FolderIdentity> GetFoldersExceptRoot() => Folders.Skip(1);

        /// <summary>
        /// An object takes precedence over folders. Otherwise the last folder, the deepest one, is
        /// the segment.
        /// </summary>
        public LastSegment.Type GetLastSegment(out LastSegment segment)
        {
            if (Object != null)
            {
                segment = new LastSegment { Object = Object };
                return LastSegment.Type.Object;
            }
            else if (Folders.Any())
            {
                segment = new LastSegment { Folder = Folders.Last() };
                return LastSegment.Type.Folder;
            }
            segment = default;
            return LastSegment.Type.Empty;
        }

        public override bool Equals(object obj)
        {
            Path asThisType = obj as Path;
            if (asThisType == null) return false;
            if (object.ReferenceEquals(this, asThisType)) return true;

            // A missing folder array counts as empty, as in CrawlerPosition.Equals.
            var thisFolders = Folders ?? new FolderIdentity[0];
            var thatFolders = asThisType.Folders ?? new FolderIdentity[0];
            if (thisFolders.Length != thatFolders.Length) return false;
            if (!thisFolders.SequenceEqual(thatFolders)) return false;
            if (Object != asThisType.Object) return false;
            if (Root != asThisType.Root) return false;

            return true;
        }

#pragma warning disable RS1024
        public override int GetHashCode()
        {
            // Not really very good hash value here but about all that is practical...
            return ((Folders.Length * 127) + ((Object != null) ? Object.GetHashCode() : 0));
        }
#pragma warning restore RS1024
    }

    /// <summary>
    /// A depth-first work list: folders on a stack, objects in a first-in-first-out queue. A hash
    /// set keyed by folder identity keeps each folder on the stack at most once.
    /// </summary>
    internal class ProcessingQueue
    {
        public int StructureVersion { get; }
        private Stack<CrawlerFolder> Folders { get; }
        private Queue<CrawlerObject> KnownObjects { get; }

        public bool ItemsInQueue => Folders.Count > 0 || KnownObjects.Count > 0;
        public bool ObjectsInQueue => KnownObjects.Count > 0;
        /// <summary>
        /// A stack lists from the top, so the last element of the list is the bottom entry,
        /// normally the first folder pushed.
        /// </summary>
        public CrawlerFolder RootFolder => Folders?.ToList()?.LastOrDefault() ?? null;

        public ProcessingQueue(int currentStructureVersion)
            : this(currentStructureVersion, new Stack<CrawlerFolder>(), new Queue<CrawlerObject>())
        {

        }

        /// <summary>
        /// Mirrors the identities on the stack. Entries are added by TryTrackFolder and removed
        /// when a processed head is popped.
        /// </summary>
        HashSet<CrawlerFolder> foldersInStack = new HashSet<CrawlerFolder>();
        public ProcessingQueue
        (
            int currentStructureVersion,
            Stack<CrawlerFolder> folders,
            Queue<CrawlerObject> knownObjects
        )
        {
            StructureVersion = currentStructureVersion;
            Folders = folders;
            // Folders already on the given stack are tracked, so later pushes of the same identity
            // are ignored.
            foreach (var folder in Folders)
            {
                this.TryTrackFolder(folder);
            }
            KnownObjects = knownObjects;
        }

        /// <summary>
        /// First drops processed folders from the top, then marks the new top as processed and
        /// leaves it on the stack. The folder stays on the stack while its children are pushed
        /// above it. It is discarded when it comes back to the top after them.
        /// </summary>
        public bool TryPopFolder(out CrawlerFolder folder)
        {
            CrawlerFolder head = null;
            if (Folders.Count > 0)
                head = Folders.Peek();
            while (head != null && head.Processed)
            {
                Folders.Pop(); // Remove folder processed
                UntrackFolder(head);
                if (Folders.Count > 0)
                {
                    head = Folders.Peek();
                }
                else
                    head = null;
            }
            if (head != null)
            {
                // The processed copy replaces the entry in place. The tracking set still matches
                // it, because equality uses identity only.
                folder = Folders.Pop().AsProcessed();
                Folders.Push(folder);
                return true;
            }
            folder = null;
            return false;
        }

        public CrawlerObject PopObject()
            => KnownObjects.Dequeue();

        public void PushFolder(CrawlerFolder folder, CrawlerFolder parent)
        {
            // A folder whose identity is already on the stack is not pushed again.
            if (this.TryTrackFolder(folder))
            {
                Folders.Push(folder);
            }
        }

        public void PushObject(CrawlerObject objectToAdd)
            => KnownObjects.Enqueue(objectToAdd);

        /// <summary>
        /// Returns the queue's own stack, not a copy, for building a CrawlerPosition.
        /// </summary>
        public Stack<CrawlerFolder> GetFoldersForPosition()
        {
            return Folders;
        }

        public Queue<CrawlerObject> GetObjectsForPosition()
        {
            return KnownObjects;
        }

        /// <summary>
        /// Sums the derived weights of the folders not yet opened; objects add nothing. Folders
        /// weighing 0.25 and 0.125 give 0.375. The dictionary stays empty, so every weight is
        /// computed up its parent chain.
        /// </summary>
        public double GetUnprocessedWeight()
        {
            var knowns = new Dictionary<FolderIdentity, double>();


            double unprocessedWeight = 0.0;
            foreach (var folder in Folders)
            {
                if (!folder.Processed)
                {
                    unprocessedWeight += folder.GetWeigth(knowns);
                }
            }
            return unprocessedWeight;
        }

        /// <summary>
        /// Removes the folders at the end of <see cref="Folders"/> which are already processed.
        /// </summary>
        public void RemoveProcessedFolders()
        {
            CrawlerFolder head = null;
            if (Folders.Count > 0)
                head = Folders.Peek();
            // The same drain as in TryPopFolder, without taking a new folder afterwards.
            while (head != null && head.Processed)
            {
                Folders.Pop(); // Remove folder processed
                UntrackFolder(head);
                if (Folders.Count > 0)
                {
                    head = Folders.Peek();
                }
                else
                    head = null;
            }
        }

        private bool TryTrackFolder(CrawlerFolder folder)
        {
            // The lookup matches by identity, so a processed copy and an unprocessed entry count
            // as the same folder.
            if (foldersInStack.Contains(folder))
            {
                return false;
            }
            foldersInStack.Add(folder);
            return true;
        }

        private void UntrackFolder(CrawlerFolder folder)
        {
            foldersInStack.Remove(folder);
        }
    }
}
