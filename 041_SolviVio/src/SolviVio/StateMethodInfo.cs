/*
 * Wraps one reflected method as a state action, a pre-condition check or a post-condition check,
 * chosen by the attribute's Type in the constructor, which sets at most one of the three delegate
 * fields. RunAction, EvaluatePreConditions and EvaluatePostConditions each return false when their
 * own delegate is unset or the attribute does not match the environment, and true once the wrapped
 * method has run. For condition checks, the check's own verdict and message come back through out
 * parameters. Each call is reported before and after to the optional trace and logged. Any
 * exception is reported and rethrown, with cancellation reported by its own message.
 */
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Reflection;

namespace SolviVio
{

	/// <summary>
	/// A class that holds information about a single state type method found in the code.
	/// </summary>
	public class StateMethodInfo
		: IStateMethodInfo
	{
		// The methods to use to facilitate running the state types.
		public delegate void RunActionMethod(StateEnvironment environment);
		/// <summary>
		/// Left null unless the attribute type is StateAction, which is how RunAction tells that
		/// this instance is not an action.
		/// </summary>
		protected RunActionMethod runActionMethod = null;

		/// <summary>
		/// The wrapped condition method returns whether its conditions hold and hands back an
		/// explanatory message through its out parameter.
		/// </summary>
		public delegate bool PreConditionsMethod(StateEnvironment environment, out string message);
		protected PreConditionsMethod preConditionsMethod = null;

		public delegate bool PostConditionsMethod(StateEnvironment environment, out string message);
		protected PostConditionsMethod postConditionsMethod = null;

		// The attribute with priority and method overrides that need to be matched before the method is executed.
		protected StateAttribute attribute = null;
		public virtual int Priority { get => this.attribute.Priority; }
		public string LogString { get; set; }

		private ILogger log = LogManager.GetLogger(typeof(StateMethodInfo));

		/// <summary>
		/// Delegate.CreateDelegate throws ArgumentException if the method's signature does not fit
		/// the delegate chosen for the attribute type.
		/// </summary>
		public StateMethodInfo(MethodInfo method, object instance, StateAttribute attribute)
		{
			// Set the additional attribute
			this.attribute = attribute;

			// Register event handler for specific type of methods.
			switch (attribute.Type)
			{
				case StateAttribute.AttributeType.StateAction:
					// Create delegate to the method.
					this.runActionMethod = (RunActionMethod)Delegate.CreateDelegate(typeof(RunActionMethod), instance, method);

					// Set the log string.
					this.LogString = runActionMethod.Method.DeclaringType.Name + "." + runActionMethod.Method.Name;
					break;

				case StateAttribute.AttributeType.StatePostConditions:
					// Create delegate to the method.
					this.postConditionsMethod = (PostConditionsMethod)Delegate.CreateDelegate(typeof(PostConditionsMethod), instance, method);

					// Set the log string.
					this.LogString = postConditionsMethod.Method.DeclaringType.Name + "." + postConditionsMethod.Method.Name;
					break;

				case StateAttribute.AttributeType.StatePreConditions:
					// Create delegate to the method.
					this.preConditionsMethod = (PreConditionsMethod)Delegate.CreateDelegate(typeof(PreConditionsMethod), instance, method);

					// Set the log string.
					this.LogString = preConditionsMethod.Method.DeclaringType.Name + "." + preConditionsMethod.Method.Name;
					break;

				// Any other attribute type leaves every delegate null and LogString unset, so all
				// three entry points return false for this instance.
				default:
					break;
			}
		}

		public virtual bool RunAction(StateEnvironment environment, IExecutionTrace trace)
		{
			// A false result here cannot be told apart from a non-matching environment; both mean
			// nothing was run.
			if (this.runActionMethod == null)
				return false;

			if (this.attribute.MatchesEnvironment(environment))
			{
				// The method name, object version and state ID are combined so that the before and
				// after trace entries of one call carry the same identifier.
				string methodStateVer = this.LogString + string.Format(" ObjVer:{0} State:{1}", SolviVio.Common.MFUtils.ObjVerString(environment.ObjVer), environment.StateID);
				try
				{
					trace?.TraceBeforeStateRunAction(environment.ActivityID.DisplayValue, methodStateVer);
					this.log?.Trace($"Running state action. ",
					$"{environment.ObjVer:l}, State:{environment.StateID}, Method:{this.LogString}");

					// If this throws, the true result below is skipped, and the catch blocks
					// report the failure before passing it on.
					this.runActionMethod(environment);

					trace?.TraceAfterStateRunAction(environment.ActivityID.DisplayValue, methodStateVer);
					this.log?.Trace($"State action complete.");
					return true;
				}
				catch (ScriptCancellationException)
				{
					// Cancellation is caught before the general handler so that it is traced with
					// its own message and logged only at trace level, not as a warning.
					trace?.TraceAfterStateRunAction(environment.ActivityID.DisplayValue, methodStateVer, "State action was cancelled.");
					this.log?.Trace($"State action was cancelled.");
					throw;
				}
				catch (Exception e)
				{
					// Call the trace interface.
					trace?.TraceAfterStateRunAction(environment.ActivityID.DisplayValue, methodStateVer, e.Message);

					// Log.
					this.log?.Warn(e, $"State action failed. ",
						$"{environment.ObjVer:l}, State:{environment.StateID}, Method:{this.LogString}");

					// Re-throw.
					throw;
				}
			}

			// The environment did not match the attribute's filters, so the action was skipped.
			return false;
		}

		public virtual bool EvaluatePreConditions(StateEnvironment environment, IExecutionTrace trace, out bool conditionsOk, out string message)
		{
			// Out parameters must be set on every path, so they are set before the early returns;
			// a caller that ignores the return value sees conditions as met with an empty message.
			conditionsOk = true;
			message = "";

			if (this.preConditionsMethod == null)
				return false;

			if (this.attribute.MatchesEnvironment(environment))
			{
				string methodStateVer = this.LogString + string.Format(" ObjVer:{0} State:{1}", SolviVio.Common.MFUtils.ObjVerString(environment.ObjVer), environment.StateID);
				try
				{
					trace?.TraceBeforeStatePreConditions(environment.ActivityID.DisplayValue, methodStateVer);
					this.log?.Trace($"Evaluating state pre-conditions. ",
						$"{environment.ObjVer:l}, State:{environment.StateID}, Method:{this.LogString}");

					// The wrapped method's verdict becomes conditionsOk, and its message goes
					// straight into the caller's out parameter; the true return below only says
					// that a check was evaluated, not that it passed.
					conditionsOk = this.preConditionsMethod(environment, out message);

					trace?.TraceAfterStatePreConditions(environment.ActivityID.DisplayValue, methodStateVer);
					this.log?.Trace($"State pre-conditions met: {conditionsOk}");
					return true;
				}
				catch (ScriptCancellationException)
				{
					trace?.TraceAfterStatePreConditions(environment.ActivityID.DisplayValue, methodStateVer, "State pre-conditions check was cancelled.");
					this.log?.Trace($"State pre-conditions check was cancelled.");
					throw;
				}
				catch (Exception e)
				{
					// Call the trace interface.
					trace?.TraceAfterStatePreConditions(environment.ActivityID.DisplayValue, methodStateVer, e.Message);

					// Log.
					this.log?.Warn(e, $"Evaluation of state pre-conditions failed. ",
						$"{environment.ObjVer:l}, State:{environment.StateID}, Method:{this.LogString}");

					// Re-throw.
					throw;
				}
			}

			// Not evaluated because the environment did not match, so conditionsOk stays true and
			// the message stays empty.
			return false;
		}

		public virtual bool EvaluatePostConditions(StateEnvironment environment, IExecutionTrace trace, out bool conditionsOk, out string message)
		{
			// Same defaults as the pre-condition check: passed, with no message, unless the
			// wrapped method runs.
			conditionsOk = true;
			message = "";

			if (this.postConditionsMethod == null)
				return false;

			if (this.attribute.MatchesEnvironment(environment))
			{
				string methodStateVer = this.LogString + string.Format(" ObjVer:{0} State:{1}", SolviVio.Common.MFUtils.ObjVerString(environment.ObjVer), environment.StateID);
				try
				{
					trace?.TraceBeforeStatePostConditions(environment.ActivityID.DisplayValue, methodStateVer);
					this.log?.Trace($"Evaluating state post-conditions. ",
						$"{environment.ObjVer:l}, State:{environment.StateID}, Method:{this.LogString}");

					// A result of false here means the post-conditions failed, while the method
					// still returns true because a check ran.
					conditionsOk = this.postConditionsMethod(environment, out message);

					trace?.TraceAfterStatePostConditions(environment.ActivityID.DisplayValue, methodStateVer);
					this.log?.Trace($"State post-conditions met: {conditionsOk}");
					return true;
				}
				catch (ScriptCancellationException)
				{
					trace?.TraceAfterStatePostConditions(environment.ActivityID.DisplayValue, methodStateVer, "State post-conditions check was cancelled.");
					this.log?.Trace($"State post-conditions check was cancelled.");
					throw;
				}
				catch (Exception e)
				{
					// Call the trace interface.
					trace?.TraceAfterStatePostConditions(environment.ActivityID.DisplayValue, methodStateVer, e.Message);

					// Log.
					this.log?.Warn(e, $"Evaluating state post-conditions failed. ",
						$"{environment.ObjVer:l}, State:{environment.StateID}, Method:{this.LogString}");

					// Re-throw.
					throw;
				}
			}

			return false;
		}
	}
}
