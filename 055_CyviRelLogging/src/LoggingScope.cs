using System;
using NLog;

namespace CyviRel.Logging
{
	/// <summary>
	/// Sets the logging information for the thread.
	/// </summary>
	public class LoggingScope : IDisposable
	{
		/// <summary>
		/// Construct a new logging scope.
		/// </summary>
		/// <param name="loggingInfo">Information on the connection.</param>
		public LoggingScope(ConnectionLoggingInfo loggingInfo)
		{
			// Replaces all five diagnostic values on the current thread, removing any that the
			// info leaves null, so earlier connection values do not leak into this scope.
			MfLogManager.UpdateThreadInformation(loggingInfo);
		}

		/// <summary>
		/// When the scope is closed, clear the scope's values.
		/// </summary>
		public void Dispose()
		{
			// Clears the whole thread context, not just the values set above. Nested scopes or
			// context set elsewhere are lost too.
			MappedDiagnosticsContext.Clear();
		}
	}
}
