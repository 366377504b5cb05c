using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Information about folder needed to list its contents.
    /// </summary>
    [Serializable]
    public class FolderInfoRequest : RequestPart
    {
    }
}
