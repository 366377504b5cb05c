using Newtonsoft.Json;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Getting condition status.
	/// </summary>
	public enum UnavailabilityReason
	{
		/// <summary>
		/// Normal condition&ndash;Available.
		/// </summary>
		Available,

		/// <summary>
		/// Abnormal condition&ndash;Deleted.
		/// </summary>
		Deleted
	}
}
