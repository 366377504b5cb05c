using System;

namespace SolviVio
{

	/// <summary>
	/// This is a return object containing all relevant information from a extension method or event handler.
	/// Essentially a structure (rather than a class).
	/// </summary>
	public class ScriptResult
	{
		/// <summary>
		/// If an error exists this will be true.
		/// </summary>
		public bool Error
		{
			// The only error signal is a non-null Exception; there is no separate flag.
			get
			{
				return this.Exception != null;
			}
		}

		/// <summary>
		/// Holds the error message.  If <see cref="Error"/> then it is what the Exception.Message parameter would contain
		/// otherwise it is "".
		/// </summary>
		public string ErrorMessage
		{
			// Returns an empty string instead of null when there is no error, so callers can
			// concatenate without null checks.
			get
			{
				if (!this.Error)
					return "";

				// Safe from null only because Error was checked first.
				return this.Exception.Message;
			}
		}

		/// <summary>
		/// Non-null value if an error has occurred.  If so then the error was thrown internally by the script.
		/// </summary>
		public Exception Exception { get; internal set; }

		/// <summary>
		/// VaultExtensionMethodOutput.
		/// </summary>
		public string VaultExtensionMethodOutput { get; internal set; }

		/// <summary>
		/// If set to true, the state transition can continue.
		/// </summary>
		public bool AllowAutomaticStateTransition { get; internal set; }

		/// <summary>
		/// Next state ID after processing the state.
		/// </summary>
		public int NextStateID { get; internal set; }

		/// <summary>
		/// ConditionsOK.  Not used.
		/// </summary>
		public bool ConditionsOK { get; internal set; }

		/// <summary>
		/// True if the continuation of the processing (such as a state transition or check-in) 
		/// can continue processing.
		/// </summary>
		public bool ValidationOK { get; internal set; }

		/// <summary>
		/// True if the script requested cancellation of the operation (i.e. O_PermissionDenied exception)
		/// </summary>
		public bool ScriptCancelled { get; internal set; }

		/// <summary>
		/// Holds a message (from the <see cref="Exception"/> import).
		/// </summary>
		public string Message { get; internal set; }

		/// <summary>
		/// Result for an anonymous vault extension method.
		/// </summary>
		public AnonymousExtensionMethodResult VaultAnonymousExtensionMethodOutput { get; internal set; }

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ScriptResult()
		{
			// The defaults permit the operation to continue: validation passes and nothing is
			// cancelled.
			this.Message = "";
			this.ValidationOK = true;
			this.ConditionsOK = true;
			this.ScriptCancelled = false;
			this.AllowAutomaticStateTransition = false;
			// -1 means no next state was chosen.
			this.NextStateID = -1;
			// An empty string, not null, so output can be written without a null check.
			this.VaultExtensionMethodOutput = "";
			this.Exception = null;
			this.VaultAnonymousExtensionMethodOutput = null;
		}
	}
}
