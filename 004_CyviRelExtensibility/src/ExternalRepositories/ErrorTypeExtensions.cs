namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Helper extensions around <see cref="ErrorType"/>.
	/// </summary>
	public static class ErrorTypeExtensions
	{
		/// <summary>
		/// Whether the error is expected to cause the current connector session (read: server session or similar) to be terminated.
		/// </summary>
		/// <remarks>
		/// For any error where this method returns true, the only safe thing is to dispose of the situation and tear the
		/// server session or equivalent down. After a transient error of this kind, the new server session should be created.
		/// </remarks>
		/// <param name="error">Error.</param>
		/// <returns>True if the session cannot be safely used to perform any operations.</returns>
		public static bool IsSessionTransient(this ErrorType error)
		{
			// Only authentication and external class errors keep the session usable; every other
			// error type, including ones added later, is treated as ending the session.
			switch (error)
			{
				case ErrorType.Authentication:
				case ErrorType.ExternalClass:
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// Whether the error is considered transient only if the state of the external repository has changed since last request.
		/// </summary>
		/// <returns>True if the connector should wait before trying again.</returns>
		public static bool IsLikelyExternallyTransient(this ErrorType error)
		{
			// Only network errors are treated as worth retrying after a wait.
			if (ErrorType.Network == error)
			{
				return true;
			}

			return false;
		}
	}
}
