using System.Collections.Generic;
using System;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using Newtonsoft.Json;
using MFilesAPI;
using static SolviVio.Configuration.SecurityAttribute;

namespace CyviRel.Extensibility.Framework.Applications
{
    public partial class ConfigurableService<TConfig>
    {
        /// <summary>
        /// Suffix marking that the preceding path segment is a collection; PathToUnique expands it
        /// into one path per element.
        /// </summary>
        private const string ArrayMarker = "[*]";

        /// <summary>
        /// Masked value shown in place of a stored password; when it comes back unchanged on save,
        /// the old password is kept.
        /// </summary>
        private const string PasswordDisplayValue = "****";

        // Cached paths for JSON fields which have security attribute active.
        private Dictionary<Type, PathContainer> cachedSecurityJsonPathsByType = new Dictionary<Type, PathContainer>();
 
        /// <summary>
        /// Container for the JSON paths of properties with security settings.
        /// </summary>
        private class PathContainer
        {
            /// <summary>
            /// Paths for password properties.
            /// </summary>
            public List<string> PasswordPaths { get; set; } = new List<string>();

            /// <summary>
            /// Paths for fields that require sys admin to change.
            /// </summary>
            public List<string> SysAdminPaths { get; set; } = new List<string>();
        }
    }
}
