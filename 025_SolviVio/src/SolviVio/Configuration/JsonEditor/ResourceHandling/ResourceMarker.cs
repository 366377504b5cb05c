using System;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;

namespace SolviVio.Configuration.JsonEditor.ResourceHandling
{
    /// <summary>
    /// Marker for resource strings.
    /// </summary>
    public static class ResourceMarker
    {
        /// <summary>
        /// String marking a string as a resource.
        /// </summary>
        public const string Id = "$$";

        /// <summary>
        /// String marking a resource suffix.
        /// </summary>
        /// <remarks>
        /// THe prefix nees to be appended to resolve the full identifier
        /// e.g. via <see cref="ResourceMarker.ResolveText(string, string, ResourceManager)"/>.
        /// </remarks>
        public const string Suffix = "$$$";

        /// <summary>
        /// The suffix alternative is listed before the id alternative so "$$$abc" matches as a
        /// suffix; with "$$" first, the match would start there and treat "$abc" differently.
        /// </summary>
        private static Regex multiRegex = new Regex
        (
            "(?:" + Regex.Escape( ResourceMarker.Suffix ) + "|" + Regex.Escape( ResourceMarker.Id ) + @")\w+"
        );

        /// <summary>
        /// Gets text replacing all <see cref="ResourceMarker.Id"/>s with texts from the <paramref name="resources"/>.
        /// </summary>
        /// <param name="value">The value with markers.</param>
        /// <param name="prefix">A prefix to append to <see cref="ResourceMarker.Suffix"/>s or an empty string.</param>
        /// <param name="resources">A <see cref="ResourceManager"/> to resolve resources or <c>null</c>.</param>
        /// <returns>The value with markers if <see cref="ResourceManager"/> is <c>null</c>, or with resource texts.</returns>
        /// <remarks>Prefix has no effect when <paramref name="resources"/> is <c>null</c>.</remarks>
        public static string ResolveText(string value, string prefix = "", ResourceManager resources = null)
        {
            // Without a ResourceManager, or with blank text, markers are returned unresolved.
            if (resources != null && !string.IsNullOrWhiteSpace(value))
            {
                return multiRegex.Replace(value , match =>
                {
                    string result = null;
                    // A match from the regex always starts with "$$", so GetResourceId returns
                    // non-null here; "$$$name" becomes prefix + "name", and "$$name" becomes
                    // "name".
                    var resource = ResourceMarker.GetResourceId(match.Value, prefix);
                    if (resource != null)
                        result = resources.GetString(resource);
                    if (result != null) return result;
                    // When the whole value is a single unresolved marker the result is null, and
                    // Regex.Replace inserts nothing for it, giving an empty string.
                    if (value == match.Value)
                        return null;
                    // An unresolved marker inside longer text is written back as "$$" plus the
                    // resolved id, so "$$$x" with prefix "p." becomes "$$p.x", with the prefix
                    // already applied.
                    return ResourceMarker.Id + resource;
                });
            }

            return value;
        }
        /// <summary>
        /// Check if the given string is a resource name or ID.
        /// </summary>
        /// <param name="value">The string to check.</param>
        /// <param name="prefix">A string to prefix for resolving resource suffix.</param>
        /// <returns>The resource ID.</returns>
        public static string GetResourceId(string value, string prefix = "")
        {
            // The suffix is checked first because every "$$$" string also starts with "$$" and
            // would otherwise be read as an id.
            if (IsResourceSuffix(value))
            {
                return prefix + value.Substring(ResourceMarker.Suffix.Length);
            }
            else if (IsResourceId(value))
            {
                return value.Substring(ResourceMarker.Id.Length);
            }
            return null;
        }

        /// <summary>
        /// Check if the given string is an ID of a resource.
        /// </summary>
        /// <param name="s">Chek if the given string is a resource name.</param>
        /// <returns></returns>
        public static bool IsResourceId(string s)
        {
            return s != null && s.StartsWith(ResourceMarker.Id);
        }

        /// <summary>
        /// Check if the given string is a resource suffix
        /// that needs to be appended to resolve the full identifier.
        /// </summary>
        /// <param name="s">The string to test.</param>
        /// <returns></returns>
        public static bool IsResourceSuffix(string s)
        {
            return s != null && s.StartsWith(ResourceMarker.Suffix);
        }
    }
}
