namespace CyviRel.ServerBackends.Common.Model
{
    /// <summary>
    /// Members carry explicit numbers, so any value stored or exchanged as an integer depends on
    /// them; renumbering would silently change meaning.
    /// </summary>
    public enum PropertyDataType
    {
        //
        // Summary:
        // The datatype is text.
        Text = 0,
        //
        // Summary:
        // The datatype is integer.
        Integer = 1,
        //
        // Summary:
        // The datatype is floating.
        Floating = 2,
        //
        // Summary:
        // The datatype is date.
        Date = 3,
        //
        // Summary:
        // The datatype is time.
        Time = 4,
        //
        // Summary:
        // The datatype is timestamp.
        Timestamp = 5,
        //
        // Summary:
        // The datatype is boolean.
        Boolean = 6,
        //
        // Summary:
        // The datatype is lookup.
        Lookup = 7,
        //
        // Summary:
        // The datatype is multi-select list.
        MultiSelectLookup = 8,
        //
        // Summary:
        // Deprecated; do not use.
        [System.Obsolete("This type exists to support legacy code and should not be used for future development.", false)]
        DONOTUSE = 9,
        //
        // Summary:
        // The datatype is multiline text.
        MultiLineText = 10,
        //
        // Summary:
        // The datatype is access control list.
        Acl = 11,
        //
        // Summary:
        // The datatype is binary, such as a image or an external file.
        Binary = 12,
        //
        // Summary:
        // The datatype is filetime
        Filetime = 13
    }
}
