/*
 * List of folder identities, created empty or wrapping a given list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Collection of folders identified by their ID.
    /// </summary>
    [Serializable]
    public class FolderIdentityCollection : Collection<FolderIdentity>
    {
        public FolderIdentityCollection()
        {
        }

        /// <summary>
        /// The base wraps the list rather than copying it, so changes made through either one show
        /// in the other.
        /// </summary>
        public FolderIdentityCollection( IList<FolderIdentity> folders )
            : base( folders )
        {
        }
    }
}
