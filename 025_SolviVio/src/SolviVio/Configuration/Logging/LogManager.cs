/*
 * Static entry point that forwards logging calls to the ILogManager held in Current. Until Current
 * is set, GetLogger hands out a NullLogger and the other calls do nothing, so code can log before
 * logging is set up. Initialize requires a vault and, when a configuration is passed, applies it
 * after Current has been initialized.
 */
namespace SolviVio.Configuration.Logging
{
    using System;
    using MFilesAPI;
    
    public static class LogManager
    {
        public static ILogManager Current { get; set; }

        public static ILogger GetLogger<T>()
        {
            // A new NullLogger is returned both when Current is null and when it yields null. A
            // logger taken before Current is set stays a NullLogger, because the result is never
            // resolved again.
            return Current?.GetLogger<T>() ?? new NullLogger();
        }

        public static ILogger GetLogger(Type t)
        {
            return Current?.GetLogger(t) ?? new NullLogger();
        }
        
        public static void Initialize(Vault vault, ILoggingConfiguration configuration = null)
        {
            // The vault is checked before Current, so a null vault throws even when no manager is
            // set.
            if (vault == null) throw new ArgumentNullException(nameof(vault));
            Current?.Initialize(vault);
            // The configuration is applied only after Initialize, and only when one is given; null
            // leaves the manager's existing configuration alone.
            if (configuration != null) Current?.UpdateConfiguration(configuration);
        }

        public static void UpdateConfiguration(ILoggingConfiguration newConfiguration)
        {
            Current?.UpdateConfiguration(newConfiguration);
        }

        public static bool LogToAttachedDebugger => Current?.LogToAttachedDebugger ?? false;

        public static void EnableLoggingToAttachedDebugger(AttachedDebuggerLoggingSettings settings = null)
        {
            Current?.EnableLoggingToAttachedDebugger(settings);
        }
        
        public static void EnableLoggingToAttachedDebugger(bool launchDebugger)
        {
            // Only LaunchDebugger is set; the other settings keep their defaults, such as the
            // Debug to Fatal range.
            Current?.EnableLoggingToAttachedDebugger(
                new AttachedDebuggerLoggingSettings
                {
                    LaunchDebugger = launchDebugger
                }
            );
        }
        
        public static void DisableLoggingToAttachedDebugger()
        {
            Current?.DisableLoggingToAttachedDebugger();
        }

        public static void Shutdown()
        {
            Current?.Shutdown();
        }
    }
}
