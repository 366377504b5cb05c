using System;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// Settings of a task processor that runs the tasks it gets in batches, with several batches and
	/// jobs at the same time.
	/// </summary>
	public class AppTaskBatchProcessorSettings
		: AppTaskProcessorSettings
	{
		/// <summary>How many batches may be processing at the same time.</summary>
		public int MaxConcurrentBatches { get; set; } = 1;

		public override void Validate()
		{
			base.Validate();
			if (this.MaxConcurrentBatches < 1)
				throw new ArgumentOutOfRangeException(nameof(this.MaxConcurrentBatches));
		}
	}
}
