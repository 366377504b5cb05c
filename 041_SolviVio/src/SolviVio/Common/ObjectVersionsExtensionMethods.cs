using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Common
{
    /// <summary>
    /// Extension methods for <see cref="ObjectVersions"/>.
    /// </summary>
    public static class ObjectVersionsExtensionMethods
    {
        /// <summary>
        /// Converts the object versions to the <see cref="ObjVerEx"/> objects.
        /// </summary>
        /// <param name="objectVersions">The object versions.</param>
        /// <param name="vault">The vault.</param>
        /// <returns>The object versions as ObjVerEx objects.</returns>
        public static List<ObjVerEx> ToObjVerExs(this ObjectVersions objectVersions, Vault vault)
        {
            // Each ObjectVersion becomes an ObjVerEx bound to the given vault; an empty collection
            // gives an empty list.
            return objectVersions
                .Cast<ObjectVersion>()
                .Select((objectVersion) => new ObjVerEx(vault, objectVersion))
                .ToList();
        }

        /// <summary>
        /// Converts the object versions to the <see cref="Lookups"/>.
        /// </summary>
        /// <param name="objectVersions">The object versions.</param>
        /// <param name="vault">The vault.</param>
        /// <returns>The object versions as lookups.</returns>
        public static Lookups ToLookups(this ObjectVersions objectVersions, Vault vault)
        {
            var lookups = new Lookups();
            foreach (ObjectVersion objectVersion in objectVersions)
            {
                // Index -1 appends each lookup at the end, keeping the order of the source
                // versions.
                lookups.Add(-1, new Lookup()
                {
                    Deleted = objectVersion.Deleted,
                    DisplayValue = objectVersion.Title,
                    Item = objectVersion.ObjVer.ID,
                    ObjectType = objectVersion.ObjVer.Type,
                    Version = objectVersion.ObjVer.Version,
                    ItemGUID = objectVersion.ObjectGUID,
                });
            }
            // Returns an empty Lookups when there are no versions, never null.
            return lookups;
        }
    }
}
