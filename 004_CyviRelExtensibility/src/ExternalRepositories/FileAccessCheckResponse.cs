/*
 * Carries the answer to a read-access check on one object file version. The two factory methods
 * fix ReadAccessAllowed at creation and record the checked identity. Through IResponse, the
 * identity and the flag (boxed as Result) are exposed generically, and Successful stays true until
 * Error is assigned.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FileAccessCheckResponse : IResponse
    {
        public ObjectFileVersionIdentity RequestedIdentity { get; set; }

        Identity IResponse.RequestedIdentity => this.RequestedIdentity;

        public static FileAccessCheckResponse CreateReadAllowed(ObjectFileVersionIdentity identity)
        {
            return new FileAccessCheckResponse(identity, true);
        }

        public static FileAccessCheckResponse CreateReadDenied(ObjectFileVersionIdentity identity)
        {
            return new FileAccessCheckResponse(identity, false);
        }

        private FileAccessCheckResponse(ObjectFileVersionIdentity checkedVersion, bool visible)
        {
            this.RequestedIdentity = checkedVersion;
            this.ReadAccessAllowed = visible;
        }

        public bool ReadAccessAllowed { get; private set; }

        public ErrorInfo Error { get; set; }

        /// <summary>
        /// Success depends only on Error, so a successful response can still have ReadAccessAllowed
        /// false.
        /// </summary>
        public bool Successful => this.Error == null;

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public object Result => this.ReadAccessAllowed;
    }
}
