namespace CyviRel.SmartMetadata.Remote
{
    /// <summary>
    /// A status of a request.
    /// Not part of the model.Request object itself - this was originally needed for telemetry purposes, and now is only here to avoid breaking dashboard users.
    /// </summary>
    public enum RequestStatus
    {
        /// <summary>
        /// Sent to the server.
        /// </summary>
        Sent,
        /// <summary>
        /// Completed successfully.
        /// </summary>
        Success,
        /// <summary>
        /// Completed, but a failure was encountered.
        /// </summary>
        Fail
    }
}
