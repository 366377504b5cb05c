using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
	/// Collection of text suggestion files.
	/// </summary>
	[Serializable]
    public class FileContentSourceCollection
        : Collection<IFileContentSource>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public FileContentSourceCollection()
        {
        }
    }
}
