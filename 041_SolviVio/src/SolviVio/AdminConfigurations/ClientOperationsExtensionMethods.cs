using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using System;
using System.Text;

namespace SolviVio.AdminConfigurations
{
	/// <summary>
	/// Contains methods to extend ClientOperations.
	/// </summary>
	public static class ClientOperationsExtensionMethods
	{
		/// <summary>
		/// Add a client directive to the client operations to prompt file upload.
		/// </summary>
		/// <param name="clientOps">Client operations to add the directive to.</param>
		/// <param name="uploadId">The id of the upload.</param>
		/// <param name="type">Type of the content.</param>
		/// <param name="fileFilters">Filters type displayed in a save file dialog in a client.</param>
		public static void PromptFileUpload(
			this ClientOperations clientOps,
			string uploadId,
			FileUpload.ContentType type,
			string fileFilters = "All files (*.*)|*.*")
		{
			// The upload target is built by AdminConfigurationManager, so nodes under any other
			// manager cannot prompt for an upload.
			var mgr = (clientOps.Manager as AdminConfigurationManager);
			if (mgr == null)
				throw new System.Exception("Only available on nodes managed by AdminConfigurationManager.");

			// This mirrors the check in GetFileUploadSource but fails earlier, before any
			// directive is built.
			if (type != FileUpload.ContentType.PlainText
				&& type != FileUpload.ContentType.Base64Encoded)
			{
				throw new ArgumentException($"Invalid {nameof(FileUpload.ContentType)}: {type} ", nameof(type));
			}

			var directive = new PromptUploadFile
			{
				Target = mgr.GetFileUploadSource(clientOps.DefaultNodeLocation, uploadId, type),
				Base64Encode = (type == FileUpload.ContentType.Base64Encoded),
				Filters = fileFilters
			};

			// The directive reaches the client only when clientOps.GetResponse is later
			// serialized.
			clientOps.Directives.Add(directive);
		}

		/// <summary>
		/// Add a client directive to the client operations to prompt file download.
		/// </summary>
		/// <param name="clientOps">Client operations to add the directive to.</param>
		/// <param name="fileContent">The content of the file.</param>
		/// <param name="type">Encoding type of the file content.</param>
		/// <param name="fileName">Optional default file name.</param>
		/// <param name="fileFilters">Filters type displayed in a save file dialog in a client.</param>
		public static void PromptDownloadFile(
			this ClientOperations clientOps,
			string fileContent,
			FileUpload.ContentType type,
			string fileName = "",
			string fileFilters = "All files (*.*)|*.*")
		{
			// Empty content is rejected along with null, so no download prompt is ever issued for
			// a zero-length file.
			if (String.IsNullOrEmpty(fileContent))
				throw new ArgumentNullException(nameof(fileContent));

			if (type != FileUpload.ContentType.PlainText
				&& type != FileUpload.ContentType.Base64Encoded)
			{
				throw new ArgumentException($"Invalid {nameof(FileUpload.ContentType)}: {type} ", nameof(type));
			}

			// The content travels inside the response unchanged. Base64Encoded only tells the
			// client how to decode it.
			var directive = new PromptDownloadFile
			{
				Content = fileContent,
				Base64Encoded = (type == FileUpload.ContentType.Base64Encoded),
				Name = fileName,
				Filters = fileFilters
			};

			clientOps.Directives.Add(directive);
		}
	}
}
