namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Responsiveness check options with default values.
	/// </summary>
	public class DefaultResponsivenessCheckOptions : ResponsivenessCheckOptions
	{
		/// <summary>
		/// Check enabled by default.
		/// </summary>
		public override bool Enabled => true;

		/// <summary>
		/// Timeout of 60s.
		/// </summary>
		public override uint TimeoutInSeconds => 60;

		/// <summary>
		/// Check period of 5 minutes.
		/// </summary>
		public override uint CheckPeriodInSeconds => 300;

		/// <summary>
		/// Report errors to log by default.
		/// </summary>
		public override bool ReportErrorsToEventLog => true;
	}
}
