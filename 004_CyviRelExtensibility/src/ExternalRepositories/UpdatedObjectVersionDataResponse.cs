/*
 * Object version response that can also carry an unavailability reason. The constructors that take
 * a reason still produce a successful response, whose data holds only an identity: either the
 * requested one or a new one.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class UpdatedObjectVersionDataResponse : ObjectVersionDataResponse
    {
        /// <summary>
        /// Reason why the file is unavailable if unavailable.
        /// </summary>
        public UnavailabilityReason UnavailabilityReason { get; }

        public UpdatedObjectVersionDataResponse( ObjectVersionIdentity requestedIdentity, ErrorType errorType )
            : base( requestedIdentity, errorType )
        { }

        public UpdatedObjectVersionDataResponse( ObjectVersionIdentity requestedIdentity, ErrorInfo error )
            : base( requestedIdentity, error )
        { }

        public UpdatedObjectVersionDataResponse( ObjectVersionIdentity requestedIdentity, UnavailabilityReason unavailabilityReason )
            : base( requestedIdentity, new ObjectVersionData( requestedIdentity ) )
        {
            this.UnavailabilityReason = unavailabilityReason;
        }

        /// <summary>
        /// Result's identity is newIdentity while RequestedIdentity stays as requested, so the two
        /// can differ.
        /// </summary>
        public UpdatedObjectVersionDataResponse( ObjectVersionIdentity requestedIdentity, UnavailabilityReason unavailabilityReason, ObjectVersionIdentity newIdentity )
            : base( requestedIdentity, new ObjectVersionData( newIdentity ) )
        {
            this.UnavailabilityReason = unavailabilityReason;
        }

        public UpdatedObjectVersionDataResponse( ObjectVersionIdentity requestedIdentity, ObjectVersionData responseData )
            : base( requestedIdentity, responseData )
        {
        }

        /// <summary>
        /// Rebuilds a response through the protected base constructor, which throws unless exactly
        /// one of Result and Error is set, so a successful response with null data is rejected;
        /// UnavailabilityReason keeps its default.
        /// </summary>
        public UpdatedObjectVersionDataResponse( ObjectVersionDataResponse response )
            : base( response.RequestedIdentity, response.Result, response.Error )
        {
        }
    }
}
