using SolviVio.Common;

namespace SolviVio
{
	/// <summary>
	/// The interface for a state method info.
	/// </summary>
	public interface IStateMethodInfo
		: IMethodInfoBase
	{
		/// <summary>
		/// Executes the scripted action.
		/// </summary>
		/// <param name="environment">
		/// The current state environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <returns>
		/// Whether the action was run - will be used to call the next rule
		/// in line, if any.
		/// </returns>
		bool RunAction
		(
			StateEnvironment environment,
			IExecutionTrace trace
		);

		/// <summary>
		/// Evaluates whether preconditions are ok.
		/// </summary>
		/// <param name="environment">
		/// The current state environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <param name="conditionsOk">
		/// Whether the preconditions are ok.
		/// </param>
		/// <param name="message">
		/// An explanation of the result. The display style
		/// depends on the system configuration.
		/// </param>
		/// <returns>
		/// Whether the preconditions were evaluated - will be used to call the
		/// next rule in line, if any.
		/// </returns>
		bool EvaluatePreConditions
		(
			StateEnvironment environment,
			IExecutionTrace trace,
			out bool conditionsOk,
			out string message
		);

		/// <summary>
		/// Evaluates whether postconditions are ok.
		/// </summary>
		/// <param name="environment">
		/// The current state environment.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		/// <param name="conditionsOk">
		/// Whether the postconditions are ok.
		/// </param>
		/// <param name="message">
		/// An explanation of the result. The display style
		/// depends on the system configuration.
		/// </param>
		/// <returns>
		/// Whether the postconditions were evaluated - will be used to call the
		/// next rule in line, if any.
		/// </returns>
		bool EvaluatePostConditions
		(
			StateEnvironment environment,
			IExecutionTrace trace,
			out bool conditionsOk,
			out string message
		);
	}
}
