using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolviVio.Core;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Specifies how to treat certain exceptions thrown during task processing.
	/// </summary>
	public class TaskExceptionSettings
	{
		/// <summary>
		/// Maps exception types to result codes.
		/// </summary>
		/// <remarks>Matches the exception type and it's direct subclasses, like catch blocks.</remarks>
		public Dictionary<Type, TaskProcessingJobResult> Exceptions { get; set; } = new Dictionary<Type, TaskProcessingJobResult>();

		/// <summary>
		/// Maps COM exception error codes to result codes. Applies to <see cref="COMException"/>.
		/// </summary>
		/// <remarks>Used when there's no <see cref="AppTaskException"/> with it's <see cref="AppTaskException.Behavior"/> defined.</remarks>
		public Dictionary<string, TaskProcessingJobResult> ComErrorCodes { get; set; } = new Dictionary<string, TaskProcessingJobResult>();

		/// <summary>
		/// Returns the default exception settings of a task processor.
		/// </summary>
		public static TaskExceptionSettings GetDefaults()
		{
			// Only cancellation is mapped by default, to Abort, so a cancelled job is not retried;
			// every other exception resolves to Undefined unless configured.
			return new TaskExceptionSettings
			{
				Exceptions =
				{
					{ typeof(OperationCanceledException), TaskProcessingJobResult.Abort }
				}
			};
        }

        /// <summary>
        /// Returns how an exception should be treated, based on these settings.
        /// </summary>
        /// <remarks>Matches exact exception type first, then uses assignability.</remarks>
		public TaskProcessingJobResult ResolveBehavior(Exception exception)
		{
			// Resolve the original exception from RestoredComException.
			if (exception is RestoredComException recom)
				exception = recom.OriginalException;

			// Resolve exception behavior from AppTaskException if defined.
			if (exception is AppTaskException appEx
				&& appEx.Behavior != TaskProcessingJobResult.Undefined)
			{
				// An explicit behavior on the exception always wins over both lookup tables.
				return appEx.Behavior;
			}

			// Resolve by error code first for COM exceptions.
			if (exception is COMException comEx
				&& this.ComErrorCodes != null)
			{
                // Codes are matched as substrings of the exception message, not against the
                // HRESULT. Dictionary order decides which of several matching codes wins, and a
                // code mapped to Undefined is skipped.
                foreach (var kvp in this.ComErrorCodes)
                {
					// Only use first matching code.
					if (comEx.Message.IndexOf(kvp.Key) != -1
						&& kvp.Value != TaskProcessingJobResult.Undefined)
					{
						return kvp.Value;
					}
                }
			}

			// Default by type.
			TaskProcessingJobResult result = TaskProcessingJobResult.Undefined;

			// With no exact match, the first assignable entry in dictionary enumeration order
			// wins, so a base type can shadow a more specific one. A null key is skipped.
			if (this.Exceptions != null)
			{
				var exceptionType = exception.GetType();

				// Try to find by exact type name first.
				if (!this.Exceptions.TryGetValue(exceptionType, out result))
				{
					// Now use the first defined assignable type.
					foreach (var kvp in this.Exceptions)
						if (kvp.Key?.IsAssignableFrom(exceptionType) ?? false)
						{
							result = kvp.Value;
							break;
						}
				}
			}

			// Undefined when nothing matched or both tables are null.
			return result;
		}

		/// <summary>
		/// Clones these exception settings.
		/// </summary>
		public TaskExceptionSettings Clone()
		{
			// Copies the dictionaries so edits to the clone do not affect the original; the keys
			// and values are not deep copied.
			return new TaskExceptionSettings
			{
				Exceptions = Exceptions == null ? null : new Dictionary<Type, TaskProcessingJobResult>(Exceptions),
				ComErrorCodes = ComErrorCodes == null ? null : new Dictionary<string, TaskProcessingJobResult>(ComErrorCodes)
			};
		}
	}
}
