namespace SolviVio
{
	/// <summary>
	/// Describes the current status of a VAF application.
	/// </summary>
	public enum ApplicationRunningStatus
	{
		/// <summary>
		/// Not yet initialized.
		/// </summary>
		Uninitialized = 0,
		
		/// <summary>
		/// Event handlers are registered, but any calls that would
		/// be routed to the application must be blocked while this state
		/// is in effect.
		/// </summary>
		Initializing = 1,

		/// <summary>
		/// Event handlers are registered, and the application is running/operational. (Normal state.)
		/// </summary>
		Running = 2,

		/// <summary>
		/// Event handlers are still registered, but any calls that would
		/// be routed to the application should be blocked while this state
		/// is in effect (if any are raised at all).
		/// </summary>
		Uninitializing = 3
	}
}
