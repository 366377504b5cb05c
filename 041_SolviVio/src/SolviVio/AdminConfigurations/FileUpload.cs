using SolviVio.Configuration.AdminConfigurations;
using System;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// Interface to be implemented by admin configuration nodes if they wish to handle file uploads.
	/// Used by browser style clients (Web Access and JS) only at the moment.
	/// </summary>
	public interface IFileUploadCapableNode
	{
		/// <summary>
		/// Handles the uploaded file for the operation
		/// Called only when previously prompted from the client by the operation
		/// using clientOps.PromptFileUpload.
		/// </summary>
		/// <param name="context">Context for the purposes of scoping the operation.</param>
		/// <param name="clientOps">Set of directives that the client(s) should take after this operation.</param>
		/// <param name="upload">File uploaded from the client that invoked the operation.</param>
		void HandleFileUpload(
			IConfigurationRequestContext context,
			ClientOperations clientOps,
			FileUpload upload);
	}

	/// <summary>
	/// Contains details of a file uploaded from a client.
	/// </summary>
	public class FileUpload
	{
		/// <summary>
		/// The supported content types for Plain text or base64 encoded content.
		/// </summary>
		public enum ContentType
		{
			/// <summary>
			/// Undefined is the default value and the value used when parsing fails; file
			/// operations reject it.
			/// </summary>
			Undefined,
			PlainText,
			Base64Encoded
		}


		/// <summary>
		/// The ID of the upload. As passed from the server.
		/// </summary>
		public string Id { get; }

		/// <summary>
		/// The name of the uploaded file.
		/// </summary>
		public string FileName { get; }

		/// <summary>
		/// The content of the uploaded file. Encoded as plaintext or base64 depending in what was defined.
		/// </summary>
		public string Content { get; }

		/// <summary>
		/// Type of the Content.
		/// </summary>
		public ContentType Type { get; }

		/// <summary>
		/// Creates an object containing file properties.
		/// </summary>
		/// <param name="id">The ID of the upload.</param>
		/// <param name="name">The name of the uploaded file.</param>
		/// <param name="content">The content of the uploaded file.</param>
		/// <param name="type">Type of the content.</param>
		public FileUpload(string id, string name, string content, ContentType	type)
		{
			// No checks are made here. Any value, including null content or an Undefined type, is
			// kept exactly as given.
			Id = id;
			FileName = name;
			Content = content;
			Type = type;
		}
	}
}
