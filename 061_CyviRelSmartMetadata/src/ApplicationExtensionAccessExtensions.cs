using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CyviRel.Extensibility.Applications;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Looks up an installed application extension by its alias.
    /// </summary>
    internal static class ApplicationExtensionAccessExtensions
    {
        /// <summary>
        /// The extensions the server handed to the setters installed through each access, by alias and configuration.
        /// </summary>
        private static readonly ConditionalWeakTable<IApplicationExtensionAccess, Dictionary<string, object>> extensions =
            new ConditionalWeakTable<IApplicationExtensionAccess, Dictionary<string, object>>();

        /// <summary>
        /// Returns the extension the server handed to the setter, or null when none is installed
        /// under the alias. The setter is installed once per alias and configuration; the server
        /// hands it the extension whenever that changes.
        /// </summary>
        public static T GetApplicationExtensionByAlias<T>(this IApplicationExtensionAccess access, string alias, string configuration) where T : class
        {
            var installed = extensions.GetOrCreateValue(access);
            var key = alias + "\n" + configuration;
            lock (installed)
            {
                if (!installed.ContainsKey(key))
                {
                    installed[key] = null;
                    access.InstallApplicationExtensionSetterByAlias<T>(alias, configuration, x => { lock (installed) installed[key] = x; });
                }
                return installed[key] as T;
            }
        }
    }
}
