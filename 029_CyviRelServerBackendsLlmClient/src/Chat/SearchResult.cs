using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	///  Search result, containing object file
	/// </summary>
	public class SearchResult
	{
		/// <summary>
		/// Represetns a label relevant for result
		/// </summary>
		public string ResultLabel { get; set; }
		
		/// <summary>
		/// Represents a title of the result
		/// </summary>
		public string Title { get; set; }

		/// <summary>
		/// Represents an excerpt from the result objectFile
		/// </summary>
		public string Contents { get; set; }

		/// <summary>
		/// Search score for the result
		/// </summary>
		public double Score { get; set; }

		/// <summary>
		/// Vault guid + item id + version used for a potential security filter
		/// </summary>
		public ObjVer ObjVer { get; set; }

		/// <summary>
		/// Single file information
		/// </summary>
		public ObjectFile ObjectFile { get; set; }
	}
}
