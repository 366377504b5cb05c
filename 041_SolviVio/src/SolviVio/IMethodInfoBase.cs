namespace SolviVio
{
	/// <summary>
	/// Extensible base interface for method infos. Any event handlers, state actions etc.
	/// that are supported by the application must also implement this with a new interface,
	/// making it possible to recognize the kind of method info classes as a group.
	/// </summary>
	public interface IMethodInfoBase
	{
		/// <summary>
		/// Returns a sensible log string for this item.
		/// Suggested use is something like AssemblyNameAndVersion,ClassName.MethodName.
		/// </summary>
		string LogString { get; }
		
		/// <summary>
		/// The priority of this method - how soon it is run.
		/// </summary>
		int Priority { get; }
	}
}
