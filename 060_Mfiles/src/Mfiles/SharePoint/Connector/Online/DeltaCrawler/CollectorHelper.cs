using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    /// <summary>
    /// Helpers shared by change collection for turning already queued folders into change location
    /// ids to pass on as locations to skip.
    /// </summary>
    public static class CollectorHelper
    {
        /// <summary>
        /// Extracts unique change locations from folder identity wrappers if available.
        /// Returns empty list if no change location ids available.
        /// </summary>
        /// <param name="folderIdentities">Folder identities for which to get change location ids.</param>
        /// <returns>List of change location GUIDs. Empty list if no change location ids available.</returns>
        public static IEnumerable<Guid> GetLocationIdsIfAvailable(IEnumerable<FolderIdentityWrapper> folderIdentities)
        {
            // Wrappers without a location id are dropped, so an empty or all-null input gives an
            // empty list, never null.
            List<Guid> locationsToSkip = folderIdentities.Where(n => n.ChangeLocationId.HasValue).Select(n => n.ChangeLocationId.Value).ToList();
            // GUIDS cannot be null
            return locationsToSkip;
        }
    }
}
