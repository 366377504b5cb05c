namespace CyviRel.SimpleLog.Interfaces
{
    /// <summary>A log messages are added to.</summary>
    public interface ILog
    {
        string LogFilename { get; }

        void AddMsg(string msg, VerbosityOptions verbosity);
    }
}
