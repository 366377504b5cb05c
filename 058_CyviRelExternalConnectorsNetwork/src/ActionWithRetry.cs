using System;
using System.Threading;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Runs directory calls that may fail for a moment (a domain controller that does not answer)
	/// again a few times before giving up.
	/// </summary>
	internal static class ActionWithRetry
	{
		private const int Attempts = 3;

		private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds( 200 );

		/// <summary>
		/// Returns the result of the first attempt that succeeds; the error of the last attempt is
		/// thrown when all fail.
		/// </summary>
		public static T WithRetry<T>( ConnectorDiagnostics diagnostics, Func<T> action, string actionName )
		{
			for ( int attempt = 1; ; attempt++ )
			{
				try
				{
					return action();
				}
				catch ( Exception ex ) when ( attempt < Attempts && !( ex is OperationCanceledException ) )
				{
					diagnostics?.ReportText( $"{actionName} failed on attempt {attempt}, retrying: {ex.Message}" );
					Thread.Sleep( Delay );
				}
			}
		}
	}
}
