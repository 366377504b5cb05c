/*
 * Holds a set of boolean options and an optional UTC cutoff time, passed around as one object; it
 * has no logic.
 */
using System;

namespace CyviRel.BatchProcessor.Models
{
	public class ManagedObjectsSearchParams
	{
		public bool IsEvaluation { get; set; }
		public bool SkipAddingAnalyzed { get; set; }
		public bool CheckDuplicates { get; set; }
		public bool ProcessEmptyFiles { get; set; }
		public bool StartFromBeginning { get; set; }
		public bool SearchLastModified { get; set; }
		public DateTime? LastModifiedSinceUtc { get; set; }
		public bool SkipProcessorReregistration { get; set; }
	}
}
