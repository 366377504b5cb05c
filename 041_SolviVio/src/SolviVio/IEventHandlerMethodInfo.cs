using SolviVio.Common;

namespace SolviVio
{
	/// <summary>
	/// The interface for an event handler method info.
	/// </summary>
	public interface IEventHandlerMethodInfo
		: IMethodInfoBase
	{
		/// <summary>
		/// Executes the event handler.
		/// </summary>
		/// <param name="environment">
		/// The environment of the current event handler.
		/// </param>
		/// <param name="trace">
		/// Execution trace information, to support a trace log.
		/// </param>
		void Execute(EventHandlerEnvironment environment, IExecutionTrace trace);
	}
}
