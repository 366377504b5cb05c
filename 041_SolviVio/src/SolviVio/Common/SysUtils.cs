using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.IO;
using SolviVio.Resources;

namespace SolviVio.Common
{
	/// <summary>
	/// System common utilities.
	/// </summary>
	/// <remarks>Warning Do not use unmanaged references in this class. Even then you should create specific
	/// sys utils for classes when those are needed. Please DO NOT put component references static sys utils because
	/// the VAF utils are also used e.g. in the VAF configurator.</remarks>
	public static class SysUtils
    {
		/// <summary>
		/// The vault name.
		/// </summary>
		public static string VaultName { get; private set; }

		/// <summary>
		/// The vault GUID.
		/// </summary>
		public static string VaultGuid { get; private set; }

		/// <summary>
		/// The server version.
		/// </summary>
		public static string ServerVersion { get; private set; }

		/// <summary>
		/// Sets the vault indentifier.
		/// </summary>
		/// <param name="vault">The vault to use.</param>
	    public static void SetVaultIdentifier(MFilesAPI.Vault vault)
	    {
		    // These values feed the event log header and the temp-folder feature flag check. Until
		    // this runs they are null.
		    VaultName = vault.Name;
		    VaultGuid = vault.GetGUID();
		    ServerVersion = vault.GetServerVersionOfVault().Display;
	    }

        private static Random rand = new Random();

		/// <summary>
		/// Creates a new temp folder.
		/// </summary>
        public static string CreateTempFolder()
        {
            // The counter is decremented before the check, so at most 19 random names are tried
            // before giving up.
            int tries = 20;
            string path = "";
            do
            {
                tries--;
                if (tries == 0)
                {
                    // Reached only when every candidate name already existed.
                    throw new SystemException(TextResources.UnableToCreateTempFileException);
                }
                path = Path.Combine(GetTempPath(), Path.GetRandomFileName());
            } while (Directory.Exists(path));

            Directory.CreateDirectory(path);

            return path;
        }

		/// <summary>
		/// Gets a temporary path for a file with the given extension.
		/// </summary>
        public static string GetTempFileName(string extension)
        {
            // Path.GetTempFileName creates an empty placeholder file. It is deleted here and a
            // longer name is built from it, so the returned path does not exist yet. For example,
            // "tmpA1.tmp" becomes "tmpA1.tmp" + "347" + "1804289383" + ".pdf".
            string path = GetTempFileNameInternal();
            File.Delete(path);
            path = path + DateTime.Now.Millisecond.ToString() + rand.Next().ToString() + "." + extension;
            return path;
        }

