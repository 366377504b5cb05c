namespace CyviRel.Extensibility.IntelligenceServices
{
	using System.IO;
	/// <summary>
	/// Stream accessor to a file content from the vault.
	/// </summary>
	public interface IFileContentSource
	{
		/// <summary>
		/// Extension of file (including dot, ".doc").
		/// </summary>
		string Extension { get; }

		/// <summary>
		/// Size of file.
		/// </summary>
		long Size { get; }

		/// <summary>
		/// Returns the file as a stream.
		/// </summary>
		/// <returns>The file as a stream.</returns>
		Stream GetFileStream();

		/// <summary>
		/// Returns the file as a (plain) text string.
		/// </summary>
		/// <remarks>
		/// The file is provided "as-is". The content is not modified in any way (e.g. no changes to line breaks). 
		/// Use <see cref="GetAsText(ContentExtractionOptions)"/> if you need to provide more arguments for the extraction.
		/// </remarks>
		/// <param name="maxLength">Maximum length (characters) of the returned string. When ommitted, the content is not split.</param>
		/// <returns>The file content in a plain text string.</returns>
		string GetAsText(int maxLength = int.MaxValue);

		/// <summary>
		/// Returns the file as a (plain) text string.
		/// </summary>
		/// <remarks>
		/// The file is provided "as-is" .The content is not modified in any way (e.g. no changes to line breaks). 
		/// </remarks>
		/// <param name="options">Extraction options.</param>
		/// <returns>The file content in a plain text string.</returns>
		string GetAsText(ContentExtractionOptions options);

		/// <summary>
		/// Language detection for the file.
		/// </summary>
		/// <returns>Detected language. Null when unable to detect the language. </returns>
		LanguageDetectionResult DetectLanguage();
	}
}
