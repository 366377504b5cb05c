using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolviVio.Configuration.Logging.NLog
{
	/// <summary>
	/// Describes a predefined level logging category
	/// </summary>
	/// <remarks>
	/// Categories are intended for use via the configuration editor, and can be used to quickly set the log level
	/// for a group of particularly related methods
	/// </remarks>
	public class LogCategory
		: IEquatable<LogCategory>
	{
		#region Nested Classes
		/// <summary>
		/// Constant copies of the inbuilt ids, usable where a compile-time constant is required;
		/// they must match the strings passed to Define below.
		/// </summary>
		public static class Names
		{
			public const string Application = "APPLICATION";
			public const string LifeCycle = "LIFE_CYCLE";
			public const string ScriptHandlers = "SCRIPT_HANDLERS";
			public const string TaskManager = "TASK_MANAGER";
			public const string Validation = "VALIDATION";
		}
		#endregion

		#region Fields
		/// <summary>
		/// Keyed by upper-cased id, so lookups must upper-case too, making ids case-insensitive
		/// ("life_cycle" finds LIFE_CYCLE).
		/// </summary>
		private static readonly Dictionary<string, LogCategory> definedCategories
			= new Dictionary<string, LogCategory>();

		private static readonly System.Threading.ReaderWriterLockSlim rwlock
			= new ReaderWriterLockSlim();
		#endregion

		#region Inbuilt categories
		/// <summary>
		/// Application logging
		/// </summary>
		public static readonly LogCategory Application = Define("APPLICATION");

		/// <summary>
		/// Life cycle events - initialization, cleanup, events
		/// </summary>
		/// <remarks>
		/// Views application life cycles events - when the vault application is started or shuts down, when events occur
		/// </remarks>
		public static readonly LogCategory LifeCycle = Define("LIFE_CYCLE", LogLevel.Warn,
			new[] { "SolviVio.Core.VaultApplication", "SolviVio.Core.VaultApplicationBase", "SolviVio.Core.ModularVaultApplicationBase" });

		/// <summary>
		/// Script handlers
		/// </summary>
		/// <remarks>
		/// Views the handling of vault scripts
		/// </remarks>
		public static readonly LogCategory ScriptHandlers = Define("SCRIPT_HANDLERS", LogLevel.Warn,
			new[] { "SolviVio.Core.ScriptEventScopeLogger" });

		/// <summary>
		/// Task manager
		/// </summary>
		/// <remarks>
		/// Views task manager, queues and tasks
		/// </remarks>
		public static readonly LogCategory TaskManager = Define("TASK_MANAGER", LogLevel.Warn,
			new[] { "SolviVio.AppTasks.*" });

		/// <summary>
		/// Vault Application validation
		/// </summary>
		public static readonly LogCategory Validation = Define("VALIDATION", LogLevel.Warn);
		#endregion


		#region Methods
		/// <summary>
		/// Allows users to define a new log category
		/// </summary>
		/// <remarks>
		/// Not thread safe.
		/// 
		/// Use in the constructor of your <see cref="VaultApplicationBase"/> decendant, or in your application
		/// bootstrap, but not from your own vault application constructor or OnStartup methods (as they may be
		/// called asynchronously).
		/// </remarks>
		public static LogCategory Define(string id, LogLevel? defaultLogLevel = null, IEnumerable<string> loggers = null, string name = null, string description = null)
		{
			// Duplicate ids, compared case-insensitively, throw. The check and the insert take
			// separate locks, so two concurrent Defines of one id can both pass here, and Add then
			// throws for the second.
			if (IsDefined(id))
				throw new InvalidOperationException($"{nameof(LogCategory)} '{id}' is already defined.");
			var retVal = new LogCategory(id)
			{
				Name = name,
				Description = description,
				DefaultLogLevel = defaultLogLevel
			};
			if (null != loggers)
				retVal.Loggers.AddRange(loggers);
			// Only the dictionary insert is locked; the category is fully built before it becomes
			// visible to readers.
			rwlock.EnterWriteLock();
			try
			{
				definedCategories.Add(retVal.Id, retVal);
			}
			finally
			{
				rwlock.ExitWriteLock();
			}
			return retVal;
		}

		/// <summary>
		/// Check if a log category is defined
		/// </summary>
		public static bool IsDefined(string id)
		{
			var retVal = false;
			ReadAccess(() =>
			{
				// A null id throws a NullReferenceException from ToUpper.
				retVal = definedCategories.ContainsKey(id.ToUpper());
			});
			return retVal;
		}

		/// <summary>
		/// Gets a specific level configuration by its ID
		/// </summary>
		public static LogCategory Find(string id)
		{
			LogCategory retVal = null;
			// Unknown ids return null rather than throwing.
			ReadAccess(() => definedCategories.TryGetValue(id.ToUpper(), out retVal));
			return retVal;
		}

		/// <summary>
		/// Get all defined categories
		/// </summary>
		/// <remarks>
		/// This method is thread safe.
		/// </remarks>
		public static IEnumerable<LogCategory> GetAll()
		{
			IEnumerable<LogCategory> retVal = null;
			ReadAccess(() =>
			{
				// Copied to an array under the read lock so callers can enumerate without holding
				// the lock while Define adds entries.
				retVal = definedCategories.Values.ToArray();
			});
			return retVal;
		}

		private static void ReadAccess(Action action)
		{
			rwlock.EnterReadLock();
			try
			{
				action.Invoke();
			}
			finally
			{
				rwlock.ExitReadLock();
			}
		}

		/// <summary>
		/// Convert a set of logging category names to their LogCategory objects
		/// </summary>
		public static IEnumerable<LogCategory> FromNames(IEnumerable<string> categoryNames)
		{
			// Null input yields an empty sequence; empty names and unknown ids are skipped
			// silently, so the result can be shorter than the input.
			if (null == categoryNames)
				yield break;
			foreach (var categoryName in categoryNames)
			{
				if (string.IsNullOrEmpty(categoryName))
					continue;
				var category = Find(categoryName);
				if (null != category)
					yield return category;
			}
		}
		#endregion

		#region Properties
		public string Id { get; }

		/// <summary>
		/// Gets/sets the human-friendly name
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets/sets the optional description
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Gets/sets the developer's recommendation for the default log level
		/// </summary>
		public LogLevel? DefaultLogLevel { get; set; }

		/// <summary>
		/// Gets the list of loggers to be configured
		/// </summary>
		/// <remarks>
		/// This uses NLog logger names. An asterisk can be used as a wildcard to match, for example,
		/// all classes underneath a particular namespace, eg. 'SolviVio.Core.Hosting.*'
		/// </remarks>
		public List<string> Loggers { get; } = new List<string>();
		#endregion

		#region Constructors
		/// <summary>
		/// Private so every instance goes through Define and is registered.
		/// </summary>
		private LogCategory(string id)
		{
			// Upper-cased so Id equals the dictionary key and equality is case-insensitive.
			Id = id.ToUpper();
		}
		#endregion

		#region Object overrides
		/// <summary>
		/// Serializes and returns the current log category (DEBUG)
		/// </summary>
		public override string ToString()
		{
			return GetType().Name + ':' + Id;
		}
		#endregion

		#region IEquatable
		public override bool Equals(object obj)
		{
			return Equals(obj as LogCategory);
		}

		/// <summary>
		/// Equality is by Id only; name, level and loggers are ignored. Comparing with null returns
		/// false.
		/// </summary>
		public bool Equals(LogCategory otherFlag)
		{
			return Id == otherFlag?.Id;
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
		#endregion
	}
}
