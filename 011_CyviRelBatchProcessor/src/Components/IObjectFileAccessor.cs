/*
 * Read-only view of one vault object's type, class, properties and file name, with the file text
 * fetched on demand and a flag for a failed read.
 */
using MFilesAPI;
using CyviRel.Extensibility.Applications;
using MFiles;

namespace CyviRel.BatchProcessor.Components
{
    public interface IObjectFileAccessor
    {
        int ObjectType { get; }
        int Class { get; }
        PropertyValues Properties { get; }
        string Filename { get; }
        string Extension { get; }
        string GetFileContent();
        bool ErrorInReadingFileContent { get; }
    }
}
