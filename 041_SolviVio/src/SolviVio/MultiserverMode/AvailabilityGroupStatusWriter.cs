using System;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// Writer for application status information in an availability group online instance.
	/// No longer needed; kept for the applications that still name it.
	/// </summary>
	[Obsolete("AvailabilityGroupStatusWriter is no longer needed and should not be used.")]
	public class AvailabilityGroupStatusWriter
	{
	}
}
