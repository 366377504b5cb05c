namespace CyviRel.SmartMetadata.Remote
{
    /// <summary>
    /// A request type.
    /// Not part of the model.Request object itself- this was originally needed for telemetry purposes, and now is only here to avoid breaking dashboard users.
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Order defines underlying values; dashboard users depend on them, so append new members
        /// only.
        /// </summary>
        Configure,
        Status,
        Predict,
        Train
    }
}
