namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Base class for search engine's content limits.
    /// </summary>
    public abstract class SearchEngineContentLimits : System.MarshalByRefObject
    {
        /// <summary>
        /// Maximum length of data in a single field in kilobytes.
        /// </summary>
        public abstract uint MaxFieldLengthKb { get; }

        /// <summary>
        /// Number of kilobytes that form a content segment when
        /// content is fetched in data length / size sampling.
        /// </summary>
        public abstract uint SamplingFieldLengthKb { get; }

        /// <summary>
        /// File versions with over the number of subfiles that will not
        /// be indexed and only the metadata will be searchable.
        /// </summary>
        /// <remarks>This is disabled by setting this <see cref="uint.MaxValue"/>.</remarks>
        public abstract uint MaxSubFileCount { get; }

        /// <summary>
        /// File total subfile limit in kilobytes. If combined subfile length is over
        /// the limit, subfiles will not be indexed with their file data.
        /// </summary>
        /// <remarks>This is disabled by setting this <see cref="uint.MaxValue"/>.</remarks>
        public abstract uint MaxTotalSubFileLengthKb { get; }

        /// <summary>
        /// Total size in kilobytes a file version's indexed file information can contain, including
        /// subfiles, before other file content is truncated.
        /// </summary>
        /// <remarks>This is disabled by setting this <see cref="uint.MaxValue"/>.</remarks>
        public abstract uint MaxTotalFileDataLengthKb { get; }
    }
}
