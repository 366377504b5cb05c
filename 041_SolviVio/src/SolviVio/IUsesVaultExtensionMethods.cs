namespace SolviVio
{
	/// <summary>
	/// Marks a vault application that adds vault extension methods at runtime, so that the
	/// shared vault extension method proxy is installed even when none are declared.
	/// </summary>
	public interface IUsesVaultExtensionMethods
	{
	}
}
