using CyviRel.ServerBackends.MetadataPredictor.Client.Model;

using System;

namespace CyviRel.SmartMetadata.Remote
{
    /// <summary>
    /// Event data for reporting request progress; every property is publicly settable, so handlers
    /// see whatever values the raiser assigned.
    /// </summary>
    public class RequestEventArgs : EventArgs
    {
        /// <summary>
        /// The kind of request this event reports.
        /// </summary>
        public RequestType RequestType { get; set; }

        /// <summary>
        /// Current status of the request.
        /// </summary>
        public RequestStatus RequestStatus { get; set; }

        /// <summary>
        /// Current message of the request (only informational).
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// If the request failed, the error message or exception.
        /// Empty if no errors are present.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// The identifier of the model that's being requested.
        /// </summary>
        public ModelIdentifier ModelIdentifier { set; get; }
    }
}
