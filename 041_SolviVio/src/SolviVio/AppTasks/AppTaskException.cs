/*
 * Carries a TaskProcessingJobResult alongside the usual message and inner exception, so code that
 * catches it can read how the failed task should be treated. Constructors without a behavior leave
 * Behavior at the enum's default value.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// An exception that contains some information how it should be handled.
	/// </summary>
	[Serializable]
	public class AppTaskException : Exception
	{
		public TaskProcessingJobResult Behavior { get; }


		public AppTaskException() { }
		public AppTaskException( string message ) : base( message ) { }
		public AppTaskException( string message, Exception innerException ) : base( message, innerException ) { }


		public AppTaskException( TaskProcessingJobResult behavior ) : base() {
			this.Behavior = behavior;
		}
		public AppTaskException( TaskProcessingJobResult behavior, string message ) : base( message ) {
			this.Behavior = behavior;
		}
		public AppTaskException( TaskProcessingJobResult behavior, string message, Exception innerException ) : base( message, innerException ) {
			this.Behavior = behavior;
		}
		/// <summary>
		/// The message is read from innerException before the base constructor runs, so a null
		/// innerException throws NullReferenceException here.
		/// </summary>
		public AppTaskException( TaskProcessingJobResult behavior, Exception innerException ) : base( innerException.Message, innerException ) {
			this.Behavior = behavior;
		}


		#region Serialization
		[System.Security.Permissions.SecurityPermission( System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true )]
		protected AppTaskException( SerializationInfo info, StreamingContext context ) : base( info, context ) {
			// Reads the value under the same key that GetObjectData writes, so renaming the
			// property on only one side breaks deserialization.
			this.Behavior = (TaskProcessingJobResult)info.GetValue( nameof( this.Behavior ), typeof( TaskProcessingJobResult ) );
		}

		public override void GetObjectData( SerializationInfo info, StreamingContext context ) {
			// Base data goes in first so the message, inner exception and stack trace survive
			// alongside Behavior.
			base.GetObjectData( info, context );
			info.AddValue( nameof( this.Behavior ), this.Behavior );
		}
		#endregion Serialization
	}
}
