/*
 * Holds the options passed to LogManager.EnableLoggingToAttachedDebugger: a target name that
 * defaults to the constant, a layout, a level range from Debug to Fatal by default, whether to
 * launch a debugger, and an optional sensitivity with custom flags.
 */
namespace SolviVio.Configuration.Logging
{
    using System.Collections.Generic;

    public class AttachedDebuggerLoggingSettings
    {
        public const string AttachedDebuggerTargetName = "AttachedDebuggerTarget";
        
        public string Name { set; get; } = AttachedDebuggerTargetName;
        public string Layout { get; set; }
        public LogLevel MinimumLogLevel { get; set; } = LogLevel.Debug;
        public LogLevel MaximumLogLevel { get; set; } = LogLevel.Fatal;
        public bool LaunchDebugger { get; set; }
        public LogSensitivity? Sensitivity { get; set; } = null;
        public List<SensitivityFlag> CustomSensitivityFlags { get; set; } = new List<SensitivityFlag>();
    }
}
