using System.Globalization;
using System.Resources;

namespace CyviRel.Resources
{
    /// <summary>
    /// Localized strings of the sign-in dialog, read from the embedded Strings resources.
    /// </summary>
    internal static class Strings
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager =>
            resourceManager ?? (resourceManager = new ResourceManager("CyviRel.Resources.Strings", typeof(Strings).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string CompleteAuthInBrowser => ResourceManager.GetString("CompleteAuthInBrowser", Culture);

        internal static string DialogCancelButton => ResourceManager.GetString("DialogCancelButton", Culture);
    }

    /// <summary>
    /// Culture helpers for the resources.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// The culture of the user interface of the calling thread.
        /// </summary>
        internal static CultureInfo GetCurrentCultureInfo()
        {
            return CultureInfo.CurrentUICulture;
        }
    }
}
