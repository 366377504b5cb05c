using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	///   Search tool response
	/// </summary>
	public class SearchToolResponse
	{
		/// <summary>
		///  Search result, containing object file
		/// </summary>
		public IList<SearchResult> SearchResults { get; set; }

		/// <summary>
		///   Maximum amount of search results
		/// </summary>
		public SearchResultType ResultType { get; set; }

		/// <summary>
		/// The chat input query category.
		/// </summary>
		public ChatInputCategory QueryCategory { get; set; }

		/// <summary>
		/// The search time in ms. 
		/// </summary>
		public long SearchTime { get; set; }

		/// <summary>
		///  Control of search result variables
		/// </summary>
		public enum SearchResultType
		{
			/// <summary>
			/// Chunk comes first, so it has value 0 and is what an unset or missing value
			/// deserializes to.
			/// </summary>
			Chunk, // default

			/// <summary>
			/// Inserting members before this one would renumber it and change how stored or
			/// serialized numbers are read.
			/// </summary>
			FullText
		}
	}
}
