using MFilesAPI;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Helper class for collecting queue and task processor definitions declared using attributes.
    /// </summary>
    public class TaskQueueResolver
    {
        /// <summary>
        /// This holds both Types and instances, so each one is walked at most once. Without it,
        /// including the same thing twice would throw on duplicate declarations.
        /// </summary>
        private HashSet<object> alreadyProcessed = new HashSet<object>();
        /// <summary>
        /// Queue ids are keys. A queue can be created by a processor that names it before, or
        /// without, any field declaring it.
        /// </summary>
        private Dictionary<string, QueueDefinition> queues = new Dictionary<string, QueueDefinition>();

        /// <summary>
        /// Without Instance or Static, GetNestedTypes still returns both public and non-public
        /// nested types.
        /// </summary>
        private BindingFlags nestedTypeFlags = BindingFlags.Public | BindingFlags.NonPublic;
        private BindingFlags staticFieldFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private BindingFlags staticMethodFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private BindingFlags instanceMethodFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Includes processors from the specified objects.
        /// </summary>
        /// <param name="fromObjects">The objects to look processors from.</param>
        public void Include( IEnumerable<object> fromObjects )
        {
            foreach( var o in fromObjects )
                this.Include( o );
        }

		/// <summary>
		/// Includes processors from the specified object.
		/// </summary>
		/// <param name="obj">The object.</param>
		public void Include( object obj )
        {
            // Let the caller specify an instance OR a type. In the latter case, use static only.
            if( obj is Type type )
            {
                // A Type yields only static fields and methods, since there is no instance to bind
                // instance handlers to.
                this.FindQueuesAndProcessorsFromType( type );
                return;
            }
            // For an instance, statics are walked first and then instance methods bound to that
            // object. A null object throws here.
            this.FindQueuesAndProcessorsFromType( obj.GetType() );
            this.FindProcessorsFromInstance( obj );
        }

		/// <summary>
		/// Registers resolved processors to the specified task manager.
		/// </summary>
		/// <param name="taskManager">The task manager.</param>
		public void RegisterAll( TaskManager taskManager )
        {
            // Register walked queues.
            foreach( var q in queues.Values )
                RegisterQueue( taskManager, q );
        }

		/// <summary>
		/// Registers a queue to the specified manager by id.
		/// </summary>
		/// <param name="taskManager">The manager.</param>
		/// <param name="queueId">The id.</param>
		public void RegisterQueue( TaskManager taskManager, string queueId )
        {
            // An unknown id throws KeyNotFoundException; the same holds for the other lookups by
            // id below.
            this.RegisterQueue( taskManager, queues[queueId] );
        }

		/// <summary>
		/// Gets queues the resolver knows of.
		/// </summary>
		/// <returns>The queue ids.</returns>
		public string[] GetQueues()
        {
            return queues.Keys.ToArray();
        }

		/// <summary>
		/// Gets the task types that have been declared for the specified queue.
		/// </summary>
		/// <param name="queueId">The queue.</param>
		/// <returns>The types.</returns>
		public string[] GetTaskTypes( string queueId )
        {
            return queues[queueId].TaskProcessors.Keys.ToArray();
        }

		/// <summary>
		/// Gets the broadcast types that have been declared for the specified queue.
		/// </summary>
		/// <param name="queueId">The queue.</param>
		/// <returns>The types.</returns>
		public string[] GetBroadcastTypes( string queueId )
        {
            return queues[queueId].BroadcastProcessors.Keys.ToArray();
        }

		/// <summary>
		/// Determines whether the queue has been defined.
		/// </summary>
		/// <param name="queueId">The queue to check.</param>
		/// <returns>Whether the queue has been defined.</returns>
		public bool IsQueueDefined( string queueId )
        {
            return queues.ContainsKey( queueId );
        }

		/// <summary>
		/// Determines whether the processor has been defined for the queue.
		/// </summary>
		/// <param name="queueId">The queue to check.</param>
		/// <param name="type">The processor type to look for.</param>
		/// <returns>Whether the processor has been defined.</returns>
		public bool IsBroadcastProcessorDefined( string queueId, string type )
        {
            return queues.ContainsKey( queueId ) &&
                queues[queueId].BroadcastProcessors.ContainsKey( type );
        }

		/// <summary>
		/// Determines whether the processor has been defined for the queue.
		/// </summary>
		/// <param name="queueId">The queue to check.</param>
		/// <param name="type">The processor type to look for.</param>
		/// <returns>Whether the processor has been defined.</returns>
		public bool IsTaskProcessorDefined( string queueId, string type )
        {
            return queues.ContainsKey( queueId ) &&
                queues[queueId].TaskProcessors.ContainsKey( type );
        }

		/// <summary>
		/// Gets settings for a queue by id.
		/// </summary>
		/// <param name="queueId">The id.</param>
		/// <returns>The settings.</returns>
		public TaskQueueAttribute GetQueueSettings( string queueId )
        {
            // This is null when processors named the queue but no field declared it.
            return queues[queueId].Declaration?.Attribute;
        }

		/// <summary>
		/// Gets settings for a broadcast processor by queue id and processor type.
		/// </summary>
		/// <param name="queueId">The queue id.</param>
		/// <param name="type">The processor type.</param>
		/// <returns>The settings.</returns>
		public BroadcastProcessorAttribute GetBroadcastProcessorSettings( string queueId, string type )
        {
            return queues[queueId].BroadcastProcessors[type].Attribute;
        }

		/// <summary>
		/// Gets settings for a task processor by queue id and processor type.
		/// </summary>
		/// <param name="queueId">The queue id.</param>
		/// <param name="type">The processor type.</param>
		/// <returns>The settings.</returns>
		public TaskProcessorAttribute GetTaskProcessorSettings( string queueId, string type )
        {
            return queues[queueId].TaskProcessors[type].Attribute;
        }

		/// <summary>
		/// Returns processors for a particular queue.
		/// </summary>
		/// <param name="queueId">The queue.</param>
		/// <returns>Processors.</returns>
		public Processor[] GetProcessors( string queueId )
        {
            return this.GetProcessors( queues[queueId] ).ToArray();
        }

		/// <summary>
		/// Returns task processors for a particular queue.
		/// </summary>
		/// <param name="queueId">The queue.</param>
		/// <returns>Processors.</returns>
		public TaskProcessor[] GetTaskProcessors( string queueId )
        {
            return this.GetTaskProcessors( queues[queueId] ).ToArray();
        }

		/// <summary>
		/// Returns broadcast processors for a particular queue.
		/// </summary>
		/// <param name="queueId">The queue.</param>
		/// <returns>Processors.</returns>
		public BroadcastProcessor[] GetBroadcastProcessors( string queueId )
        {
            return this.GetBroadcastProcessors( queues[queueId] ).ToArray();
        }


		#region Helper methods

		private class BroadcastProcessorDeclaration
        {
            public BroadcastProcessorAttribute Attribute { get; set; }
            public MethodInfo MethodInfo { get; set; }
            public object Instance { get; set; }
            public Type DirectiveType { get; set; }
        }

        private class TaskProcessorDeclaration
        {
            public TaskProcessorAttribute Attribute { get; set; }
            public MethodInfo MethodInfo { get; set; }
            public object Instance { get; set; }
            public Type DirectiveType { get; set; }
            public List<TaskExceptionBehaviorAttribute> ExceptionAttributes { get; set; }
        }

        private class TaskQueueDeclaration
        {
            public TaskQueueAttribute Attribute { get; set; }
            public FieldInfo FieldInfo { get; set; }
            public List<TaskExceptionBehaviorAttribute> ExceptionAttributes { get; set; }
        }

        private class QueueDefinition
        {
            public string Id { get; set; }
            public TaskQueueDeclaration Declaration { get; set; }
            public Dictionary<string, BroadcastProcessorDeclaration> BroadcastProcessors { get; } 
                = new Dictionary<string, BroadcastProcessorDeclaration>();
            public Dictionary<string, TaskProcessorDeclaration> TaskProcessors { get; }
                = new Dictionary<string, TaskProcessorDeclaration>();
        }

        /// <summary>
        /// Declarations from many types and instances merge into one definition per id.
        /// </summary>
        private TaskQueueResolver.QueueDefinition GetOrCreateQueue( string id )
        {
            QueueDefinition queue = null;
            if ( !queues.TryGetValue( id, out queue ) )
            {
                queue = new QueueDefinition()
                {
                    Id = id
                };
                queues.Add( id, queue );
            }
            return queue;
        }

        private void FindProcessorsFromInstance( object instance )
        {
            // Reference equality is assumed by default, so two equal but distinct instances are
            // each walked.
            if ( alreadyProcessed.Contains( instance ) )
                return;
            alreadyProcessed.Add( instance );

            var type = instance.GetType();
            foreach ( var method in type.GetMethods( instanceMethodFlags ) )
            {
                this.FindBroadcastProcessorFromMethod( method, instance );
                this.FindTaskProcessorFromMethod( method, instance );
            }
        }

        private void FindQueuesAndProcessorsFromType( Type type )
        {
            if ( alreadyProcessed.Contains( type ) )
                return;
            alreadyProcessed.Add( type );

            // Visit children.
            foreach ( var child in type.GetNestedTypes( nestedTypeFlags ) )
                this.FindQueuesAndProcessorsFromType( child );

            // Find fields.
            foreach ( FieldInfo field in type.GetFields( staticFieldFlags ) )
            {
                this.FindQueueFromStaticField( field );
            }

            // Find methods.
            foreach ( var method in type.GetMethods( staticMethodFlags ) )
            {
                this.FindBroadcastProcessorFromMethod( method );
                this.FindTaskProcessorFromMethod( method );
            }
        }

        private void FindQueueFromStaticField( FieldInfo fieldInfo )
        {
            var attr = fieldInfo.GetCustomAttribute<TaskQueueAttribute>();
            if ( attr == null )
                return;

            // The queue id is the static field's value, not its name, so the field must hold a
            // non-empty value, typically a string constant.
            var id = fieldInfo.GetValue( null )?.ToString();
            if ( string.IsNullOrEmpty( id ) )
                throw new Exception( "Queue ID is null or empty. " +
                    $"Field: {fieldInfo.Name}, In: {fieldInfo.DeclaringType}" );

            var model = this.GetOrCreateQueue( id );

            // A second field with the same id throws, even when the attributes match.
            if ( model.Declaration != null )
            {
                var previousDef = model.Declaration.FieldInfo;
                throw new Exception( $"Queue \"{id}\" declared twice. " +
                    $"1. Field: {previousDef.Name}, In: {previousDef.DeclaringType} " +
                    $"2. Field: {fieldInfo.Name}, In: {fieldInfo.DeclaringType} " );
            }

            model.Declaration = new TaskQueueDeclaration()
            {
                Attribute = attr,
                FieldInfo = fieldInfo,
                ExceptionAttributes = fieldInfo.GetCustomAttributes<TaskExceptionBehaviorAttribute>().ToList()
            };
        }

        private void ValidateQueueIdAndTaskType( string queueId, string taskType, string attrType, MethodInfo methodInfo )
        {
            if ( string.IsNullOrEmpty( queueId ) )
                throw new Exception( $"{attrType} declaration's \"QueueId\" is null or empty. " +
                    $"Method: {methodInfo.Name}, In: {methodInfo.DeclaringType}" );

            if ( string.IsNullOrEmpty( taskType ) )
                throw new Exception( $"{attrType} declaration's \"Type\" is null or empty. " +
                    $"Method: {methodInfo.Name}, In: {methodInfo.DeclaringType}" );

            // Task types longer than 64 characters are rejected at resolve time rather than at
            // registration.
            if ( taskType.Length > 64 )
                throw new Exception( $"{attrType} declaration's \"Type\" exceeds 64 characters. " +
                    $"Method: {methodInfo.Name}, In: {methodInfo.DeclaringType}" );
        }

        private Type ValidateMethodAndResolveDirectiveType( Type paramType, MethodInfo methodInfo, string attrType )
        {
            Type directiveContentsType = null;
            var parameters = methodInfo.GetParameters();
            // The handler must be void with exactly one parameter of the given open generic, e.g.
            // ITaskProcessingJob<MyDirective>; its argument, here MyDirective, becomes the
            // directive type.
            if ( methodInfo.ReturnType == typeof( void ) &&
                parameters.Length == 1 &&
                parameters[0].ParameterType.IsGenericType &&
                parameters[0].ParameterType.GetGenericTypeDefinition() == paramType )
            {
                directiveContentsType = parameters[0].ParameterType.GetGenericArguments()[0];
            }
            else
            {
                throw new Exception( $"Invalid {attrType} method signature." +
                    $"Method: {methodInfo.Name}, In: {methodInfo.DeclaringType}" +
                    $"Expecting: void {methodInfo.Name}( {paramType.Name} )" );
            }

            return directiveContentsType;
        }

        private void FindBroadcastProcessorFromMethod( MethodInfo methodInfo, object instance = null )
        {
            var attr = methodInfo.GetCustomAttribute<BroadcastProcessorAttribute>();
            if ( attr == null )
                return;

            this.ValidateQueueIdAndTaskType( attr.QueueId, attr.Type, "BroadcastProcessor", methodInfo );
            var directiveType = this.ValidateMethodAndResolveDirectiveType
            (
                typeof( IBroadcastProcessingJob<> ), 
                methodInfo,
                "BroadcastProcessor"
            );

            // Get queue and broadcast processor declarations.
            var queue = this.GetOrCreateQueue( attr.QueueId );

            // Broadcast and task processors have separate key spaces, so the same type string may
            // appear once in each.
            if ( queue.BroadcastProcessors.TryGetValue( attr.Type, out var broadcastProcessor ) )
            {
                var prev = broadcastProcessor.MethodInfo;
                throw new Exception( $"BroadcastProcessor type \"{attr.Type}\" declared twice for queue \"{attr.QueueId}\". " +
                    $"1. Method: {prev.Name}, In: {prev.DeclaringType} " +
                    $"2. Method: {methodInfo.Name}, In: {methodInfo.DeclaringType} " );
            }

            queue.BroadcastProcessors.Add( attr.Type, new BroadcastProcessorDeclaration()
            {
                Attribute = attr,
                MethodInfo = methodInfo,
                Instance = instance,
                DirectiveType = directiveType
            } );
        }

        private void FindTaskProcessorFromMethod( MethodInfo methodInfo, object instance = null )
        {
            var attr = methodInfo.GetCustomAttribute<TaskProcessorAttribute>();
            if ( attr == null )
                return;

            this.ValidateQueueIdAndTaskType( attr.QueueId, attr.Type, "TaskProcessor", methodInfo );
            var directiveType = this.ValidateMethodAndResolveDirectiveType
            (
                typeof( ITaskProcessingJob<> ),
                methodInfo,
                "TaskProcessor"
            );

            // Get queue and task processor declarations.
            var queue = this.GetOrCreateQueue( attr.QueueId );

            // A duplicate type in the same queue throws and names both methods, even when they
            // belong to different instances.
            if ( queue.TaskProcessors.TryGetValue( attr.Type, out var taskProcessor ) )
            {
                var prev = taskProcessor.MethodInfo;
                throw new Exception( $"TaskProcessor type \"{attr.Type}\" declared twice for queue \"{attr.QueueId}\". " +
                    $"1. Method: {prev.Name}, In: {prev.DeclaringType} " +
                    $"2. Method: {methodInfo.Name}, In: {methodInfo.DeclaringType} " );
            }

            queue.TaskProcessors.Add( attr.Type, new TaskProcessorDeclaration()
            {
                Attribute = attr,
                MethodInfo = methodInfo,
                Instance = instance,
                DirectiveType = directiveType,
                ExceptionAttributes = methodInfo.GetCustomAttributes<TaskExceptionBehaviorAttribute>().ToList()
            } );
        }

        /// <summary>
        /// Each call creates new processor objects and delegates; nothing is cached.
        /// </summary>
        private IEnumerable<Processor> GetProcessors( QueueDefinition queue )
        {
            var broadcastProcessors = this.GetBroadcastProcessors( queue ).Cast<Processor>();
            var taskProcessors = this.GetTaskProcessors( queue ).Cast<Processor>();
            return broadcastProcessors.Concat( taskProcessors );
        }

        private IEnumerable<TaskProcessor> GetTaskProcessors( QueueDefinition queue )
        {
            foreach ( var processorDeclaration in queue.TaskProcessors.Values )
                yield return this.CreateTaskProcessor( processorDeclaration );
        }

        private IEnumerable<BroadcastProcessor> GetBroadcastProcessors( QueueDefinition queue )
        {
            foreach ( var processorDeclaration in queue.BroadcastProcessors.Values )
                yield return this.CreateBroadcastProcessor( processorDeclaration );
        }

        private Delegate CreateHandler( Type baseHandlerType, Type directiveType, MethodInfo methodInfo, object instance )
        {
            // The handler delegate is closed over the directive type, so its signature matches the
            // method validated earlier.
            var handlerType = baseHandlerType.MakeGenericType( directiveType );
            // Static methods ignore the instance. An instance method found from a Type alone
            // cannot occur, because only static methods are walked there.
            if ( methodInfo.IsStatic )
                return Delegate.CreateDelegate( handlerType, methodInfo );
            return Delegate.CreateDelegate( handlerType, instance, methodInfo );
        }

        private TaskProcessor CreateTaskProcessor( TaskProcessorDeclaration declaration )
        {
            var handler = this.CreateHandler( typeof( TaskProcessor.Handler<> ),
                declaration.DirectiveType, declaration.MethodInfo, declaration.Instance );
            var attr = declaration.Attribute;
            // Each call gets a new settings object, so the exception behaviors copied below do not
            // build up on the shared attribute.
            var settings = attr.AsSettings();
            if ( declaration.ExceptionAttributes != null )
            {
                // Method-level exception attributes are applied in the order reflection returns
                // them; a later one may overwrite an earlier one's setting.
                foreach ( var expAttr in declaration.ExceptionAttributes )
                    expAttr.CopyToSettings( settings.ExceptionSettings );
            }
            // The constructor of TaskProcessor<T> is matched by the order of these arguments:
            // type, handler, transaction mode, settings.
            return (TaskProcessor) Activator.CreateInstance(
                    typeof( TaskProcessor<> ).MakeGenericType( declaration.DirectiveType ),
                    attr.Type,  // type
                    handler,    // handler
                    attr.TransactionMode, // transaction mode
                    settings    // other settings
                );
        }

        private BroadcastProcessor CreateBroadcastProcessor( BroadcastProcessorDeclaration declaration )
        {
            var handler = this.CreateHandler( typeof( BroadcastProcessor.Handler<> ), 
                declaration.DirectiveType, declaration.MethodInfo, declaration.Instance );
            // The constructor of BroadcastProcessor<T> is matched by argument order: type,
            // handler, filter mode.
            return (BroadcastProcessor) Activator.CreateInstance( 
                    typeof( BroadcastProcessor<> ).MakeGenericType( declaration.DirectiveType ),
                    declaration.Attribute.Type, // type
                    handler, // handler
                    declaration.Attribute.FilterMode // filter mode
                );
        }

        private void RegisterQueue( TaskManager taskManager, TaskQueueResolver.QueueDefinition queue )
        {
            // Don't throw on missing declaration, just create the default queue attribute.
            var declAttr = queue.Declaration?.Attribute ?? new TaskQueueAttribute();
            var queueSettings = declAttr.AsSettings();
            // Queue-level exception attributes go to the queue settings, separate from each
            // processor's settings.
            if ( queue.Declaration?.ExceptionAttributes != null )
          {
                foreach ( var expAttr in queue.Declaration.ExceptionAttributes )
                  expAttr.CopyToSettings( queueSettings.ExceptionSettings );
            }
            taskManager.RegisterQueue( queue.Id, this.GetProcessors( queue ), declAttr.Behavior, queueSettings );
        }

        /// <summary>
        /// Returns the method info for a registered task processor.
        /// </summary>
        /// <param name="queueId">Queue id.</param>
        /// <param name="type">Processor type.</param>
        /// <returns><see cref="MethodInfo"/></returns>
        public MethodInfo GetTaskProcessorMethodInfo( string queueId, string type )
        {
            return queues[queueId].TaskProcessors[type].MethodInfo;
        }

        /// <summary>
        /// Returns the method info for a registered broadcast processor.
        /// </summary>
        /// <param name="type">Processor type.</param>
        /// <param name="queueId">Queue id. Defaults to the core broadcast queue.</param>
        /// <returns><see cref="MethodInfo"/></returns>
        public MethodInfo GetBroadcastProcessorMethodInfo( string type, string queueId = ".core.broadcast" )
        {
            return queues[queueId].BroadcastProcessors[type].MethodInfo;
        }

		/// <summary>
		/// Gets <see cref="FieldInfo"/> of the field declaring the AppTask queue attribute.
		/// </summary>
		/// <param name="queueId">The queue id.</param>
		/// <returns>Field info.</returns>
		public FieldInfo GetQueueFieldInfo( string queueId )
		{
			// This is null when processors referenced the queue but no field declared it; an
			// unknown id still throws.
			return queues[queueId].Declaration?.FieldInfo;
		}

		#endregion

	}
}
