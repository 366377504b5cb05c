using MFilesAPI;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// A representation of the identity of a response sent from the repository.
	/// </summary>
	public interface IResponse
	{
		/// <summary>
		/// The identity referenced in the request that created
		/// this response.
		/// </summary>
		Identity RequestedIdentity { get; }

		/// <summary>
		/// Gets the error info associated with this response.
		/// </summary>
		ErrorInfo Error { get; }

		/// <summary>
		/// Gets the result of the response (e.g. an <see cref="ObjectVersion"/>, <see cref="ObjectFile"/>...)
		/// </summary>
		object Result { get; }

		/// <summary>
		/// Gets if the request succeeded for the specific <see cref="RequestedIdentity"/>.
		/// </summary>
		bool Successful { get; }
	}
}
