using System;

namespace SolviVio
{
	/// <summary>
	/// An exception thrown to explicitly request that the script execution is to be cancelled.
	/// </summary>
	public class ScriptCancellationException
		: ApplicationException
	{

		/// <summary>
		/// Instantiates a new cancellation.
		/// </summary>
		/// <param name="message">The cancellation message.</param>
		public ScriptCancellationException(string message) : base(message) { }
	}
}
