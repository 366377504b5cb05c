namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Configures how log messages are shown.
	/// </summary>
	public abstract class LoggingOptions : System.MarshalByRefObject
	{
		/// <summary>
		/// Whether logging should be enabled or not.
		/// </summary>
		/// <remarks>This is being ignored and logging is always enabled.</remarks>
		public abstract bool Enabled { get; }

		/// <summary>
		/// How much to log.
		/// </summary>
		public abstract ErrorReportingLevel LoggingLevel { get; }

		/// <summary>
		/// What kind of sensitive data with potentially personal information to log.
		/// </summary>
		/// <remarks>e-mail addresses are considered personal information, even though they may not contain a real name and be anonymous.</remarks>
		public abstract LoggingSensitivityLevel SensitivityLevel { get; }
	}
}
