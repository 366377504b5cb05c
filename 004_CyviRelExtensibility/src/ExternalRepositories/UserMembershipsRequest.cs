using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Information about a user's memberships.
    /// </summary>
    [Serializable]
    public class UserMembershipsRequest : RequestPart
    {
    }
}
