using CyviRel.ServerBackends.Common.Model;
using Newtonsoft;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Net.Http;

namespace CyviRel.ServerBackends.Llm.Client.Extract
{
	/// <summary>
	/// Current property value for an object.
	/// </summary>
	public class CurrentPropertyValue
	{
		///<summary>
		/// The property's ID in M-Files (before any mapping is applied).
		///</summary>
		public int PropertyId { get; set; }

		///<summary>
		/// The property's name in M-Files. 
		///</summary>
		public string Name { get; set; }

		///<summary>
		/// Value of the property as plain text
		///</summary>
		public string Value { get; set; }
	}

	///<summary>
	/// Request for extracting data.
	///</summary>	
	public class ExtractRequest : OpenAiRequest
	{
		///<summary>
		/// The class ID in M-Files. 
		///</summary>
		public int ClassId { get; set; }

		/// <summary>
		///  The property which this class is set to.
		/// </summary>
		public PropertyDefinition ClassProperty { get; set; }

		/// <summary>
		/// The properties than can be extracted.
		/// </summary>
		public IEnumerable<PropertyDescription> Properties { get; set; }

		/// <summary>
		/// The potential values from the class value list.
		/// </summary>
		public IEnumerable<Lookup> ClassValueList { get; set; }

		/// <summary>
		/// The mode to use when processing the request.
		/// </summary>
		public ProcessingMode ProcessingMode { get; set; }

		/// <summary>
		/// The properties which already have values populated in M-Files.
		/// </summary>
		public IEnumerable<CurrentPropertyValue> CurrentObjectMetadata { get; set; }

		/// <summary>
		/// Whether to return additional property suggestions based upon potential values in the file.
		/// </summary>
		public bool EnableAdditionalPropertySuggestions { get; set; } = false;

		/// <summary>
		/// The catalog of target properties which may be suggested.
		/// </summary>
		public IEnumerable<PropertyCatalogEntry> PropertyCatalog { get; set; }

		/// <summary>
		/// Upper bound on new properties that can be suggested.
		/// </summary>
		public int? MaxNewPropertiesToSuggest { get; set; }
    }

    ///<summary>
    /// Multipart extensions for Extract components. Helper for when multiple files are sent to an endpoint that still needs a typed model
    ///</summary>
    internal static class ExtractRequestMultipartExtensions
    {
        /// <summary>
        /// Transfer an extract request into a formdata message which can hold multiple/different content parts
        /// </summary>
        /// <param name="request">The extract request to transfer to multi part</param>
        public static MultipartFormDataContent ToMultipartContent(this ExtractRequest request)
        {
            // The form content is returned to the caller, which owns it and its parts and must
            // dispose them after sending.
            var multipartContent = new MultipartFormDataContent();

            // The whole request goes into the JSON part, including Files; whether file bytes are
            // also serialized there depends on how ObjectFile is set up for Json.NET.
            var jsonRequest = JsonConvert.SerializeObject(request);
            var stringContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
            // The part name "request" is what the receiving endpoint binds the typed model from.
            multipartContent.Add(stringContent, "request");

			// A null file list still yields a valid form holding only the JSON part.
			if (request.Files != null)
			{
				// Null files and files with null or empty data are skipped silently, so the number
				// of file parts can be smaller than Files.
				foreach (var file in request.Files.Where(f => f?.FileData != null && f.FileData.Length > 0))
				{
					// The byte array is wrapped, not copied, so the data must not change before
					// the content is sent.
					var fileContent = new ByteArrayContent(file.FileData);
					fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

					//Add correct file name and varname for the file
					multipartContent.Add(fileContent, string.Format("file_{0}", file.Id), string.Format("file_{0}", file.Id));
				}
			}

			// Each file part is named and given a file name from its Id, so files sharing an Id
			// produce duplicate part names.
			return multipartContent;
		}
    }
}
