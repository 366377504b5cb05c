using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace SolviVio.Configuration.Logging.SensitivityFilters
{
	/// <summary>
	/// Base class for <see cref="ILogSensitivityFilter"/> implementations.
	/// </summary>
	public abstract class LogSensitivityFilterBase
		: ILogSensitivityFilter
	{
		/// <inheritdoc />
		public abstract string FilterValueForLogging(object value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format);

		/// <inheritdoc />
		public abstract string FilterValueForLogging(object value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider);

		/// <summary>
		/// Logger for any messages we want to stream out from our implementations.
		/// </summary>
		protected ILogger Logger { get; }

		/// <summary>
		/// Returns the types this filter supports, based on the <see cref="ILogSensitivityFilter{T}"/> interfaces it implements.
		/// </summary>
		/// <returns>The supported types.</returns>
		public virtual IEnumerable<Type> GetSupportedTypes()
		{
			// Only closed generic interfaces can be ILogSensitivityFilter<T>, so non-generic
			// interfaces are skipped before GetGenericTypeDefinition, which would throw on them.
			foreach (var implementedInterface in this.GetType().GetInterfaces().Where(i => i.IsGenericType))
			{
				if (implementedInterface.GetGenericTypeDefinition() == typeof(ILogSensitivityFilter<>))
				{
					// A filter implementing ILogSensitivityFilter<T> for several T yields each T
					// once per interface.
					yield return implementedInterface.GetGenericArguments()[0];
				}
			}
		}

		/// <summary>
		/// Returns the custom flags that this filter takes into account.
		/// </summary>
		/// <returns>The supported custom flags (none by default).</returns>
		public virtual IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			// An empty sequence means the filter reacts only to the sensitivity level, never to
			// custom flags.
			yield break;
		}

		/// <summary>
		/// Constructs our class - setting up logger automatically.
		/// </summary>
		public LogSensitivityFilterBase()
		{
			// GetType gives the most derived type, so each concrete filter logs under its own name
			// rather than the base class.
			Logger = LogManager.GetLogger(this.GetType());
		}

		/// <summary>
		/// List of factories that can be used to produce supported models for each supported sensitivity level.
		/// 
		/// This is to support different implementations used for each type for each level (e.g. to provide additional redaction according
		/// to different types of flags that may be supplied to the filters).
		/// </summary>
		public List<LogSensitivityFilterFactory> FactoryRegistrations { get; } = new List<LogSensitivityFilterFactory>();

		/// <summary>
		/// Attempts to find an implementation of <see cref="ILogSensitivityFilter{T}"/> that is registered within this instance.
		/// 
		/// If an override has been registered for this instance of <see cref="ILogSensitivityFilter{T}"/> then it will be returned.  
		/// If nothing is registered then <see langword="null"/> is returned.
		/// </summary>
		/// <typeparam name="TSupportedType">Supported type that the filter can operate on (e.g. <see cref="MFilesAPI.ILookup"/> or <see cref="Newtonsoft.Json.Linq.JObject"/>).</typeparam>
		/// <param name="filter">The implementation of the filter to use - may be <see langword="null"/>.</param>
		/// <returns>Whether or not a filter override was registered, and will be available for use.</returns>
		public virtual bool TryGetFilter<TSupportedType>(out ILogSensitivityFilter<TSupportedType> filter)
		{
			// Clear filter and flag as not assigned..
			filter = null;

			// The property is initialised and get-only, so this guard only matters if a derived
			// class overrides the getter.
			if(null == FactoryRegistrations)
			{
				// Nothing can be found.
				return false;
			}

			// Attempt to resolve any matches..
			foreach (var factory in FactoryRegistrations)
			{
				// Null registrations are tolerated so one bad entry does not stop the later
				// factories from being tried.
				if (null == factory)
				{
					continue;
				}

				// Factories are tried in list order and the first that yields a non-null filter
				// wins, so earlier registrations take precedence.
				if(false == factory.TryGetFilter<TSupportedType>(out filter))
				{
					continue;
				}

				// A factory may report success yet hand back null; that counts as no match so the
				// search goes on.
				if(null == filter)
				{
					// Nothing in factory.
					continue;
				}

				// We have a filter!
				return true;
			}

			// If we get here, no filters can be resolved.
			return false;
		}

		#region Common Methods

		/// <summary>
		/// Returns a <see langword="string"/> used in place of a value that has been redacted.
		/// </summary>
		public static string RedactedValue = "<###>";

		/// <summary>
		/// Returns a <see langword="string"/> representing a value that has no entries.
		/// </summary>
		public static string EmptyValue = $"(empty)";

		#endregion
	}

	/// <summary>
	/// Base class for derived filters which work on a specified type <typeparamref name="TSupportedType"/>.
	/// </summary>
	/// <typeparam name="TSupportedType">The type which is supported by our filter.</typeparam>
	public abstract class LogSensitivityFilterBase<TSupportedType>
		: LogSensitivityFilterBase
		, ILogSensitivityFilter<TSupportedType>
	{
		/// <inheritdoc />
		public abstract string FilterValueForLogging(TSupportedType input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider);

		/// <inheritdoc />
		public override string FilterValueForLogging(object input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format)
			=> FilterValueForLogging(input, level, flags, format, null);

		/// <inheritdoc />
		public override string FilterValueForLogging(object input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider)
		{
			// Null input gives an empty string here, unlike the typed overrides, which return
			// EmptyValue for null.
			if(null == input)
			{
				return string.Empty;
			}

			TSupportedType typedInput;

			// Check type -  we throw an error if not (should be enforced).
			try
			{
				// The cast runs only after the null check, so a null value type input never
				// reaches it.
				typedInput = (TSupportedType)input;
			}
			catch
			{
				// Any cast failure becomes an ArgumentException naming both the actual and the
				// expected type, so callers see one exception type.
				throw new ArgumentException($"Type {input.GetType()} not supported (expected {typeof(TSupportedType).FullName})");
			}

			// Based on input, do a final redaction to the output.
			return FilterValueForLogging(typedInput, level, flags, format, formatProvider);
		}

		/// <inheritdoc />
		public string FilterValueForLogging(TSupportedType input, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format)
			=> FilterValueForLogging(input, level, flags, format, null);

		#region Delegate resolvers

		/// <summary>
		/// Attempts to resolve a filter of <typeparamref name="TDelegateType"/>, based on this instance.
		/// </summary>
		/// <typeparam name="TDelegateType">Type of <see cref="ILogSensitivityFilter{T}"/> to look for.</typeparam>
		/// <param name="defaultFilterResolver">A function to create our default pass-through behaviour</param>
		/// <returns>The filter if found, else the value from <paramref name="defaultFilterResolver"/>.</returns>
		protected ILogSensitivityFilter<TDelegateType> ResolveDelegateFilter<TDelegateType>(Func<ILogSensitivityFilter<TDelegateType>> defaultFilterResolver)
		{
			// The default resolver is checked up front so a missing fallback fails even when a
			// registered filter would have been found.
			if(null == defaultFilterResolver)
			{
				throw new ArgumentNullException(nameof(defaultFilterResolver));
			}

			// Resolve if possible..
			if(!TryGetFilter<TDelegateType>(out var resolvedFilter) || null == resolvedFilter)
			{
				// Cannot resolve - log as warning if we can..
				resolvedFilter = defaultFilterResolver();
				// resolvedFilter is dereferenced for the message, so the default resolver must not
				// return null.
				Logger?.Warn($"Could not load required delegate sensitivity filter for {typeof(TDelegateType).FullName}.  {resolvedFilter.GetType().FullName} will be used.");
			}

			// Return the filter we found, or autogenerated instance.
			return resolvedFilter;
		}
		#endregion

		#region Determining permission to log

		/// <summary>
		/// This determines whether or not the specified output can be provided in logs, based on the level.
		/// </summary>
		/// <param name="activeLevel">The active logging level.</param>
		/// <param name="description"></param>
		/// <returns><see langword="true"/> if it should be logged, <see langword="false"/> if not.</returns>
		protected bool CanLog(LogSensitivity activeLevel, string description = null)
			=> CanLog(description, activeLevel, null, SensitivityFlagBehavior.All);

		/// <summary>
		/// This determines whether or not the specified output can be provided in logs, based on the level.
		/// </summary>
		/// <param name="description">The description of what we're logging, used only for tracing messages.</param>
		/// <param name="activeLevel">The active logging level.</param>
		/// <param name="activeFlags">The custom list of redaction flags that apply.</param>
		/// <param name="requiredFlag">The flag required to be present before we can log the value specified.</param>
		/// <returns><see langword="true"/> if it should be logged, <see langword="false"/> if not.</returns>
		protected virtual bool CanLog(string description, LogSensitivity activeLevel, IEnumerable<SensitivityFlag> activeFlags, SensitivityFlag requiredFlag)
			=> CanLog(description, activeLevel, activeFlags, SensitivityFlagBehavior.All, requiredFlag);

		/// <summary>
		/// This determines whether or not the specified output can be provided in logs, based on the level.
		/// </summary>
		/// <param name="activeLevel">The active logging level.</param>
		/// <param name="activeFlags">The custom list of redaction flags that apply.</param>
		/// <param name="requiredFlag">The flag required to be present before we can log the value specified.</param>
		/// <returns><see langword="true"/> if it should be logged, <see langword="false"/> if not.</returns>
		protected virtual bool CanLog(LogSensitivity activeLevel, IEnumerable<SensitivityFlag> activeFlags, SensitivityFlag requiredFlag)
			=> CanLog(string.Empty, activeLevel, activeFlags, SensitivityFlagBehavior.All, requiredFlag);

		/// <summary>
		/// This determines whether or not the specified output can be provided in logs, based on the level.
		/// </summary>
		/// <param name="activeLevel">The active logging level.</param>
		/// <param name="activeFlags">The custom list of redaction flags that apply.</param>
		/// <param name="requiredFlags">The flags required to be present before we can log the value specified.</param>
		/// <returns><see langword="true"/> if it should be logged, <see langword="false"/> if not.</returns>
		protected virtual bool CanLog(LogSensitivity activeLevel, IEnumerable<SensitivityFlag> activeFlags, params SensitivityFlag[] requiredFlags)
			=> CanLog(string.Empty, activeLevel, activeFlags, SensitivityFlagBehavior.All, requiredFlags);

		/// <summary>
		/// This determines whether or not the specified output can be provided in logs, based on the level.
		/// </summary>
		/// <param name="activeLevel">The active logging level.</param>
		/// <param name="activeFlags">The custom list of redaction flags that apply.</param>
		/// <param name="flagBehavior">Whether or not all of the <paramref name="requiredFlags"/> must be present, or only a single match from the specified set.</param>
		/// <param name="requiredFlags">The flags required to be present before we can log the value specified.</param>
		/// <returns><see langword="true"/> if it should be logged, <see langword="false"/> if not.</returns>
		protected virtual bool CanLog(LogSensitivity activeLevel, IEnumerable<SensitivityFlag> activeFlags, SensitivityFlagBehavior flagBehavior, params SensitivityFlag[] requiredFlags)
			=> CanLog(string.Empty, activeLevel, activeFlags, flagBehavior, requiredFlags);

		/// <summary>
		/// This determines whether or not the specified output can be provided in logs, based on the level.
		/// </summary>
		/// <param name="description">The description of what we're logging, used only for tracing messages.</param>
		/// <param name="activeLevel">The active logging level.</param>
		/// <param name="activeFlags">The custom list of redaction flags that apply.</param>
		/// <param name="flagBehavior">Whether or not all of the <paramref name="requiredFlags"/> must be present, or only a single match from the specified set.</param>
		/// <param name="requiredFlags">The flags required to be present before we can log the value specified.</param>
		/// <returns><see langword="true"/> if it should be logged, <see langword="false"/> if not.</returns>
		protected virtual bool CanLog(string description, LogSensitivity activeLevel, IEnumerable<SensitivityFlag> activeFlags, SensitivityFlagBehavior flagBehavior, params SensitivityFlag[] requiredFlags)
		{
			// Starts as false so any level other than Minimum or Custom hides the value.
			var validForLogging = false;

			switch (activeLevel)
			{
				// For Minimum, show anything.
				case LogSensitivity.Minimum:
					// Minimum ignores flags entirely, including an empty or null required set.
					validForLogging = true;
					break;

				// For Custom, only show if required tags are present.
				case LogSensitivity.Custom:
					// Under Custom, no required flags or no active flags always hides the value,
					// even when nothing was required.
					if(null == requiredFlags 
						|| requiredFlags.Length == 0
						|| null == activeFlags
						|| false == activeFlags.Any())
					{
						// If logger level is custom but nothing is present, assume none of our flags are present..
						break;
					}

					// Simple "in" check on a single flag, or "All" check on multiple.
					if(flagBehavior == SensitivityFlagBehavior.Any && requiredFlags.Any(f => activeFlags.Contains(f)))
					{
						// With Any, a single match is enough; e.g. required {Title, UserName} and
						// active {Title} shows the value.
						validForLogging = true;
					}
					else if (requiredFlags.All(f => activeFlags.Contains(f)))
					{
						// Reached for All, and also for Any when no flag matched, where All cannot
						// succeed unless required flags exist, so the result stays false then.
						validForLogging = true;
					}

					// fall to bottom and log NOT valid if we got here.
					break;
			}

			// Log anything we see at trace, if logger.
			if (null != Logger)
			{
				var activeLevelText = activeLevel.ToString();
				var action = validForLogging ? "Showing" : "Hiding";
				string requiredFlagsText;
				// requiredFlags is dereferenced here without a null check, so a null array with a
				// Logger present throws after the decision is made.
				if(requiredFlags.Length == 0)
				{
					requiredFlagsText = $"Requires: <minimum-sensitivity>";
				}
				else if(requiredFlags.Length == 1)
				{
					requiredFlagsText = $"Requires: {requiredFlags[0].Id}";
				}
				else
				{
					var behaviourText = flagBehavior == SensitivityFlagBehavior.Any ? "any" : "all";
					requiredFlagsText = $"Requires {behaviourText}: {string.Join(", ", requiredFlags.Select(f => f.Id))}";
				}

				// Trace only records the decision; the returned value is the same whether or not a
				// logger exists.
				Logger.Trace($"{activeLevelText}: {action} {description} {requiredFlagsText}");
			}

			// Return whether or not it can be logged.
			return validForLogging;
		}

		#endregion
	}
}
