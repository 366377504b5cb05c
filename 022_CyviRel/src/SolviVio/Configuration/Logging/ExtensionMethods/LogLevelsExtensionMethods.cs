using SolviVio.Configuration.Logging.NLog.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Text;

namespace SolviVio.Configuration.Logging.ExtensionMethods
{
	/// <summary>
	/// Common extension methods for <see cref="LogLevel"/>.
	/// </summary>
	public static class LogLevelsExtensionMethods
	{
		/// <summary>
		/// Converts SolviVio.Configuration's <see cref="LogLevel"/> to NLog's <see cref="global::NLog.LogLevel"/>.
		/// </summary>
		/// <param name="logLevel">The log level to be converted.</param>
		/// <returns>NLog's log level.</returns>
		internal static global::NLog.LogLevel ToNLogLevel(this LogLevel logLevel)
		{
			// A one-to-one mapping; any unmapped value throws instead of silently changing what
			// gets logged.
			switch (logLevel)
			{
				case LogLevel.Trace:
					return global::NLog.LogLevel.Trace;
				case LogLevel.Debug:
					return global::NLog.LogLevel.Debug;
				case LogLevel.Info:
					return global::NLog.LogLevel.Info;
				case LogLevel.Warn:
					return global::NLog.LogLevel.Warn;
				case LogLevel.Error:
					return global::NLog.LogLevel.Error;
				case LogLevel.Fatal:
					return global::NLog.LogLevel.Fatal;
				case LogLevel.Off:
					return global::NLog.LogLevel.Off;
				default:
					throw new NotImplementedException(string.Format(Exceptions.LogLevelNotHandled, logLevel));
			}
		}

		/// <summary>
		/// Converts the log level to a string.
		/// </summary>
		/// <param name="logLevel">Log level to make display friendly.</param>
		/// <param name="resourceManager">C# resource manager instance to use to find the resources upon. Null value will make this method to use VAF.Configuration->>ConfigurationText resource manager.</param>
		/// <returns>Display friendly string of the log level.</returns>
		public static string ToDisplayString(this LogLevel logLevel, ResourceManager resourceManager = null)
		{
			// Resource keys for the display labels; they have no "$$" prefix because they are
			// passed straight to GetString.
			string label = null;
			switch (logLevel)
			{
				case LogLevel.Trace:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Trace_Label";
					break;
				case LogLevel.Debug:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Debug_Label";
					break;
				case LogLevel.Info:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Info_Label";
					break;
				case LogLevel.Warn:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Warn_Label";
					break;
				case LogLevel.Error:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Error_Label";
					break;
				case LogLevel.Fatal:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Fatal_Label";
					break;
				case LogLevel.Off:
					label = @"CyviRel_VaultApplications_Logging_LogLevel_Off_Label";
					break;
				default:
					throw new NotImplementedException(string.Format(Exceptions.LogLevelNotHandled, logLevel));
			}

			// GetString returns null for a key the chosen manager does not contain.
			return (resourceManager ?? ConfigurationText.ResourceManager).GetString(label);
		}

		/// <summary>
		/// Uses <see cref="AllLevels"/> to determine next lower value.
		/// </summary>
		/// <param name="logLevel">Log level instance to search next lower value from.</param>
		/// <returns>Returns lower log level. Returns same value if <paramref name="logLevel"/> is the lowest possible.</returns>
		public static global::NLog.LogLevel OneLevelLower(this global::NLog.LogLevel logLevel)
		{
			// A level not found in AllLevels gives index -1, so it comes back unchanged.
			var levelIndex = AllLevels.IndexOf(logLevel);
			// Trace is the lowest level, so it is returned unchanged.
			if (levelIndex - 1 < 0)
				return logLevel;
			return AllLevels[levelIndex - 1];
		}

		/// <summary>
		/// Uses <see cref="AllLevels"/> to determine next higher value.
		/// </summary>
		/// <param name="logLevel">Log level instance to search next higher value from.</param>
		/// <returns>Returns higher log level. Returns same value if <paramref name="logLevel"/> is the highest possible.</returns>
		public static global::NLog.LogLevel OneLevelHigher(this global::NLog.LogLevel logLevel)
		{
			// An unknown level gives -1, so this returns AllLevels[0], which is Trace.
			var levelIndex = AllLevels.IndexOf(logLevel);
			// Off is the highest level, so it is returned unchanged; Fatal moves up to Off.
			if (levelIndex + 1 >= AllLevels.Count)
				return logLevel;
			return AllLevels[levelIndex + 1];
		}

		/// <summary>
		/// All of the NLog log levels in an order of increasing severity.
		/// </summary>
		public static IList<global::NLog.LogLevel> AllLevels { get; }
			= new List<global::NLog.LogLevel>() { global::NLog.LogLevel.Trace, global::NLog.LogLevel.Debug, global::NLog.LogLevel.Info, global::NLog.LogLevel.Warn, global::NLog.LogLevel.Error, global::NLog.LogLevel.Fatal, global::NLog.LogLevel.Off }.AsReadOnly();
	}
}
