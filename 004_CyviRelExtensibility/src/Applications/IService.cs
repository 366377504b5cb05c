namespace CyviRel.Extensibility.Applications
{
	/// <summary>
	/// A base interface for all services.
	/// </summary>
	public interface IService
	{
	}
}
