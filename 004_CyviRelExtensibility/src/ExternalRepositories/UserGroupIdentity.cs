/*
 * Identity of a user group, adding only a constructor that passes the Id to the base.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    [DataContract]
    public class UserGroupIdentity : Identity
    {
        public UserGroupIdentity( string id )
            : base( id )
        {
        }
    }
}
