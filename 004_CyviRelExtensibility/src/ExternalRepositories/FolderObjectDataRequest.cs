/*
 * Request part carrying the object-data request for a folder's matching object.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FolderObjectDataRequest : RequestPart
    {
        public ObjectVersionDataRequest Request { get; protected internal set; }
    }
}
