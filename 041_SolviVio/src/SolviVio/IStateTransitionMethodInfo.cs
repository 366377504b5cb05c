using SolviVio.Common;

namespace SolviVio
{
	/// <summary>
	/// The interface for a state transition method info.
	/// </summary>
	public interface IStateTransitionMethodInfo
		: IMethodInfoBase
	{
		/// <summary>
		/// Evaluates whether an automatic state transition should take place.
		/// </summary>
		/// <param name="environment">
		/// The current state transition environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <param name="allowTransition">
		/// Whether the transition is allowed.
		/// </param>
		/// <param name="nextState">
		/// The state to move to.
		/// </param>
		/// <returns>
		/// Whether the trigger was evaluated - will be used to call the
		/// next rule in line, if any.
		/// </returns>
		bool EvaluateAutomaticStateTransitionTrigger
		(
			StateTransitionEnvironment environment,
			IExecutionTrace trace,
			out bool allowTransition,
			out int nextState
		);
	}
}
