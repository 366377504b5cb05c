using CyviRel.ServerBackends.Common.Model;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
	/// <summary>
	/// Chat message object
	/// </summary>
	public class ChatMessage
	{
		///<summary>
		/// The role for the message
		///</summary>
		public ChatRole Role { get; set; }

		///<summary>
		/// The message prompt or reply
		///</summary>
		public string Content { get; set; }

		///<summary>
		/// Tool calls which need to be resolved for the request.
		///</summary>
		public IList<ChatToolCall> ToolCalls { get; set; }

		///<summary>
		/// The id of the tool the result corresponds to.
		///</summary>
		public string ToolCallId { get; set; }

		///<summary>
		/// List of sources
		///</summary>
		public IList<ChatMessageSource> MessageSources { get; set; }

		/// <summary>
		/// The request context
		/// </summary>
		public ChatRequestContext Context { get; set; }
	}

	/// <summary>
	/// Chat message source type
	/// </summary>
	public class ChatMessageSource
	{
		///<summary>
		/// The title of the message
		///</summary>
		public string Title { get; set; }

		/// <summary>
		/// Vault guid + item id + version used for a potential security filter
		/// </summary>
		public ObjVer ObjVer { get; set; }

		/// <summary>
		/// Single file information
		/// </summary>
		public ObjectFile ObjectFile { get; set; }

		///<summary>
		/// The index of the object/file, since there can be multiple results with the same source, we will use sourceIndex to scroll to the right part of the source content.
		///</summary>
		public int SourceIndex { get; set; }
	}
}
