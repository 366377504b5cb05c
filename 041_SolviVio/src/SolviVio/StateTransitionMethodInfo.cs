/*
 * Wraps one reflected method that decides whether an automatic state transition should fire and
 * which state it leads to. EvaluateAutomaticStateTransitionTrigger returns false when the delegate
 * is unset or the attribute does not match the environment. Otherwise it calls the method, traces
 * and logs around it, and returns true with the method's decision in allowTransition and
 * nextState. Exceptions are traced, logged and rethrown.
 */
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using System;
using System.Reflection;

namespace SolviVio
{

	public class StateTransitionMethodInfo
		: IStateTransitionMethodInfo
	{
		/// <summary>
		/// The wrapped method returns whether the transition is allowed and gives the target state
		/// through nextState.
		/// </summary>
		public delegate bool AutomaticStateTransitionTriggerMethod(StateTransitionEnvironment environment, out int nextState);
		protected AutomaticStateTransitionTriggerMethod automaticStateTransitionConditionsMethod = null;

		protected StateTransitionAttribute attribute = null;
		public virtual int Priority { get => this.attribute.Priority; }

		public string LogString { get; set; }

		private ILogger log = LogManager.GetLogger(typeof(StateTransitionMethodInfo));

		public StateTransitionMethodInfo(MethodInfo method, object instance, StateTransitionAttribute attribute)
		{
			// Set the additional attribute
			this.attribute = attribute;

			// Create delegate to the method.
			this.automaticStateTransitionConditionsMethod = (AutomaticStateTransitionTriggerMethod)Delegate.CreateDelegate(typeof(AutomaticStateTransitionTriggerMethod), instance, method);

			// Set the log string.
			this.LogString = automaticStateTransitionConditionsMethod.Method.DeclaringType.Name + "." + automaticStateTransitionConditionsMethod.Method.Name;
		}

		public virtual bool EvaluateAutomaticStateTransitionTrigger(StateTransitionEnvironment environment, IExecutionTrace trace, out bool allowTransition, out int nextState)
		{
			// These defaults reach the caller whenever the method is not run, which means no
			// transition and a nextState of -1.
			allowTransition = false;
			nextState = -1;
			if (this.automaticStateTransitionConditionsMethod == null)
				return false;

			if (this.attribute.MatchesEnvironment(environment))
			{
				// Unlike the state checks, the identifier also holds the transition ID, so trace
				// entries name both the state and the transition.
				string methodStmtVer = this.LogString + " ObjVer:" + SolviVio.Common.MFUtils.ObjVerString(environment.ObjVer) + string.Format(" State:{0}", environment.StateID) + string.Format(" Transition:{0}", environment.StateTransitionID);
				try
				{
					trace?.TraceBeforeAutomaticStateTransitionTrigger(environment.ActivityID.DisplayValue, methodStmtVer);
					this.log?.Trace($"Evaluating state transition trigger. {environment.ObjVer:l}, ",
						$"Transition:{environment.StateTransitionID}, Method:{LogString}");

					// Both outputs come from the wrapped method as they are, and the returned true
					// only means the trigger was evaluated.
					allowTransition = this.automaticStateTransitionConditionsMethod(environment, out nextState);

					trace?.TraceAfterAutomaticStateTransitionTrigger(environment.ActivityID.DisplayValue, methodStmtVer);
					this.log?.Trace($"State transition allowed: {allowTransition}");
					return true;
				}
				catch (ScriptCancellationException)
				{
					trace?.TraceAfterAutomaticStateTransitionTrigger(environment.ActivityID.DisplayValue, methodStmtVer, "State transition was cancelled.");
					this.log?.Trace($"State transition was cancelled.");
					throw;
				}
				catch (Exception e)
				{
					// Call the trace interface.
					trace?.TraceAfterAutomaticStateTransitionTrigger(environment.ActivityID.DisplayValue, methodStmtVer, e.Message);

					// Log.
					this.log?.Warn(e, $"State transition trigger evaluation failed. {environment.ObjVer:l}, ",
						$"Transition:{environment.StateTransitionID}, Method:{LogString}");

					// Re-throw.
					throw;
				}
			}

			return false;
		}
	}
}
