using System.Threading.Tasks;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.Interfaces
{
	/// <summary>
	/// Provides basic access to file content of an object version.
	/// </summary>
	public interface IObjectFileAccessor
    {
        /// <summary>
        /// The type of the object that this object file accessor is for
        /// </summary>
        int ObjectType { get; }

        /// <summary>
        /// The class of the object that this object file accessor is for
        /// </summary>
        int Class { get; }

        /// <summary>
        /// The ID of the object that this object file accessor is for
        /// </summary>
        string Id { get; }

        /// <summary>
        /// PropertyValues of the file, needed to get IntelligenceServices based metadata.
        /// </summary>
        PropertyValues Properties { get; }
        
		/// <summary>
		/// Gets the filename for the file
		/// </summary>
		string Filename { get; }

		/// <summary>
		/// Gets the file extension
		/// </summary>
		string Extension { get; }

		/// <summary>
		/// Retrieves the file content as a string
		/// </summary>
		/// <param name="vault">The vault that the file is in</param>
        /// <param name="processEmptyFiles">indicates if empty files should still be processed</param>
        /// <returns></returns>
        Task<string> GetFileContentAsync(Vault vault, bool processEmptyFiles);

        /// <summary>
        /// Set when reading the content failed, so that case can be told apart from a file that is
        /// only empty.
        /// </summary>
        bool ErrorInReadingFileContent { get; }

        /// <summary>
        /// True when the file has no content; GetFileContentAsync only processes such files when
        /// processEmptyFiles is set.
        /// </summary>
        bool FileContentIsEmpty { get; }
    }

}
