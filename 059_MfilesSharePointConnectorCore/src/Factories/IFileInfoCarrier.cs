/*
 * Adds file size, its precision and the file name to the display name and timestamps of
 * IInfoCarrier.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IFileInfoCarrier : IInfoCarrier
    {
        long Size { get; }

        FileSizePrecision FileSizePrecision { get; }

        string FileName { get; }
    }
}
