using System.Collections.Generic;

namespace SolviVio.Common
{
    /// <summary>
    /// Extension methods for ObjVerEx collections.
    /// </summary>
    public static class ObjVerExCollectionExtensionMethods
    {
        /// <summary>
        /// Ensures that all of the items in the collection of <see cref="ObjVerEx"/> 
        /// are loaded.
        /// </summary>
        /// <param name="objVerExs">The object versions.</param>
        /// <param name="allowMissing">Whether to allow items to be missing.</param>
        public static void EnsureAllLoaded(this IEnumerable<ObjVerEx> objVerExs, bool allowMissing = false)
        {
            // Forwards to the static ObjVerEx.EnsureAllLoaded; allowMissing defaults to false, so
            // callers must opt in to tolerate missing items.
            ObjVerEx.EnsureAllLoaded(objVerExs, allowMissing);
        }
        
        /// <summary>
        /// Refreshes all data for a collection of <see cref="ObjVerEx"/>.
        /// </summary>
        public static void RefreshAll
        (
            IEnumerable<ObjVerEx> objVerExs
        )
        {
            // Forwards the whole collection to ObjVerEx.RefreshAll in one call.
            ObjVerEx.RefreshAll(objVerExs);
        }
    }
}
