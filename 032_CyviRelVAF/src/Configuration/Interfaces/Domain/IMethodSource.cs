namespace SolviVio.Configuration.Interfaces.Domain
{
	/// <summary>
	/// Marks a <see cref="Source"/> that names a method (such as a vault extension method)
	/// a domain element calls.
	/// </summary>
	public interface IMethodSource
	{
	}
}
