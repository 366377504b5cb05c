/*
 * Holds an application task's queue, type, id, state, timestamps, progress status and typed
 * directive, built from a vault ApplicationTaskInfo or parsed from JSON. The abstract base exposes
 * the directive untyped through GetDirective and SetDirective, while the generic subclass stores
 * it as TDirective. Parse picks the generic type at runtime, either from the processor registered
 * for the JSON's queue and task type or from a given directive type. Cast re-wraps the same data
 * under another directive type when DirectiveType is assignable to it.
 */
using System;
using SolviVio.Configuration;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviVio.AppTasks
{
	public abstract class TaskInfo
	{
		protected abstract TaskDirective GetDirective();
		protected abstract void SetDirective( TaskDirective directive );
		public abstract void SetDirectiveData( byte[] data );
		public abstract string ToJson();
		public abstract bool CanCast<TTargetDirective>() where TTargetDirective : TaskDirective;
		public abstract TaskInfo<TTargetDirective> Cast<TTargetDirective>() where TTargetDirective : TaskDirective;

		public virtual string QueueId { get; set; }
		public virtual string TaskType { get; set; }
		public virtual string TaskId { get; set; }
		public virtual MFTaskState State { get; set; }
		/// <summary>
		/// Routes through the abstract accessors so code holding only a TaskInfo reads and writes
		/// the subclass's typed field.
		/// </summary>
		public virtual TaskDirective Directive { get => this.GetDirective(); set => this.SetDirective( value ); }
		public virtual TaskProcessingJobStatus Status { get; set; }
		public virtual DateTime ActivationTime { get; set; }
		public virtual DateTime LatestActivity { get; set; }
		/// <summary>
		/// Can be a subtype of TDirective, as when Factory is given a directiveType.
		/// SetDirectiveData uses it to parse the concrete directive class.
		/// </summary>
		public Type DirectiveType { get; protected set; }

		/// <summary>
		/// Null or empty progress, and any text that fails to deserialize, clear Status instead of
		/// throwing.
		/// </summary>
		public void SetProgress( string progress ) {
			if ( string.IsNullOrEmpty( progress ) ) {
				this.Status = null;
				return;
			}
			try {
				this.Status = JsonConvert.DeserializeObject<TaskProcessingJobStatus>( progress );
			} catch ( Exception ) {
				this.Status = null;
			}
		}

		/// <summary>
		/// Parses a <see cref="TaskInfo"/> from its JSON representation.
		/// </summary>
		/// <returns>The parsed task info.</returns>
		public static TaskInfo Parse( TaskManager manager, string json ) {
			// QueueId and TaskType are read first because the queue's task processor supplies the
			// directive type needed to choose the generic TaskInfo type.
			var data = JObject.Parse( json );
			var queueId = data.Value<string>( nameof( QueueId ) );
			var queue = manager.GetQueue( queueId );
			var taskType = data.Value<string>( nameof( TaskType ) );
			var processor = queue.GetTaskProcessor( taskType );
			var taskInfoType = typeof( TaskInfo<> ).MakeGenericType( processor.GetDirectiveType() );
			return (TaskInfo)data.ToObject( taskInfoType );
		}
		public static TaskInfo Parse( Type directiveType, string json ) {
			var taskInfoType = typeof( TaskInfo<> ).MakeGenericType( directiveType );
			return (TaskInfo)JsonConvert.DeserializeObject( json, taskInfoType );
		}
		public static TaskInfo<TDirective> Parse<TDirective>( string json ) where TDirective : TaskDirective {
			return JsonConvert.DeserializeObject<TaskInfo<TDirective>>( json );
		}
		/// <summary>
		/// When directiveType is omitted it defaults to TDirective; passing a subtype lets the
		/// directive be parsed as that subtype while typed as TDirective.
		/// </summary>
		public static TaskInfo<TDirective> Factory<TDirective>( ApplicationTaskInfo appTaskInfo, Type directiveType = null ) where TDirective : TaskDirective {
			if ( directiveType == null )
				directiveType = typeof( TDirective );
			return new TaskInfo<TDirective>( appTaskInfo, directiveType );
		}
	}
	public class TaskInfo<TDirective> : TaskInfo where TDirective : TaskDirective
	{
		private TDirective directive;

		public new TDirective Directive
		{
			get => this.directive;
			set => this.directive = value;
		}

		public TaskInfo() : this( typeof( TDirective ) ) { }
		public TaskInfo( ApplicationTaskInfo appTaskInfo ) : this( appTaskInfo, typeof( TDirective ) ) { }
		public TaskInfo( Type directiveType ) {
			if ( directiveType == null )
				throw new ArgumentNullException( nameof( directiveType ) );
			// The check is against TaskDirective, not TDirective, so a type that is not a
			// TDirective is only rejected later, when its parsed directive is cast in
			// SetDirectiveData.
			if ( !typeof( TaskDirective ).IsAssignableFrom( directiveType ) )
				throw new ArgumentException( "Must be assignable from " + nameof( TaskDirective ) + ".", nameof( directiveType ) );
			this.DirectiveType = directiveType;
		}
		/// <summary>
		/// Chaining to the directiveType constructor first sets DirectiveType, which
		/// SetDirectiveData below needs.
		/// </summary>
		public TaskInfo( ApplicationTaskInfo appTaskInfo, Type directiveType ) : this( directiveType ) {
			if ( appTaskInfo == null )
				throw new ArgumentNullException( nameof( appTaskInfo ) );

			this.QueueId = appTaskInfo.QueueID;
			this.TaskType = appTaskInfo.TaskType;
			this.TaskId = appTaskInfo.TaskID;
			this.State = appTaskInfo.State;
			// Both vault timestamps are converted as UTC.
			this.ActivationTime = appTaskInfo.ActivationTimestamp.ToDateTime( DateTimeKind.Utc );
			this.LatestActivity = appTaskInfo.LatestActivityTimestamp.ToDateTime( DateTimeKind.Utc );
			this.SetDirectiveData( appTaskInfo.TaskData );
			this.SetProgress( appTaskInfo.Progress );
		}

		protected override TaskDirective GetDirective() {
			return this.directive;
		}
		protected override void SetDirective( TaskDirective directive ) {
			this.directive = (TDirective)directive;
		}
		public override void SetDirectiveData( byte[] data ) {
			this.directive = (TDirective)TaskDirective.Parse( data, this.DirectiveType );
		}

		/// <summary>
		/// Tries to jsonify this instance of <see cref="TaskInfo{TDirective}"/>.
		/// </summary>
		/// <returns>The jsonified string.</returns>
		public override string ToJson() {
			return JsonConvert.SerializeObject( this );
		}

		public override bool CanCast<TTargetDirective>() {
			// Example: with DirectiveType a subclass of TDirective, CanCast is true for that
			// subclass, for TDirective and for TaskDirective.
			return typeof(TTargetDirective).IsAssignableFrom( this.DirectiveType );
		}
		public override TaskInfo<TTargetDirective> Cast<TTargetDirective>() {
			// If this instance already has the target generic type, it is returned as is, without
			// a copy.
			if ( this is TaskInfo<TTargetDirective> result )
				return result;
			if ( !this.CanCast<TTargetDirective>() )
				throw new InvalidCastException( typeof( TTargetDirective ).Name + " is not assignable from " + this.DirectiveType.Name + "." );
			// The copy holds the same directive object. The initializer replaces the DirectiveType
			// set by the parameterless constructor with this instance's DirectiveType.
			return new TaskInfo<TTargetDirective>() {
				QueueId = this.QueueId,
				TaskType = this.TaskType,
				TaskId = this.TaskId,
				State = this.State,
				ActivationTime = this.ActivationTime,
				LatestActivity = this.LatestActivity,
				DirectiveType = this.DirectiveType,
				Directive = (object)this.Directive as TTargetDirective,
				Status = this.Status,
			};
		}
	}
}
