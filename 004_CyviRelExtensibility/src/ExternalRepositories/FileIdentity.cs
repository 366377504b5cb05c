/*
 * Identity of a file that equals another FileIdentity exactly when their Id strings match.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FileIdentity : Identity
    {
        public FileIdentity( string id )
            : base( id )
        {
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FileIdentity objIdentity))
                return false;
            return objIdentity.Id == this.Id;
        }

        public override int GetHashCode()
        {
            // Matches Equals by hashing Id alone; a null Id throws here.
            return this.Id.GetHashCode();
        }
    }
}
