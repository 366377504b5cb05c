using MFilesAPI;

namespace CyviRel.Extensibility.Common
{
    /// <summary>
    /// Data object context to pass the data between the service and client
    /// </summary>
    public class RepositoryObjectData
    {
        /// <summary>
        /// Gets the object version and properties.
        /// </summary>
        /// <value>The object version and properties.</value>
        public ObjectVersionAndProperties ObjectVersionAndProperties { get; }

        /// <summary>
        /// Gets the file contents.
        /// </summary>
        /// <value>The file contents.</value>
        public FileContentSourceCollection FileContents { get; }
    }
}
