namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Additional helpers for <see cref="LoggingSensitivityLevel"/>.
	/// </summary>
	public static class LoggingSensitivityLevelExtensions
	{
		/// <summary>
		/// Determines whether the provided <paramref name="dataSensitivity"/> is appropriate for logging in this allowed sensitivity level.
		/// </summary>
		/// <param name="allowedSensitivity">Sensitivity level defining what is allowed.</param>
		/// <param name="dataSensitivity">Sensitivity level of the data.</param>
		/// <returns>True if the data with <paramref name="dataSensitivity"/> may be logged and written to the log files.</returns>
		public static bool CanLogData(this LoggingSensitivityLevel allowedSensitivity, LoggingSensitivityLevel dataSensitivity)
		{
			// Lower enum values are more sensitive: data may be logged when its level is the same
			// as the allowed level or higher. For example, an allowed level of Normal permits any
			// data at Normal or above.
			return allowedSensitivity <= dataSensitivity;
		}

		/// <summary>
		/// Whether the current <see cref="LoggingSensitivityLevel"/> allows sensitive data to be logged.
		/// </summary>
		/// <param name="sensitivityLevel">Logging sensitivity level.</param>
		/// <returns>True if sensitive data may be logged.</returns>
		public static bool IsLoggingSensitiveDataAllowed(this LoggingSensitivityLevel sensitivityLevel)
		{
			// Same rule as CanLogData for data at Sensitive: true for Sensitive and every level
			// ordered below it; Normal and Low are not allowed.
			return sensitivityLevel <= LoggingSensitivityLevel.Sensitive;
		}
	}
}
