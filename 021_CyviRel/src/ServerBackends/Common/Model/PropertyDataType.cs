/*
 * Values from 9 on differ from the same-named enum in CyviRel.ServerBackends.Common, so an integer
 * cast between them mismatches MultiLineText.
 */
using System;

namespace CyviRel.ServerBackends.Common.Model
{
    public enum PropertyDataType
    {
        Text = 0,
        Integer = 1,
        Floating = 2,
        Date = 3,
        Time = 4,
        Timestamp = 5,
        Boolean = 6,
        Lookup = 7,
        MultiSelectLookup = 8,
        /// <summary>
        /// With the error flag false, using this member compiles with a warning, not an error.
        /// </summary>
        [Obsolete("This type exists to support legacy code and should not be used for future development.", false)]
        DONOTUSE = 9,
        MultiLineText = 10,
        Acl = 11,
        Binary = 12,
        Filetime = 13,
    }
}
