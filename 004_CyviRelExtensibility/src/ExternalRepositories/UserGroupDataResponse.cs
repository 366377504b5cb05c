/*
 * Response for one requested user group that holds either UserGroupData or an error. A null error
 * is rejected, but null data is accepted.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserGroupDataResponse : Response<UserGroupIdentity, UserGroupData>
    {
        public UserGroupDataResponse(UserGroupIdentity requestedIdentity, ErrorInfo error)
            : base(requestedIdentity, error)
        {
        }

        public UserGroupDataResponse(UserGroupIdentity requestedIdentity, UserGroupData responseData)
            : base(requestedIdentity, responseData)
        {
        }
    }
}
