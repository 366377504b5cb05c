/*
 * Caps on how many objects and subfolders a folder listing returns, set only internally or by
 * subclasses.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FolderContentsRequest
    {
        public int MaxObjectResultsCount { get; protected internal set; }
        public int MaxFolderResultsCount { get; protected internal set; }
    }
}
