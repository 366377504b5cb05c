namespace CyviRel.Extensibility.Applications
{
	/// <summary>
	/// A base interface for all services.
	/// </summary>
	public interface IService
	{
		/// <summary>
		/// Name of the service.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Identifies the service within its application.
		/// </summary>
		System.Guid Guid { get; }
	}
}
