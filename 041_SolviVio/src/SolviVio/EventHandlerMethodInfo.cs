using SolviVio.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Reflection;

namespace SolviVio
{

	/// <summary>
	/// A class that holds information about a single event type method found in the code.
	/// </summary>
	public class EventHandlerMethodInfo
		: IEventHandlerMethodInfo
	{
		// The method to use to facilitate running the event type.
		public delegate void EventHandlerMethod(EventHandlerEnvironment environment);
		protected EventHandlerMethod eventHandlerMethod = null;

		// The attribute with priority and method overrides that need to be matched before the method is executed.
		protected EventHandlerAttribute attribute = null;
		/// <summary>
		/// Reads the attribute on every call, so the constructor must have received a non-null
		/// attribute or this throws.
		/// </summary>
		public virtual int Priority { get => this.attribute.Priority; }
		public virtual string LogString { get; protected set; }

		private ILogger log = LogManager.GetLogger(typeof(EventHandlerMethodInfo));

		/// <summary>
		/// Delegate.CreateDelegate throws here if the method does not take exactly one
		/// EventHandlerEnvironment and return void, so a wrong signature fails at registration, not
		/// at event time.
		/// </summary>
		public EventHandlerMethodInfo(MethodInfo methodInfo, object instance, EventHandlerAttribute attribute)
		{
			// Create delegate to the method.
			this.eventHandlerMethod = (EventHandlerMethod)Delegate.CreateDelegate(typeof(EventHandlerMethod), instance, methodInfo);

			// Set the additional attribute
			this.attribute = attribute;

			// Set the log string.
			this.LogString = methodInfo.DeclaringType.Name + "." + methodInfo.Name;
		}

		public virtual void Execute(EventHandlerEnvironment environment, IExecutionTrace trace)
		{
			// When the attribute does not match, the handler is skipped silently with no trace or
			// log entry.
			if (this.attribute.MatchesEnvironment(environment))
			{
				string objVerString = this.LogString;
				// ObjVer wins over ObjID; with neither set the trace text is just the method name.
				if (null != environment.ObjVer)
					objVerString += " ObjVer:" + MFUtils.ObjVerString(environment.ObjVer);
				else if (null != environment.ObjID)
					objVerString += " ObjID:" + MFUtils.ObjIDString(environment.ObjID);
				try
				{
					trace?.TraceBeforeEvent(environment.ActivityID.DisplayValue, objVerString);
					this.log?.Trace($"Calling event handler '{this.LogString}'. {environment}");
					
					// A cancellation is logged at trace level only, any other exception as a
					// warning; both are rethrown unchanged so the caller sees the original
					// exception.
					this.eventHandlerMethod(environment);
					
					trace?.TraceAfterEvent(environment.ActivityID.DisplayValue, objVerString);
					this.log?.Trace($"Event handler '{LogString}' returned.");
				}
				catch (ScriptCancellationException)
				{
					trace?.TraceAfterEvent(environment.ActivityID.DisplayValue, objVerString, $"Event handler '{this.LogString}' was cancelled.");
					this.log?.Trace($"Event handler '{this.LogString}' was cancelled.");
					throw;
				}
				catch (Exception e)
				{
					// Call the trace interface.
					trace?.TraceAfterEvent(environment.ActivityID.DisplayValue, objVerString, e.Message);

					// Log.
					this.log?.Warn(e, $"Event handler '{this.LogString}' failed. {environment}");

					// Re-throw.
					throw;
				}
			}
		}
	}
}
