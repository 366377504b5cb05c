namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// The encoding of a request body.
    /// </summary>
    public enum RequestBodyFormat
    {
        /// <summary>
        /// A JSON object (application/json).
        /// </summary>
        Json,

        /// <summary>
        /// Form fields (application/x-www-form-urlencoded).
        /// </summary>
        FormEncodedString
    }
}
