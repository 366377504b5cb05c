using System.IO;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;

namespace CyviRel.Extensibility.Framework.IntelligenceServices.Utilities
{
    /// <summary>
    /// Builds information about the original file from a given metadata request.
    /// Information includes the original filename, the original file path and the original file extension.
    /// All information is derived from the behind-the-scenes property "Single file document - Original file path" (ID=75)
    /// For a single file document, "Original file path" (ID=75) contains the path of the temporary file that is put in the filesystem cache and a '|' symbol, followed by the original path and filename.
    /// I.e.:  Original file path = uri_as_string_without_protocolprefix_from_temp_file | path_with_filename_of_original_file .
    /// </summary>
    public class OriginalFilePathInformation
    {
        /// <summary>
        /// Returns the extension of the original file (type=string, including the '.' dot)
        /// </summary>
        public string FileExtension { get; set; } = "";
        /// <summary>
        /// Returns the original filename (type=string, including file extension)
        /// </summary>
        public string Filename { get; set; } = "";
        /// <summary>
        /// Returns the original file path with filename (type=string, including file extension)
        /// </summary>
        public string FilePathWithFilename { get; set; } = "";

        /// <summary>
        /// Gets full original file path and filename from a metadata request.
        /// </summary>
        /// <param name="request">The request</param>
        /// <param name="fileContentSource">The file content source, from which the request was constructed</param>
        /// <returns></returns>
        public static OriginalFilePathInformation GetOriginalPathInformation(MetadataRequest request, IFileContentSource fileContentSource)
        {
            // The path is taken from the existing metadata, so a request without property 75 gives
            // an empty path.
            MFilesAPI.PropertyValues propertyValues = request.ExistingMetadata;

            string fullPath = "";
            foreach (MFilesAPI.PropertyValue propertyValue in propertyValues)
            {
                // "Original file path" (ID=75) contains the temp file path, followed by the actual original file path & filename:  temp_path | original_path
                if (propertyValue.PropertyDef == 75)
                {
                    // The display value is used as it is; only the first property 75 found counts.
                    var originalPath = propertyValue.Value.DisplayValue; // path

                    fullPath = originalPath;
                    break;
                }
            }

            // Trimming of the | symbol is required.
            fullPath = fullPath.Substring(fullPath.LastIndexOf('|') + 1);

            var path = new OriginalFilePathInformation();

            // The extension comes from the content source, not the path, and gets a leading dot;
            // an empty one stays "".
            if(!string.IsNullOrEmpty(fileContentSource.Extension))
                path.FileExtension = "." + fileContentSource.Extension; // extension

            // Path.GetFileName takes the part after the last separator; an empty path leaves
            // Filename as "".
            if(!string.IsNullOrEmpty(fullPath))
                path.Filename = Path.GetFileName(fullPath); // filename

            path.FilePathWithFilename = fullPath;

            return path;
        }
    }
}
