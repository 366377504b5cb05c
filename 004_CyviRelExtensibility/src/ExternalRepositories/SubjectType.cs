using MFilesAPI;
using Newtonsoft.Json;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Describes the type for a user or user group.
	/// </summary>
	public enum SubjectType
	{
		/// <summary>
		/// A user.
		/// </summary>
		User,

		/// <summary>
		/// A user group.
		/// </summary>
		Group
	}
}
