namespace CyviRel.ServerBackends.Common {

    using pbr = global::Google.Protobuf.Reflection;
    
    /// <summary>
    /// Indicates the content type for a property.
    /// </summary>
    public enum PropertyContentType {
        /// <summary>
        /// Indicates that the property displays a *Person*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_CONTENT_TYPE_PERSON")] Person = 0,
        /// <summary>
        /// Indicates that the property displays an *Organization*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_CONTENT_TYPE_ORGANIZATION")] Organization = 1,
    }
}
