using System.Collections.Generic;
using System.Linq;
using System.Resources;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.JsonEditor.ResourceHandling;
using SolviVio.Configuration.Logging.ExtensionMethods;
using SolviVio.Configuration.Logging.NLog.Targets;
using SolviVio.Configuration.Logging.NLog.Resources;

namespace SolviVio.Configuration.Logging.NLog.Configuration
{
	/// <summary>
	/// A dynamic editor for log throttling categories.
	/// </summary>
	[UsesNLogResourceManager]
	[ObjectMembers(typeof(LogCategoryEditor))]
	public class LogCategoryEditor
		: Dictionary<string, LogLevel>
		, IObjectEditorMembersProvider
	{
		/// <summary>
		/// Gets the <see cref="LoggerLevelOverride"/>s required to remove the possibility of flattening the logging using these log category settings.
		/// </summary>
		/// <param name="targetLevel">The base level we want to log at for this target.</param>
		public IEnumerable<LoggerLevelOverride> GetLogLevelOverrides(LogLevel targetLevel)
		{
			// Keyed by logger pattern so each logger yields at most one override.
			var overrides = new Dictionary<string, LogLevel>();
			foreach (var category in LogCategory.GetAll())
			{
				// Start from the category default when it is at least as verbose as the target
				// level, otherwise from the target level. LogLevel comparison here depends on the
				// ordering defined for LogLevel.
				var categoryLevel = targetLevel <= category.DefaultLogLevel 
					? category.DefaultLogLevel.Value
					: targetLevel;
				// An explicit category setting in this dictionary wins over both the default and
				// the target level.
				if (this.TryGetValue(category.Id, out var configuredLevel))
					// The configured level is the desired level.
					categoryLevel = configuredLevel;

				// Now go through all the loggers for the category.
				foreach (var logger in category.Loggers)
				{
					// If there's already an override, see what it says.
					if (this.TryGetValue(logger, out var loggerOverrideLevel)
						&& loggerOverrideLevel <= categoryLevel)
					{
						// Loggers always increase log verbosity - ignore this setting.
						continue;
					}
					else
					{
						// Override the logger level to match log category configuration.
						overrides[logger] = categoryLevel;
						// A logger listed in several categories ends up with the level from the
						// last category that writes it, since later writes replace earlier ones.
						continue;
					}
				}
			}

			// Overrides equal to the target level add nothing and are skipped; for example, a
			// target at Info with a category resolved to Info produces no entry.
			foreach (var logger in overrides.Select(x => (Logger: x.Key, Level: x.Value)))
			{
				// Don't bother returning a configuration override
				// if there is no change.
				if (logger.Level == targetLevel)
					continue;

				yield return new LoggerLevelOverride()
				{
					LoggerPattern = logger.Logger,
					MinimumLogLevel = logger.Level
				};
			}
		}

		/// <inheritdoc />
		public IEnumerable<ObjectEditorMember> GetMembers(
			System.Type memberType, 
			SolviVio.Configuration.AdminConfigurations.IConfigurationRequestContext context, 
			System.Resources.ResourceManager resourceManager)
		{
			// Only LogLevel-valued members are supported; any other member type is rejected.
			if (memberType != typeof(LogLevel))
				throw new System.ArgumentException($"Must be '{typeof(LogLevel)}'.", nameof(memberType));

			// Keyed by label so members appear alphabetically; two categories resolving to the
			// same label make Add throw.
			var retVal = new SortedList<string, ObjectEditorMember>();
			foreach(var category in LogCategory.GetAll())
			{
				// Categories without loggers would affect nothing, so they are not offered for
				// editing.
				if (category.Loggers == null || category.Loggers.Count == 0)
				{
					// Skip categories that have no loggers.
					continue;
				}

				// Label.
				string label = ResourceMarker.ResolveText(category.Name, "", resourceManager);
				if (string.IsNullOrEmpty(label))
				{
					// Use translation resource.
					var translationKey = "$$LogCategory_" + category.Id + "_Label";
					label = ResourceMarker.ResolveText(translationKey, "", resourceManager);
					// ResolveText returning the key itself means no translation exists; fall back
					// to the raw category id.
					if (string.IsNullOrEmpty(label) || translationKey == label)
						label = category.Id;
				}

				// Help text
				var helpText = ResourceMarker.ResolveText(category.Description, "", resourceManager);
				if (string.IsNullOrEmpty(helpText))
				{
					// Use translation resource.
					var translationKey = "$$LogCategory_" + category.Id + "_HelpText";
					helpText = ResourceMarker.ResolveText(translationKey, "", resourceManager);
					// With no description and no translation, the help text starts empty, so no
					// leading blank lines are added below.
					if (string.IsNullOrEmpty(helpText) || translationKey == helpText)
						helpText = "";
				}

				if (!string.IsNullOrEmpty(helpText))
					// Add newlines for additional information.
					helpText += "\n\n";

				// Default log level (initial value).
				if (category.DefaultLogLevel == null)
				{
					// A null default means the category follows the target's level, which the help
					// text explains.
					helpText += ResourceMarker.ResolveText("$$LogCategory_DefaultValue_Target", "", resourceManager);
				}
				else
				{
					var defaultLevelString = category.DefaultLogLevel.Value.ToDisplayString(resourceManager);
					var defaultLevelFormat = resourceManager.GetString("LogCategory_DefaultValue_CustomFormat");
					helpText += string.Format(defaultLevelFormat, defaultLevelString);
				}

				// Loggers list
				helpText += "\n\n" + resourceManager.GetString("LogCategory_LoggerListHeader");
				var formatString = resourceManager.GetString("LogCategory_LoggerListItemFormat");
				foreach (var logger in category.Loggers)
					helpText += "\n" + string.Format(formatString, logger);

				retVal.Add(label, new ObjectEditorMember()
				{
					Key = category.Id,
					Attributes = new List<System.Attribute>()
					{
						new JsonConfEditorAttribute()
						{
							Label = label,
							HelpText = helpText,
							DefaultValue = category.DefaultLogLevel
						}
					}
				});
			}

			// Values come back ordered by label, not by category id.
			return retVal.Values;
		}
	}
}
