/*
 * Deserialized status body; missing values stay null because both are nullable.
 */
using System;

namespace CyviRel.SemanticIndexing.Models
{
    public class EmbeddingStatusResponse
    {
        public long? WaitingTotal { get; set; }
        public DateTimeOffset? OldestTimestamp { get; set; }
    }
}
