/*
 * Plain list of ObjectVersionData, created empty or from any sequence.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Collection of <see cref="ObjectVersionData"/> objects.
    /// </summary>
    [Serializable]
    [EditorBrowsable( EditorBrowsableState.Never )]
    public class ObjectVersionDataCollection : Collection<ObjectVersionData>
    {
        public ObjectVersionDataCollection()
        {
        }

        /// <summary>
        /// ToList runs the sequence once and wraps the new list, so later changes to the source are
        /// not seen; a null sequence throws.
        /// </summary>
        public ObjectVersionDataCollection( IEnumerable<ObjectVersionData> objects )
            : base( objects.ToList() )
        {
        }
    }
}
