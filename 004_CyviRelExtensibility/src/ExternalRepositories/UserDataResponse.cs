/*
 * Response for one requested user that holds either UserData or an error. A null error is
 * rejected, but null data is accepted.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserDataResponse : Response<UserIdentity, UserData>
    {
        public UserDataResponse(UserIdentity requestedIdentity, ErrorInfo error) 
            : base(requestedIdentity, error)
        {
        }

        public UserDataResponse(UserIdentity requestedIdentity, UserData responseData)
            : base(requestedIdentity, responseData)
        {
        }
    }
}
