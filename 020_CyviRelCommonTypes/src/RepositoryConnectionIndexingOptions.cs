/*
 * Pairs a repository connection with four indexing switches for metadata, file data, combined
 * indexing and access control lists. Create takes every value from its arguments. CreateDisabled
 * turns all four off, which matches what a new instance already has.
 */
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {
    [NativeType("CMF_RepositoryConnectionIndexingOptions")]
    public class RepositoryConnectionIndexingOptions {
        /// <summary>
        /// The connection is stored by reference, not copied, and a null rc replaces the default
        /// instance with null.
        /// </summary>
        static public RepositoryConnectionIndexingOptions Create(RepositoryConnection rc, bool metadataIndexingEnabled, bool fileDataIndexingEnabled, bool combinedIndexingEnabled, bool indexAccessControlLists) {
            return new RepositoryConnectionIndexingOptions {
                RepositoryConnection = rc,
                MetadataIndexingEnabled = metadataIndexingEnabled,
                FileDataIndexingEnabled = fileDataIndexingEnabled,
                CombinedIndexingEnabled = combinedIndexingEnabled,
                IndexAccessControlLists = indexAccessControlLists
            };
        }

        /// <summary>
        /// The explicit falses equal the bool defaults, so the result differs from a new instance
        /// only in RepositoryConnection.
        /// </summary>
        static public RepositoryConnectionIndexingOptions CreateDisabled(RepositoryConnection rc) {
            return new RepositoryConnectionIndexingOptions {
                RepositoryConnection = rc,
                MetadataIndexingEnabled = false,
                FileDataIndexingEnabled = false,
                CombinedIndexingEnabled = false,
                IndexAccessControlLists = false
            };
        }

        /// <summary>
        /// Defaults to a new RepositoryConnection, so it reads non-null unless null is assigned or
        /// passed to a factory.
        /// </summary>
        public RepositoryConnection RepositoryConnection { get; set; } = new RepositoryConnection();

        [NativeMember(Name = "MetadataIndexingEnabled")]
        public bool MetadataIndexingEnabled { get; set; }

        [NativeMember(Name = "FileDataIndexingEnabled")]
        public bool FileDataIndexingEnabled { get; set; }

        [NativeMember(Name = "CombinedIndexingEnabled")]
        public bool CombinedIndexingEnabled { get; set; }

        /// <summary>
        /// The C# name is spelled out, while the native name is IndexACLs.
        /// </summary>
        [NativeMember(Name = "IndexACLs")]
        public bool IndexAccessControlLists { get; set; }
    }
}
