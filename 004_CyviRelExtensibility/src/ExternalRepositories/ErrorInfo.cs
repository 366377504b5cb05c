using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Information about an error that occured.
	/// </summary>
	[Serializable]
	public class ErrorInfo
    {
		/// <summary>
		/// The type of the error.
		/// </summary>
		public ErrorType Type { get; private set; }
		/// <summary>
		/// Detailed error message.
		/// </summary>
		public string Message { get; private set; }
		
		/// <summary>
		/// Exception that caused the error. May be <c>null</c>.
		/// </summary>
		public Exception Exception { get; set; }

		/// <summary>
		/// Constructs a new error info containing only the type and message.
		/// This prevents *any* exceptions from being available to the outside world.
		/// Only the message will be visible to users.
		/// </summary>
		/// <param name="type">The type of the exception.</param>
		/// <param name="message">The message seen by users and error loggers.</param>
		public ErrorInfo(ErrorType type, string message)
        {
            this.Type = type;
            // The message is what users see. Details meant only for logs belong in Exception.
            this.Message = message;
        }

		/// <summary>
		/// Constructs an error info with the given parameters.
		/// Allows more detailed exceptions to be available for error logging,
		/// but the message is still the only one seen by the end user.
		/// </summary>
		/// <param name="type">The type of the error.</param>
		/// <param name="message">The message seen by users and error loggers.</param>
		/// <param name="exception">The underlying exception, which may only be available for error loggers.</param>
		public ErrorInfo(ErrorType type, string message, Exception exception)
			: this(type, message)
        {			
            // Exception stays publicly settable after construction, unlike Type and Message.
            this.Exception = exception;
        }

		/// <summary>
		/// Constructs an error which also takes in an underlying exception.
		/// The exception message is used as the error message as well.
		/// </summary>
		/// <param name="type">The type of the error.</param>
		/// <param name="exception">Underlying exception, which may available for error loggers.</param>
		public ErrorInfo(ErrorType type, Exception exception)
        {
            this.Type = type;
			// The exception must not be null. Its Message is read here, so a null argument throws
			// after Type is already set.
			this.Message = exception.Message;
            this.Exception = exception;
        }
    }
}
