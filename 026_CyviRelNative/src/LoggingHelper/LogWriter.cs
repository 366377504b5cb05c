using System;

using CyviRel.Native;

namespace CyviRel.Native.LoggingHelper
{
    /// <summary>
    /// Writes log messages of a named component with optional additional context,
    /// filtered by message category and verbosity level.
    /// </summary>
    public class LogWriter :
        IDisposable
    {
        /// <summary>
        /// Ensures the native helpers are loaded and initialized before any native writer is
        /// created.
        /// </summary>
        private static readonly NativeLoader NativeLoader = NativeLoader.CurrentLoader;

        /// <summary>
        /// Occurs when the settings have been changed
        /// </summary>
        public event EventHandler<LogWriterEventArgs> SettingsChanged;

        /// <summary>
        /// Returns true if logging is enabled
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return logWriter.IsEnabled();
            }
        }

        /// <summary>
        /// Gets current verbosity level
        /// </summary>
        public VerbosityLevel VerbosityLevel
        {
            get
            {
                // A native value without a matching enum member passes through the cast unchanged.
                return (VerbosityLevel)logWriter.GetVerbosityLevel();
            }
        }

        /// <summary>
        /// Gets number of setting changes that have been done using this object
        /// </summary>
        internal UInt32 SettingsChangedCount
        {
            get
            {
                return logWriter.GetSettingsChangedCount();
            }
        }

        /// <summary>
        /// Returns true if this object will detect settings changes, false if not
        /// </summary>
        internal bool CanDetectSettingChanges
        {
            get
            {
                return logWriter.CanDetectSettingChanges();
            }
        }

        /// <summary>
        /// Create a LogWriter object for the given assembly name. If the assembly is registered as logging capable, this LogWriter will do actual logging.
        /// </summary>
        /// <param name="assemblyName">Name of the assemly to be used as an identifier; this value can be changed in the Common Controls Log Settings utility.</param>
        /// <param name="additionalContext">Usually a string like <workstation>\<username> that identifies the context in which this LogWriter has been created.</param>
        /// <returns>New instance of the LogWriter based on the assemlyName param.</returns>
        public static LogWriter CreateForAssembly(System.Reflection.AssemblyName assemblyName, string additionalContext = null)
        {
            // Only the simple name is used, so assemblies differing only in version or culture
            // share one component identifier.
            MFNativeHelpers.LogWriter Writer = MFNativeHelpers.LogWriter.Create(assemblyName.Name, additionalContext);
            return new LogWriter(Writer);
        }

        /// <summary>
        /// Create a LogWriter object. If the assembly is registered as logging capable, this LogWriter will do actual logging.
        /// </summary>
        /// <param name="componentName">Name of the parent component to be used as an identifier; this value can be changed
        /// in the Common Controls Log Settings utility.</param>
        /// <param name="additionalContext">Usually a string like <workstation>\<username> that identifies the context in which this LogWriter has been created.</param>
        /// <returns>New instance of the LogWriter based on the assemlyName param.</returns>
        public static LogWriter Create(string componentName, string additionalContext = null)
        {
            MFNativeHelpers.LogWriter Writer = MFNativeHelpers.LogWriter.Create(componentName, additionalContext);
            return new LogWriter(Writer);
        }

        public static uint CountActiveLogWriters()
        {
            return MFNativeHelpers.LogWriter.CountNativeLogWriters();
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="Writer">A helper logger interface instance.</param>
        private LogWriter(MFNativeHelpers.LogWriter Writer)
        {
            this.logWriter = Writer;
            // The native event is re-raised through OnSettingsChanged so subscribers see this
            // wrapper as the sender.
            this.logWriter.SettingsChanged += OnSettingsChanged;
        }

        /// <summary>
        /// Check if logging capability is enabled and if the assembly or parent component is enabled to log messages with given category and verbosity level.
        /// </summary>
        /// <param name="category">Message category</param>
        /// <param name="verbosityLevel">Verbosity level associated with the message</param>
        /// <param name="message">Log message</param>
        /// <returns>True if logging is enabled and log message was sent to the settings, else false.</returns>
        public bool Write(MessageCategory category, VerbosityLevel verbosityLevel, string message)
        {
            // Combined category flags are passed as a single bit mask.
            return logWriter.Write((UInt32)category, (UInt32)verbosityLevel, message);
        }

        /// <summary>
        /// Flushes the underlying log writer.
        /// </summary>
        public void Flush()
        {
            logWriter.Flush();
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The native helper <see cref="MFNativeHelpers.LogWriter"/> instance for interoperetion.
        /// </summary>
        private MFNativeHelpers.LogWriter logWriter;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Flushing before release ensures pending messages are written before the
                    // native writer is disposed.
                    logWriter.Flush();
                    logWriter.Dispose();
                }

                // After disposal, any member that uses logWriter throws NullReferenceException.
                // The disposedValue flag makes repeated Dispose calls no-ops.
                logWriter = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void OnSettingsChanged(object sender, MFNativeHelpers.LogWriterEventArgs args)
        {
            // Copying the delegate to a local prevents an unsubscribe between the null check and
            // the call from causing a null invocation.
            var handler = SettingsChanged;
            if (null != handler)
            {
                handler(this, new LogWriterEventArgs(args));
            }
        }

        #endregion
    }
}
