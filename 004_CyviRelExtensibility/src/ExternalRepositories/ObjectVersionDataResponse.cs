/*
 * Response for one requested object version that holds either ObjectVersionData or an error. It
 * can be built from an error type, an error object or data.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class ObjectVersionDataResponse : Response<ObjectVersionIdentity, ObjectVersionData>
    {
        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ErrorType errorType)
            : base(requestedIdentity, errorType)
        { }

        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ErrorInfo error)
            : base(requestedIdentity, error)
        { }

        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ObjectVersionData responseData)
            : base(requestedIdentity, responseData)
        {
        }

        /// <summary>
        /// Lets subclasses pass data and error together; the base throws unless exactly one of them
        /// is non-null.
        /// </summary>
        protected ObjectVersionDataResponse( ObjectVersionIdentity requestedIdentity, ObjectVersionData responseData, ErrorInfo error )
            : base( requestedIdentity, responseData, error )
        {
        }
    }
}
