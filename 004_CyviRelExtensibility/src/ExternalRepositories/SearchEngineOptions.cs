namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Options for M-Files's search engine configuration.
    /// </summary>
    public abstract class SearchEngineOptions : System.MarshalByRefObject
    {
        /// <summary>
        /// Which search engine to use, if the server supports it in the current M-Files installation.
        /// </summary>
        public abstract SearchEngine Engine { get; }

        /// <summary>
        /// Idol options.
        /// </summary>
        public abstract IdolOptions Idol { get; }
    }
}
