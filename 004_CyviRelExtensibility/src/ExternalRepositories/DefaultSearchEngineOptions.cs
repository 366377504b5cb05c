namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Default options for search engine configuration.
    /// </summary>
    [System.Serializable]
    internal sealed class DefaultSearchEngineOptions : SearchEngineOptions
    {
        /// <summary>
        /// DtSearch is the default engine, which makes the metadata and filedata indexing options
        /// the ones that apply.
        /// </summary>
        public override SearchEngine Engine => SearchEngine.DtSearch;
        public override IdolOptions Idol => null;
    }
}
