namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Default logging options, i.e. what the server uses if logging is not configured at all.
	/// </summary>
	public class DefaultLoggingOptions : LoggingOptions
	{
		/// <summary>
		/// Logging enabled by default and cannot be disabled.
		/// </summary>
		public override bool Enabled => true;

		/// <summary>
		/// Default error level is errors only.
		/// </summary>
		public override ErrorReportingLevel LoggingLevel => ErrorReportingLevel.Error;

		/// <summary>
		/// If not defined, e-mail addresses and similar texts with potential personal / sensitive data are not written to the log.
		/// </summary>
		public override LoggingSensitivityLevel SensitivityLevel => LoggingSensitivityLevel.Normal;
	}
}
