/*
 * Read-only settings for indexing repositories: which repositories are indexed, an object filter,
 * and hour intervals for change checks and full re-evaluation.
 */
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Configuration
{
    public interface IIndexingConfiguration
    {
        bool Enabled { get; }
        bool IndexDocumentVault { get; }
        List<string> IndexedRepositoryIds { get; }
        FilterCriteria ObjectFilterCriteria { get; }
        /// <summary>
        /// Both intervals are unsigned, so they cannot be negative, but zero is allowed by the
        /// type.
        /// </summary>
        uint ChangeCheckIntervalInHours { get; }
        uint FullReEvaluationIntervalInHours { get; }
        bool SkipObjectVersionsCreatedByServer { get; }

    }
}
