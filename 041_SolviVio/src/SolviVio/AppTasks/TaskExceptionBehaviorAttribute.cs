using System;
using System.Linq;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Configures exception behavior for a task or directive.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = true )]
	public class TaskExceptionBehaviorAttribute : Attribute
	{
		/// <summary>
		/// Gets the behavior to use for this exception type.
		/// </summary>
		public TaskProcessingJobResult Behavior { get; }

		/// <summary>
		/// Gets the exception types to change the behavior for.
		/// </summary>
		public Type[] ExceptionTypes { get; }

		/// <summary>
		/// Gets the COM error codes for which to change the behavior for.
		/// </summary>
		public string[] ComErrorCodes { get; }

		/// <summary>
		/// Initializes a new instance of <see cref="TaskExceptionBehaviorAttribute"/>.
		/// </summary>
		/// <param name="behavior">The behavior to use for this exception type.</param>
		/// <param name="exceptionTypes">The exception types to change the behavior for.</param>
		public TaskExceptionBehaviorAttribute( TaskProcessingJobResult behavior, params Type[] exceptionTypes ) {
			// Only one of ExceptionTypes or ComErrorCodes is ever set; the other stays null, which
			// CopyToSettings checks for.
			this.Behavior = behavior;
			this.ExceptionTypes = exceptionTypes;
		}
		/// <summary>
		/// Initializes a new instance of <see cref="TaskExceptionBehaviorAttribute"/>.
		/// </summary>
		/// <param name="behavior">The behavior to use for this exception type.</param>
		/// <param name="comErrorCodes">The COM error code exception types to change the behavior for.</param>
		public TaskExceptionBehaviorAttribute( TaskProcessingJobResult behavior, params string[] comErrorCodes ) {
			this.Behavior = behavior;
			this.ComErrorCodes = comErrorCodes;
		}

		/// <summary>
		/// Copies the configuration from the provided attribute to the provided settings.
		/// </summary>
		/// <param name="settings">The exception settings to update.</param>
		public void CopyToSettings( TaskExceptionSettings settings ) {
			// None means no override, so nothing is registered.
			if ( this.Behavior == TaskProcessingJobResult.None ) {
				return;
			}
			if ( null != this.ExceptionTypes )
				foreach ( var exceptionType in this.ExceptionTypes )
					settings.Exceptions.Add( exceptionType, this.Behavior );
			if ( null != this.ComErrorCodes )
				foreach ( var comError in this.ComErrorCodes)
					settings.ComErrorCodes.Add( comError, this.Behavior );
		}
	}
}
