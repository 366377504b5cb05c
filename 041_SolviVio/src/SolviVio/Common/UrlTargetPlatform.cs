namespace SolviVio.Common
{
    /// <summary>
    /// Reports url platform type.
    /// </summary>
    public enum UrlTargetPlatform
    {
        /// <summary>
        /// No relevant platform is detected.
        /// </summary>
        Undefined,
        /// <summary>
        /// The url is appropriate for desktop M-Files client application.
        /// </summary>
        Desktop,
        /// <summary>
        /// The url is appropriate for web access.
        /// </summary>
        Web,
        /// <summary>
        /// The url is appropriate for mobile M-Files client application.
        /// </summary>
        Mobile,
        /// <summary>
        /// The url is appropriate for vNext client application.
        /// </summary>
        VnextWeb
    }
}
