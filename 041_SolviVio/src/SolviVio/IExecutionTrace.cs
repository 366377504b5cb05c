/*
 * Declares trace hooks whose names match the EventId members: a Before call and an After call for
 * each kind of application method, with CustomEvent as the one unpaired hook.
 */
namespace SolviVio
{
	/// <summary>
	/// Receives trace information before and after the application's methods are run.
	/// </summary>
	public interface IExecutionTrace
	{
		/// <summary>
		/// The same ActivityID can be passed to both calls of a pair, so a receiver can match an
		/// After call to its Before call.
		/// </summary>
		void TraceBeforeEvent(string ActivityID, string Name);
		/// <summary>
		/// Error is optional and is null when the caller omits it; only the After hooks take it, so
		/// a failure is reported once, on completion.
		/// </summary>
		void TraceAfterEvent(string ActivityID, string Name, string Error = null);
		void TraceBeforeExtensionMethod(string ActivityID, string Name);
		void TraceAfterExtensionMethod(string ActivityID, string Name, string Error = null);
		void TraceBeforePropertyCustomizedAutomaticNumbering(string ActivityID, string Name);
		void TraceAfterPropertyCustomizedAutomaticNumbering(string ActivityID, string Name, string Error = null);
		void TraceBeforePropertyCustomValueCalculation(string ActivityID, string Name);
		void TraceAfterPropertyCustomValueCalculation(string ActivityID, string Name, string Error = null);
		void TraceBeforePropertyValueValidation(string ActivityID, string Name);
		void TraceAfterPropertyValueValidation(string ActivityID, string Name, string Error = null);
		void TraceBeforeStateRunAction(string ActivityID, string Name);
		void TraceAfterStateRunAction(string ActivityID, string Name, string Error = null);
		void TraceBeforeAutomaticStateTransitionTrigger(string ActivityID, string Name);
		void TraceAfterAutomaticStateTransitionTrigger(string ActivityID, string Name, string Error = null);
		void TraceBeforeStatePostConditions(string ActivityID, string Name);
		void TraceAfterStatePostConditions(string ActivityID, string Name, string Error = null);
		void TraceBeforeStatePreConditions(string ActivityID, string Name);
		void TraceAfterStatePreConditions(string ActivityID, string Name, string Error = null);
		/// <summary>
		/// CustomEvent has no Error parameter and no After counterpart, so it reports a single
		/// point rather than a span.
		/// </summary>
		void TraceCustomEvent(string ActivityID, string Name);
	}
}