        private static string GetTempFileNameInternal()
        {
            string path = Path.GetTempFileName();

            // With the flag acknowledged, the placeholder is relocated into the folder chosen by
            // GetTempPath.
            if (FlaggedFeatureHelper.AckMode(ServerVersion, "UseTMPVariableForTempFilesInVAF", @"\Server\FeatureFlags"))
            {
                string temporaryFilePath = Path.Combine(SysUtils.GetTempPath(), Path.GetFileName(path));

                // Is there a difference from existing file created using GetTempFileName()
                if (string.Compare(path, temporaryFilePath, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Move the existing as-created temporary file to the configured temporary folder location
                    File.Move(path, temporaryFilePath);
                    path = temporaryFilePath;
                }
            }
            return path;
        }

        public static string GetTempPath()
        {
            // Uses the same flag as GetTempFileNameInternal, so temp files and temp folders land
            // under the same root.
            if (FlaggedFeatureHelper.AckMode(ServerVersion, "UseTMPVariableForTempFilesInVAF", @"\Server\FeatureFlags"))
            {
                // Read the environment variable TMP to get the folder where temporary files should be placed.
                return Environment.GetEnvironmentVariable("TMP") ?? Path.GetTempPath();
            }
            // With the flag off, TMP is not read directly and Path.GetTempPath's own lookup
            // applies.
            return Path.GetTempPath();
        }

		/// <summary>
		/// Removes the file or folder from disk. NOTE: If the Directory is not empty it will be deleted recursively.
		/// </summary>
		/// <param name="path">The path to remove.</param>
        public static void DeleteFromDisk(string path)
        {
            // An empty path is ignored. A path that is neither an existing file nor an existing
            // directory is also ignored, without error.
            if (path.Length > 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else if (Directory.Exists(path))
                {
                    // Recursive, so every file and subfolder under the directory is removed.
                    Directory.Delete(path, true);
                }
            }
        }



		/// <summary>
		/// Reports the given message to the event log. 
		/// Creates the given event source if it does not exist yet.
		/// Failures to write the entry are ignored.
		/// </summary>
		/// <param name="eventSource">The event source.</param>
		/// <param name="message">The message.</param>
		/// <param name="type">The type.</param>
		public static void ReportToEventLog(string eventSource, string message, EventLogEntryType type)
		{
			// New sources are registered under the Application log.
			if (!EventLog.SourceExists(eventSource))
			{
				EventLog.CreateEventSource(eventSource, "Application");
			}

			// The process id goes into the header so entries from concurrent server processes can
			// be told apart.
			Process p = Process.GetCurrentProcess();
            
            // Add some VAF related information which generally makes the logging a lot easier when you can find it right away.
            message = string.Format(TextResources.ReportToEventLogHeaderInfo, VaultName, VaultGuid, eventSource, p.Id) + Environment.NewLine + message;

            // 30Kb is actually the maximum length of the WriteEntry message, but we'll use our own limit to avoid issues
            if (message.Length > 10000)
            {
                // The header is prepended before truncation, so it counts toward the 10000
                // characters and is always kept.
                message = message.Substring(0, 10000);
            }

			try
			{
				// Only the write itself is guarded. Its failures are swallowed, so logging never
				// throws from here.
				EventLog.WriteEntry(eventSource, message, type);
            }
            catch (Exception)
            {
            }
		}

		/// <summary>
		/// Default event source identifier.
		/// </summary>
		public static string DefaultEventSourceIdentifier => $"{ApplicationDefinition.Name} {ApplicationDefinition.Version}";

        /// <summary>
        /// Reports the given message to the event log. 
        /// This overload chooses the event source to be ApplicationDefinition.Name.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="type">The type.</param>
        public static void ReportToEventLog(string message, EventLogEntryType type)
        {
            // The source name combines the application name and version, so each version logs
            // under its own source.
            ReportToEventLog(SysUtils.DefaultEventSourceIdentifier, message, type);
        }

        #region Report Info

        /// <summary>
        /// Reports an information message to the event log with a custom event source.
        /// </summary>
        /// <param name="eventSource">The event source.</param>
        /// <param name="message">The message.</param>
        public static void ReportInfoToEventLog(string eventSource, string message)
        {
            SysUtils.ReportToEventLog(eventSource, message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Reports an information message to the normal event log.
        /// </summary>
        /// <param name="message"></param>
        public static void ReportInfoToEventLog(string message)
        {
            SysUtils.ReportToEventLog(SysUtils.DefaultEventSourceIdentifier, message, EventLogEntryType.Information);
        }

        #endregion

        #region Report Error

		/// <summary>
		/// Reports an error to the event log with a custom event source.
		/// </summary>
		/// <param name="eventSource">The event source.</param>
		/// <param name="message">The message.</param>
		public static void ReportErrorToEventLog(string eventSource, string message)
		{
			SysUtils.ReportToEventLog(eventSource, message, EventLogEntryType.Error);
        }

        /// <summary>
        /// Reports an error message to the normal event log.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void ReportErrorToEventLog(string message)
        {
            SysUtils.ReportToEventLog(SysUtils.DefaultEventSourceIdentifier, message, EventLogEntryType.Error);
        }

		/// <summary>
		/// Reports an exception to the event log with a custom event source.
		/// </summary>
		/// <param name="eventSource">The event source.</param>
		/// <param name="addedMessage">A custom message to include in the description.</param>
        /// <param name="exception">The exception to report</param>
        /// <param name="type">The type of the event.</param>
		public static void ReportErrorMessageToEventLog(string eventSource, string addedMessage, Exception exception, EventLogEntryType type = EventLogEntryType.Error)
		{
			var exceptionToString = exception.ToString();

			// Ensure both non-empty parts are included separated with a delimiter.
			var message = "";
			// Neither part is trimmed. The "\n\n" separator appears only when both parts are
			// non-empty; for example "Save failed" and "X: boom" give "Save failed\n\nX: boom".
			if (addedMessage != "")
			{
				message += addedMessage;
			}
			if (exceptionToString != "")
			{
				if (message.Length > 0)
				{
					message += "\n\n";
				}
				message += exceptionToString;
			}

			// Appended after the exception text, so loader details follow the stack trace.
			message = AddExceptionTypeSpecificInformation(message, exception);

			ReportToEventLog(eventSource, message, type);
		}

		/// <summary>
		/// Reports an exception to the event log with a custom event source.
		/// </summary>
		/// <param name="eventSource">The event source.</param>
		/// <param name="addedMessage">A custom message to include in the description.</param>
		/// <param name="exception">The exception to include in the description.</param>
		public static void ReportErrorToEventLog(string eventSource, string addedMessage, Exception exception)
		{
			ReportErrorMessageToEventLog(eventSource, addedMessage, exception, EventLogEntryType.Error); 
		}

		/// <summary>
		/// Reports an exception to the event log in the default event log with a custom message.
		/// </summary>
		/// <param name="addedMessage">A custom message to include in the description.</param>
		/// <param name="exception">The exception to include in the description.</param>
		public static void ReportErrorMessageToEventLog(string addedMessage, Exception exception)
		{
			ReportErrorToEventLog(DefaultEventSourceIdentifier, addedMessage, exception); 
		}

		/// <summary>
		/// Reports an exception to the event log with a custom event source.
		/// </summary>
		/// <param name="eventSource">The event source.</param>
		/// <param name="ex">The exception to include in the description.</param>
		public static void ReportErrorToEventLog(string eventSource, Exception ex)
		{
            ReportErrorToEventLog(eventSource, "", ex);
		}

		/// <summary>
		/// Same formatting as the error reports, but the entry is written with Warning type.
		/// </summary>
		public static void ReportWarningToEventLog(string eventSource, string addedMessage, Exception ex)
		{
			ReportErrorMessageToEventLog(eventSource, addedMessage, ex, EventLogEntryType.Warning);
		}

		/// <summary>
		/// Reports an exception to the default event log.
		/// </summary>
		/// <param name="ex">The exception to include in the description.</param>
		public static void ReportErrorToEventLog(this Exception ex)
		{
			ReportErrorToEventLog(DefaultEventSourceIdentifier, "", ex);
		}

		private static string AddExceptionTypeSpecificInformation(string message, Exception exception)
		{
			var reflectionException = exception as System.Reflection.ReflectionTypeLoadException;
			if (null != reflectionException)
			{
				message += "\n" + TextResources.LoaderException + " {\n";
				// Joins only the loader messages. For example, messages "A" and "B" become
				// "A;\n\tB" between the braces.
				message += reflectionException.LoaderExceptions
					.Select(x => x.Message)
					.Aggregate((a, b) => a + ";\n\t" + b);
				message += "\n}\n";
			}

			return message;
		}

#endregion


	}
}
