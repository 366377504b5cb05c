using MFilesAPI;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// The search engine used by the server.
	/// </summary>
	public enum SearchEngine
	{
		/// <summary>
		/// Full text search within dtSearch
		/// </summary>
		DtSearch,

		/// <summary>
		/// Full text search with IDOL Server as the main search database.
		/// </summary>
		Idol,

		/// <summary>
		/// Full text search within Azure Search.
		/// </summary>
		AzureSearch,

		/// <summary>
		/// Internal use (prepared for the future).
		/// </summary>
		SmartSearch,

		/// <summary>
		/// Search with Aino.ai as the main search database.
		/// </summary>
		AinoSearch,

		/// <summary>
		/// Search with Goldfish as the main search database.
		/// </summary>
		Goldfish
	}
}
