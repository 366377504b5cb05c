using System;

namespace CyviRel.Extensibility.Common
{
    /// <summary>
    /// Represents a collection of file content sources (<see cref="IFileContentSource"/>).
    /// </summary>
    [Serializable]
    public class FileContentSourceCollection : IntelligenceServices.FileContentSourceCollection
    {
    }
}
