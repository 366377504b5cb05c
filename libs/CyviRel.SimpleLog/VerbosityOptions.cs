namespace CyviRel.SimpleLog
{
    /// <summary>
    /// How important a message is, from the most detailed to the most severe; a log writes the
    /// messages at or above its own verbosity.
    /// </summary>
    public enum VerbosityOptions
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4
    }
}
