using CyviRel.Extensibility.Applications;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Looks up an installed application extension by its alias.
    /// </summary>
    internal static class ApplicationExtensionAccessExtensions
    {
        /// <summary>
        /// Returns the extension the server hands to the setter, or null when none is installed
        /// under the alias.
        /// </summary>
        public static T GetApplicationExtensionByAlias<T>(this IApplicationExtensionAccess access, string alias, string configuration) where T : class
        {
            T extension = null;
            access.InstallApplicationExtensionSetterByAlias<T>(alias, configuration, x => extension = x);
            return extension;
        }
    }
}
