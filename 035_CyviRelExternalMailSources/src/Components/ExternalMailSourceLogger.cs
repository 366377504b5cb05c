using System;

using CyviRel.Common.Logging;
using CyviRel.ExternalMailSources.Types;
using CyviRel.Native.LoggingHelper;
using NLog;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Class for handling NLog specific functionalities.
	/// </summary>
	static public class ExternalMailSourceLogger
	{
		#region Fields

		/// <summary>
		/// Stays null until Init is called. Until then, every logging call returns without writing
		/// anything.
		/// </summary>
		private static Logger logger;

		#endregion Fields

		#region Methods
		
		/// <summary>
		/// Initialize ExternalMailSource logger.
		/// </summary>
		public static void Init()
		{
			// Init may be called again by each component's Init, which replaces the logger each
			// time.
			logger = NLogLoggers.CreateLogwLogger("FenviLor", "");
			Log(VerbosityLevel.Default, "Logging initialized. <Version: 26.11.16675.2>");
		}

		/// <summary>
		/// Flushes all unwritten log messages to log files.
		/// </summary>
		public static void Flush()
		{
			// Skips the flush when logging has not been initialized or has been disabled globally.
			if (logger == null || LogManager.IsLoggingEnabled() == false)
			{
				return;
			}

			LogManager.Flush();
		}

		/// <summary>
		/// Logs message.
		/// </summary>
		/// <param name="verbosityLevel">The severity of this log item (Native.LoggingHelper.VerbosityLevel).</param>
		/// <param name="message">The log message.</param>
		public static void Log(VerbosityLevel verbosityLevel, string message)
		{
			if (logger == null)
			{
				return;
			}

			// Maps the host's verbosity levels onto NLog levels. Any level not listed here falls
			// back to Trace, the lowest level.
			switch (verbosityLevel)
			{
				case VerbosityLevel.Default:
					logger.Error(message);
					break;
				case VerbosityLevel.Details:
					logger.Warn(message);
					break;
				case VerbosityLevel.Higher:
					logger.Info(message);
					break;
				case VerbosityLevel.SensitiveData:
					logger.Debug(message);
					break;
				case VerbosityLevel.VeryHigh:
					logger.Trace(message);
					break;
				default:
					logger.Trace(message);
					break;
			}
		}

		/// <summary>
		/// Logs message.
		/// </summary>
		/// <param name="mailSource">The mail source (MailSource).</param>
		/// <param name="verbosityLevel">The severity of this log item (Native.LoggingHelper.VerbosityLevel).</param>
		/// <param name="message">The log message.</param>
		/// <param name="succeeded">Shows if the detected operation was succeeded.</param>
		public static void Log(MailSource mailSource, VerbosityLevel verbosityLevel, string message, bool? succeeded = null)
		{
			var text = "<{0}> <Server: {1}> <Protocol: {2}> <Type: {3}> <Status: {4}> <Authenticated user: {5}> <MailboxFolder: {6}>";

			// The {7} placeholder is added only when a result was supplied, so a null value never
			// prints an empty "Succeeded" field.
			if (succeeded != null)
			{
				text += " < Succeeded: {7}> ";
			}

			// Requires mailSource and its Oauth2 member to be non-null; a null in either throws
			// here, before anything is logged.
			string logText =
				string.Format(text, message, mailSource.MailServer, mailSource.Protocol.ToString(), mailSource.Oauth2.Oauth2Type.ToString(), mailSource.Oauth2.Oauth2Status.ToString(), mailSource.Oauth2.Oauth2UserInfo, mailSource.MailboxFolder, succeeded);

			Log(verbosityLevel, logText);
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// Logging counts as enabled only when Error-level output is on, and callers use this check
		/// before doing costly formatting.
		/// </summary>
		public static bool IsLoggingEnabled => logger != null && logger.IsEnabled(LogLevel.Error);

		#endregion Properties
	}
}
