/*
 * Request part for indexing information, with no members of its own.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class IndexingInfoRequest : RequestPart
    {
    }
}
