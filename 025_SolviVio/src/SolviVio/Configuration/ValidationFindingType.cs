namespace SolviVio.Configuration
{
	/// <summary>
	/// Values are explicit, so stored numbers stay stable if members are reordered.
	/// </summary>
	public enum ValidationFindingType
	{
		Undefined = 0,
		Exception = 1,
		Error = 2,
		Warning = 3,
		Ok = 4,
		Skipped = 5,
		Info = 6,
		/// <summary>
		/// An error that stops the configuration from being used at all.
		/// </summary>
		Fatal = 7,
		/// <summary>
		/// The configuration can be saved but would fail when it runs.
		/// </summary>
		WouldFailToRun = 8,
		/// <summary>
		/// The configuration must not be saved as it is.
		/// </summary>
		ProhibitConfigurationToBeSaved = 9
	}
}
