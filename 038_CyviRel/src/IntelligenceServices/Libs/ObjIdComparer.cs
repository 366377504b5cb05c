/*
 * Compares M-Files object identifiers by value so they can serve as dictionary keys. Two IDs are
 * equal when their numeric ID, object type, external repository name and external object ID all
 * match. The hash mixes the same four fields, so equal IDs always hash alike; a null external
 * field adds nothing to the hash.
 */
using System;
using System.Collections.Generic;
using MFilesAPI;


namespace CyviRel.IntelligenceServices.Libs
{
    public class ObjIdComparer : IEqualityComparer<ObjID>
    {
        public bool Equals(ObjID x, ObjID y)
        {
            return x.ID == y.ID
                && x.Type == y.Type
                && x.ExternalRepositoryName == y.ExternalRepositoryName
                && x.ExternalRepositoryObjectID == y.ExternalRepositoryObjectID;
        }

        public int GetHashCode(ObjID objId)
        {
            // Wraps on overflow, so the repeated multiplication by 397 cannot throw in a checked
            // build.
            unchecked
            {
                var hashCode = 37;
                hashCode *= 397;
                hashCode += objId.ID.GetHashCode();
                hashCode *= 397;
                hashCode += objId.Type.GetHashCode();
                hashCode *= 397;
                if (objId.ExternalRepositoryName != null)
                {
                    hashCode += objId.ExternalRepositoryName.GetHashCode();
                }
                hashCode *= 397;
                if (objId.ExternalRepositoryObjectID != null)
                {
                    hashCode += objId.ExternalRepositoryObjectID.GetHashCode();
                }
                return hashCode;
            }
        }
    }
}
