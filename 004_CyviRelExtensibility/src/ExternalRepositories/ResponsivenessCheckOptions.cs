namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Responsiveness check options.
	/// </summary>
	public abstract class ResponsivenessCheckOptions : System.MarshalByRefObject
	{
		/// <summary>
		/// Responsiveness check enabled.
		/// </summary>
		public abstract bool Enabled { get; }

		/// <summary>
		/// Responsiveness check timeout in seconds.
		/// </summary>
		/// <remarks>
		/// If the timeout is reached with responsiveness checks, the connector is aborted and
		/// a log message is logged.
		///
		/// Timeout must be at least 10 seconds, because of crawling delays and timers
		/// checking at 1s intervals.
		///
		/// Set this to 0 to indicate that the default value is to be used.
		/// </remarks>
		public abstract uint TimeoutInSeconds { get; }

		/// <summary>
		/// Responsiveness check period in seconds.
		/// </summary>
		/// <remarks>
		/// This is the period responsiveness checks are done. Using smaller number
		/// produces unnecessarily many checks and larger number makes the checks
		/// less useful.
		///
		/// Suggested values are 300 seconds or 5 minutes.
		///
		/// Set this to 0 to indicate that the default value is to be used. Otherwise the value
		/// must at least 10 seconds.
		/// </remarks>
		public abstract uint CheckPeriodInSeconds { get; }

		/// <summary>
		/// Whether or not to report error messages to the Windows Event Log.
		/// </summary>
		/// <remarks>
		/// If the timeout is reached with responsiveness checks, the connector is aborted and
		/// a log message is logged.
		/// </remarks>
		public abstract bool ReportErrorsToEventLog { get; }
	}
}
