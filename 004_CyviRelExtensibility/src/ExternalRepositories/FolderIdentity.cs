/*
 * Folder identity compared by Id string: Equals and GetHashCode use Id alone, and the shared
 * comparers give ordering and equality for sorting and lookup. IsValid demands only a non-null Id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class FolderIdentity : Identity
    {
        public static IComparer<FolderIdentity> Comparer { get; } = new ComparerImplementation();

        /// <summary>
        /// Both this and Comparer are instances of the same class, which implements both
        /// interfaces.
        /// </summary>
        public static IEqualityComparer<FolderIdentity> EqualityComparer { get; } = new ComparerImplementation();

        public FolderIdentity( string id )
            : base( id )
        {
        }

        public override bool IsValid()
        {
            return Id != null;
        }

        public override bool Equals( object obj )
        {
            if (!(obj is FolderIdentity objIdentity))
                return false;
            return objIdentity.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        private class ComparerImplementation :
            IEqualityComparer<FolderIdentity>,
            IComparer<FolderIdentity>
        {
            /// <summary>
            /// Null Ids sort before non-null ones; otherwise invariant-culture string order
            /// applies, so null comes before a, which comes before b. Two null Ids reach
            /// string.Compare, which returns 0. A null argument that is not the same reference as
            /// the other throws.
            /// </summary>
            public int Compare( FolderIdentity x, FolderIdentity y )
            {
                // First the "same object" check.
                if ( ReferenceEquals( x, y ) )
                    return 0;
                else if ( x.Id == null && y.Id != null )
                    return -1;
                else if ( x.Id != null && y.Id == null )
                    return 1;
                else
                    return string.Compare( x.Id, y.Id, StringComparison.InvariantCulture );
            }

            public bool Equals( FolderIdentity x, FolderIdentity y )
            {
                // Tolerates nulls: a null identity equals an identity whose Id is null.
                return x?.Id == y?.Id;
            }

            public int GetHashCode( FolderIdentity obj )
            {
                return obj.Id.GetHashCode();
            }
        }
    }
}
