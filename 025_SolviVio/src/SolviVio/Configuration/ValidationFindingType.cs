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
		Info = 6
	}
}
