/*
 * Plain list of FolderData, created empty or from any sequence.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Collection of <see cref="FolderData"/> objects.
    /// </summary>
    [Serializable]
    [EditorBrowsable( EditorBrowsableState.Never )]
    public class FolderDataCollection : Collection<FolderData>
    {
        public FolderDataCollection()
        {
        }

        /// <summary>
        /// ToList runs the sequence once and wraps the new list, so later changes to the source are
        /// not seen; a null sequence throws.
        /// </summary>
        public FolderDataCollection( IEnumerable<FolderData> folders )
            : base( folders.ToList() )
        {
        }
    }
}
