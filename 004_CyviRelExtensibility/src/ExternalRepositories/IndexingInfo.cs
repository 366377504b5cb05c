/*
 * Indexing data holding one optional last-change timestamp.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Indexing info
    /// </summary>
    [Serializable]
    public class IndexingInfo
    {
        /// <summary>
        /// May be null, since nothing requires a value.
        /// </summary>
        public DateTime? LastChange { get; set; }
    }
}
