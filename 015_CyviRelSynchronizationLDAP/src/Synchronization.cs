/*
 * Implements the ISynchronization entry points over an LDAP directory. Each call builds a fresh
 * Connector from the plugin configuration and turns dotted domain names into search-base DNs with
 * FormatHelper. Results are returned as "domain\DN" or "domain\member" strings, with the domain
 * part derived back from a DN. On failure the call logs a warning, throws the single inner
 * exception of an AggregateException in place of the wrapper, and otherwise rethrows. Log writes
 * warnings and errors always, and other entries only when EnableLogging is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.IO;

using CyviRel.SynchronizationProviders;

namespace CyviRel.Synchronization.LDAP
{
	class Synchronization : ISynchronization
	{
		public Synchronization()
		{
			// Lets dependent assemblies load from this assembly's folder; each new instance adds
			// another handler.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
		}

		public ISynchronizationStringList GetAllDomains(ISynchronizationStringDictionary pluginConfiguration)
		{
			try
			{
				var connector = new Connector();
				// No base DN is needed, because domains come from the LdapDC setting;
				// "dc=ex,dc=com" is returned as "ex.com".
				connector.Initialize("", pluginConfiguration);
				return new SynchronizationStringList(connector.GetDomains().Select(d => FormatHelper.CNToDownLevel(d)).ToList());
			}
			catch (Exception ex)
			{
				Log.WriteToApplicationLog("Retrieving domains from LDAP failed.\n\n" + ex, EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(ex);
				throw;
			}
		}

		public ISynchronizationStringList GetOrganizationalUnits(ISynchronizationStringDictionary pluginConfiguration, string domain)
		{
			try
			{
				var connector = new Connector();
				// "ex.com" becomes "dc=ex,dc=com", and each OU DN such as "ou=Sales,dc=ex,dc=com"
				// is returned as "ex.com\ou=Sales,dc=ex,dc=com".
				var baseDN = FormatHelper.DownLevelToCN(domain);
				connector.Initialize(baseDN, pluginConfiguration);
				return new SynchronizationStringList(connector.GetAllOU().Select(ou => FormatHelper.CNToDownLevel(ou) + "\\" + ou).ToList());
			}
			catch (Exception ex)
			{
				Log.WriteToApplicationLog("Retrieving organizational units from LDAP failed.\n\n" + ex, EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(ex);
				throw ex;
			}
		}

		public ISynchronizationStringList GetGroups(ISynchronizationStringDictionary pluginConfiguration, string ouWithDomain, int maxCount, out bool maxGroupCountExceeded)
		{
			try
			{
				if (string.IsNullOrEmpty(ouWithDomain))
				{
					throw new ArgumentException("Domain name must not be empty.");
				}

				string baseDN;
				// Accepts the "domain\DN" form that GetOrganizationalUnits returns and uses the
				// part after the first backslash; a plain domain or DN goes through DownLevelToCN.
				if (ouWithDomain.Contains("\\"))
				{
					baseDN = ouWithDomain.Split('\\')[1];
				}
				else
				{
					baseDN = FormatHelper.DownLevelToCN(ouWithDomain);
				}

				var connector = new Connector();
				connector.Initialize(baseDN, pluginConfiguration);

				var groups = connector.GetAllGroups(maxCount, out maxGroupCountExceeded);
				var groupsWithDomainList = new List<string>();

				foreach (var g in groups)
				{
					groupsWithDomainList.Add(FormatHelper.CNToDownLevel(g) + "\\" + g);
				}

				return new SynchronizationStringList(groupsWithDomainList);
			}
			catch (Exception ex)
			{
				Log.WriteToApplicationLog("Retrieving groups from LDAP failed.\n\n" + ex, EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(ex);
				throw ex;
			}
		}

		public ISynchronizationStringList GetGroupMembers(ISynchronizationStringDictionary pluginConfiguration, string groupNameWithDomain, int maxCount, GroupImportMode importMode)
		{
			try
			{
				// Expects "domain\groupDN"; "ex.com\" has an empty group part and is rejected
				// below.
				if (string.IsNullOrEmpty(groupNameWithDomain) || !groupNameWithDomain.Contains("\\"))
				{
					throw new ArgumentException("The group name cannot be empty.");
				}

				var groupName = groupNameWithDomain.Split('\\')[1];
				if (string.IsNullOrEmpty(groupName))
				{
					throw new ArgumentException("The group name cannot be empty.");
				}

				var connector = new Connector();
				// No base DN is passed, because the entry is built from the group DN itself.
				connector.Initialize("", pluginConfiguration);

				var members = connector.GetUsersOfGroup(groupName, maxCount, importMode);
				var membersWithDomainList = new List<string>();

				foreach (var member in members)
				{
					// The prefix comes from the group's DN, so member "jdoe" of
					// "cn=g,dc=ex,dc=com" becomes "ex.com\jdoe".
					membersWithDomainList.Add(FormatHelper.CNToDownLevel(groupName) + "\\" + member);
				}

				return new SynchronizationStringList(membersWithDomainList);

			}
			catch (Exception ex)
			{
				Log.WriteToApplicationLog("Retrieving group members from LDAP failed.\n\n" + ex, EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(ex);
				throw;
			}
		}

		public void GetFullNameAndEmailFromDomain(ISynchronizationStringDictionary pluginConfiguration, string domain, string accountName, out string email, out string fullName)
		{
			try
			{
				if (string.IsNullOrEmpty(domain))
				{
					throw new ArgumentException("Domain must not be empty.");
				}

				// Only dotted names are converted; a value without '.' is used as the base DN as
				// given.
				if (domain.Contains("."))
				{
					domain = FormatHelper.DownLevelToCN(domain);
				}

				var connector = new Connector();
				connector.Initialize(domain, pluginConfiguration);
				// "EX\jdoe" is reduced to "jdoe" before the search.
				if (accountName.Contains("\\")) accountName = accountName.Split('\\')[1];
				connector.GetUser(accountName, out email, out fullName);
			}
			catch (Exception ex)
			{
				Log.WriteToApplicationLog("Getting the user's full name and email address from LDAP failed.\n\n" + ex, EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(ex);
				throw;
			}
		}

		/// <summary>
		/// Only the exact AggregateException type with one inner exception is unwrapped, and
		/// throwing here replaces the caller's rethrow. In every other case the method returns and
		/// the caller rethrows.
		/// </summary>
		private static void ProcessKnownExceptions(Exception ex)
		{
			// If we have just one single exception, we lift it to an upper level.
			if (ex.GetType() == typeof(AggregateException))
			{
				AggregateException aEx = ex as AggregateException;
				if (aEx.InnerExceptions.Count == 1)
				{
					throw aEx.InnerExceptions[0];
				}
			}
		}

		/// <summary>
		/// Looks for a DLL named after the simple assembly name in this assembly's folder, so "Foo,
		/// Version=..." maps to Foo.dll. If that file is missing, it returns this assembly when the
		/// full names match, and null otherwise so normal resolution fails.
		/// </summary>
		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
			string dllPath = Path.Combine(dllDir, assemblyName + ".dll");

			if (File.Exists(dllPath))
				return Assembly.LoadFrom(dllPath);
			else
				return (Assembly.GetExecutingAssembly().FullName == args.Name) ? Assembly.GetExecutingAssembly() : null;
		}
	}

	class Log
	{
		/// <summary>
		/// Event ids per entry type; Error, and any type other than Information or Warning, keeps
		/// the generic one.
		/// </summary>
		private const UInt32 E_EVENTLOG_GENERIC = 0xC0020003;       // Convert.ToInt64("C0020003", 16) 
		private const UInt32 E_EVENTLOG_GENERIC_SUCCESS = 0x00040004;
		private const UInt32 E_EVENTLOG_GENERIC_WARNING = 0x80030005;

		/// <summary>
		/// Writes an event to the application log.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <param name="type">Type of the message (Information, Warning, Error, ...), which will be shown in the message itself.</param>
		public static void WriteToApplicationLog(string msg, EventLogEntryType type, ISynchronizationStringDictionary pluginConfiguration)
		{
			// A case-insensitive "true" enables logging, so "True" passes both the check and
			// bool.Parse. Any other value, or a missing key, leaves logging off.
			var LoggingEnabled = pluginConfiguration.Contains("EnableLogging") && pluginConfiguration["EnableLogging"].ToLower().Equals("true") ? bool.Parse(pluginConfiguration["EnableLogging"]) : false;
			// Warnings and errors are written regardless of that setting.
			if ((type == EventLogEntryType.Error || type == EventLogEntryType.Warning) | LoggingEnabled)
			{
				EventLog eLog = new EventLog();
				eLog.Source = "M-Files";

				Int64 iCodeEvent = E_EVENTLOG_GENERIC;
				if (type == EventLogEntryType.Information) iCodeEvent = E_EVENTLOG_GENERIC_SUCCESS;
				if (type == EventLogEntryType.Warning) iCodeEvent = E_EVENTLOG_GENERIC_WARNING;

				// The event ID is chosen by the entry type, and the message is passed as the only
				// replacement string.
				// Mono's event log takes event ids up to 65535 only; failing to log must not replace
				// the error that is being reported.
				try { eLog.WriteEvent(new EventInstance(iCodeEvent, 0, type), null, new object[] { msg }); } catch (ArgumentException) { }
			}
		}
	}
}
