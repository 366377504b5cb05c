/*
 * Identifies a repository connection by a string id, its status and whether it has a background
 * user. The three static factories build the common shapes through object initializers. Each
 * member is mapped both to a lower-case data-contract name and to a separate native name.
 */
using CyviRel.Common.Types.Attributes;
using System.Runtime.Serialization;

namespace CyviRel.Common.Types {
    /// Represents a repository in the server.
    [NativeType("CMF_RepositoryConnection")]
    [DataContract]
    public class RepositoryConnection {

        /// <summary>
        /// Needed by the factories' object initializers; leaves Id null, Status at its enum default
        /// and HasBackgroundUser false.
        /// </summary>
        public RepositoryConnection() { }

        /// <summary>
        /// Status is fixed to Active; only the id and the background-user flag come from the
        /// caller.
        /// </summary>
        static public RepositoryConnection CreateActive(string id, bool hasBackgroundUser) {
            return new RepositoryConnection {
                Id = id,
                Status = RepositoryConnectionStatus.Active,
                HasBackgroundUser = hasBackgroundUser
            };
        }

        /// <summary>
        /// Sets only Id, so Status keeps the enum's zero value and HasBackgroundUser stays false.
        /// </summary>
        static public RepositoryConnection CreateDisabled(string id) {
            return new RepositoryConnection {
                Id = id
            };
        }

        /// <summary>
        /// General form: every field comes from the arguments and none is checked.
        /// </summary>
        static public RepositoryConnection Create(string id, RepositoryConnectionStatus status, bool hasBackgroundUser) {
            return new RepositoryConnection {
                Id = id,
                Status = status,
                HasBackgroundUser = hasBackgroundUser
            };
        }

        [DataMember(Name = "id")]
        [NativeMember(Name = "ID", SetterName = "SetIDUnsafe")]
        public string Id {
            get;
            set;
        }

        [DataMember(Name = "status")]
        [NativeMember(Name = "rcsStatus")]
        public RepositoryConnectionStatus Status {
            get; 
            set;
        }

        [DataMember(Name = "hasBackgroundUser")]
        [NativeMember(Name = "HasBackgroundUser")]
        public bool HasBackgroundUser {
            get;
            set;
        }
    }
}
