namespace CyviRel.ServerBackends.Common {

    using pbr = global::Google.Protobuf.Reflection;

    /// <summary>
    /// Determines the data type of a property.
    /// </summary>
    public enum PropertyDataType {
        /// <summary>
        /// Property value is of data type *Text*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_TEXT")] Text = 0,
        /// <summary>
        /// Property value is of data type *Integer*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_INTEGER")] Integer = 1,
        /// <summary>
        /// Property value is of data type *FloatingPoint*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_FLOATING")] Floating = 2,
        /// <summary>
        /// Property value is of data type *Date*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_DATE")] Date = 3,
        /// <summary>
        /// Property value is of data type *Time*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_TIME")] Time = 4,
        /// <summary>
        /// Property value is of data type *Timestamp*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_TIMESTAMP")] Timestamp = 5,
        /// <summary>
        /// Property value is of data type *Boolean*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_BOOLEAN")] Boolean = 6,
        /// <summary>
        /// Property value is of data type *Lookup*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_LOOKUP")] Lookup = 7,
        /// <summary>
        /// Property value is of data type *MultiSelectLookup*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_MULTI_SELECT_LOOKUP")] MultiSelectLookup = 8,
        /// <summary>
        /// Property value is of data type *MultiLineText*.
        /// </summary>
        [pbr::OriginalName("PROPERTY_DATA_TYPE_MULTI_LINE_TEXT")] MultiLineText = 9,
    }
}
