using CyviRel.ServerBackends.Common.Model;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ServerBackends.Llm.Client
{
	/// <summary>
	/// Base class for all OpenAi requests types
	/// </summary>
	public abstract class OpenAiRequest : BaseRequest
	{
		/// <summary>
		/// Context of the AI request
		/// </summary>
		public IEnumerable<string> FilePlainTexts => Files?.Select(x => x.PlainText);

		/// <summary>
		/// Vault guid + item id + version used for a potential security filter
		/// </summary>
		public ObjVer ObjVer { get; set; }

		///<summary>
		/// Flag to indicate that the request contains multiple files. If this is set to true, there needs to be multiple content type headers for each content item.
		///</summary>
		public bool IsMultiFile { get; set; }

		///<summary>
		/// The physical files to extract information from
		///</summary>
		public IEnumerable<ObjectFile> Files { get; set; }
	}
}
