using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// User information request.
    /// </summary>
    [Serializable]
    public class UserInfoRequest : RequestPart
    {
    }
}
