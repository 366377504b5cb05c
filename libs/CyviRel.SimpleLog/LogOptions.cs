using System;

namespace CyviRel.SimpleLog
{
    /// <summary>How a log opens and writes its file.</summary>
    [Flags]
    public enum LogOptions
    {
        /// <summary>Keep what the file already holds and write after it.</summary>
        Append = 1,
        /// <summary>Several threads write to the log; each message is written whole.</summary>
        Multithreaded = 2
    }
}
