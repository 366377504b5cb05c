/*
 * Identifies one version of an object by type, ID and version, optionally within an external
 * repository, and gives it value equality so instances work as dictionary or set keys.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CyviRel.ServerBackends.Common.Model
{
    public class ObjVer
    {
        [Required]
        public int Type { get; set; }

        [Required]
        public int Id { get; set; }

        [Required]
        public int Version { get; set; }

        public string ExternalRepositoryName { get; set; }

        public string ExternalRepositoryObjectId { get; set; }

        /// <summary>
        /// Equal only when all five properties match. String comparison is ordinal, and two null
        /// repository values count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is ObjVer ver &&
                   Type == ver.Type &&
                   Id == ver.Id &&
                   Version == ver.Version &&
                   ExternalRepositoryName == ver.ExternalRepositoryName &&
                   ExternalRepositoryObjectId == ver.ExternalRepositoryObjectId;
        }

        public override int GetHashCode()
        {
            // Hashes the same five fields that Equals compares, so equal objects always get equal
            // hashes. The multiply-add wraps on overflow in an unchecked context.
            int hashCode = 736077409;
            hashCode = hashCode * -1521134295 + Type.GetHashCode();
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + Version.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ExternalRepositoryName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ExternalRepositoryObjectId);
            return hashCode;
        }

        /// <summary>
        /// Lists Id before Type, unlike the declaration order. For example, Type 0, Id 5, Version 2
        /// with no repository gives "Id=5, Type=0, Version=2, ExternalRepositoryName=,
        /// ExternalRepositoryObjectId=".
        /// </summary>
        public override string ToString()
        {
            return
                $"{nameof(Id)}={Id}, " +
                $"{nameof(Type)}={Type}, " +
                $"{nameof(Version)}={Version}, " +
                $"{nameof(ExternalRepositoryName)}={ExternalRepositoryName}, " +
                $"{nameof(ExternalRepositoryObjectId)}={ExternalRepositoryObjectId}";
        }
    }
}
