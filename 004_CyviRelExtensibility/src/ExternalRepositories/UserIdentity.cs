/*
 * Identity of a user, adding only a constructor that passes the Id to the base.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UserIdentity : Identity
    {
        public UserIdentity( string id )
            : base( id )
        {
        }
    }
}
