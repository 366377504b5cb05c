/*
 * Implements the synchronization interface for Azure AD. Public methods convert names between the
 * CyviRel and Azure AD forms with FormatHelper and query through AzureActiveDirectoryHelper. They
 * return the results as SynchronizationStringList. Each method logs a failure as a warning, passes
 * it to ProcessKnownExceptions and rethrows it if that does not throw first. The constructor adds
 * an assembly resolver that loads dependency DLLs from this assembly's folder.
 */
using CyviRel.SynchronizationProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CyviRel.Synchronization.AzureAD
{
	class Synchronization : ISynchronization
	{
		public Synchronization()
		{
			// The handler is added to the whole AppDomain, so it also runs for other failed loads
			// in the process.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
		}

		public ISynchronizationStringList GetAllDomains(ISynchronizationStringDictionary pluginConfiguration)
		{
			try
			{
				// An empty domain is passed, since listing every domain needs none.
				AzureActiveDirectoryHelper azureActiveDirectoryHelper = new AzureActiveDirectoryHelper(string.Empty, pluginConfiguration);
				List<string> AADDomainNames = azureActiveDirectoryHelper.GetAllDomains();

				FormatHelper formatHelper = new FormatHelper(pluginConfiguration);
				List<string> CyviRelDomainNames = formatHelper.MapDomainsFromAADToCyviRel(AADDomainNames);

				return new SynchronizationStringList(CyviRelDomainNames);
			}
			catch (Exception e)
			{
				Log.WriteToApplicationLog("Retrieving domains from Azure AD failed.\n\n" + e, System.Diagnostics.EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(e);
				throw; // M-Files server logs this error
			}
		}

		public ISynchronizationStringList GetOrganizationalUnits(ISynchronizationStringDictionary pluginConfiguration, string domain)
		{
			try
			{
				// Always returns an empty list; organizational units are not read from Azure AD.
				return new SynchronizationStringList();
			}
			catch (Exception e)
			{
				Log.WriteToApplicationLog("Retrieving organizational units from Azure AD failed.\n\n" + e, System.Diagnostics.EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(e);
				throw; // M-Files server logs this error
			}
		}

		public ISynchronizationStringList GetGroups(ISynchronizationStringDictionary pluginConfiguration, string domain, int maxCount, out bool maxGroupCountExceeded)
		{
			try
			{
				// The domain comes in CyviRel form and is mapped to the Azure AD form for the
				// query.
				if (string.IsNullOrEmpty(domain))
				{
					throw new ArgumentException("Domain name must not be empty.");
				}

				FormatHelper formatHelper = new FormatHelper(pluginConfiguration);
				AzureActiveDirectoryHelper azureActiveDirectoryHelper = new AzureActiveDirectoryHelper(formatHelper.MapDomainFromCyviRelToAAD(domain), pluginConfiguration);
				List<string> AADGroupNames = azureActiveDirectoryHelper.GetGroupNames(maxCount, out maxGroupCountExceeded);

				List<string> CyviRelGroupNames = new List<string>();

				foreach (string AADGroupName in AADGroupNames)
				{
					// Results carry the CyviRel domain prefix: domain "CORP" and group "Sales"
					// give "CORP\Sales".
					CyviRelGroupNames.Add(domain + "\\" + AADGroupName);
				}

				return new SynchronizationStringList(CyviRelGroupNames);
			}
			catch (Exception e)
			{
				Log.WriteToApplicationLog("Retrieving groups from Azure AD failed.\n\n" + e, System.Diagnostics.EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(e);
				throw; // M-Files server logs this error
			}
		}

		public ISynchronizationStringList GetGroupMembers(ISynchronizationStringDictionary pluginConfiguration, string groupNameWithDomain, int maxCount, GroupImportMode importMode)
		{
			try
			{
				string domain = "";
				string groupName = "";

				// Only the first two backslash-separated parts are used, so "A\B\C" gives domain
				// "A" and group "B". A name without a backslash, or like "\Sales", leaves a part
				// empty and triggers the ArgumentException below.
				if (groupNameWithDomain.Contains(@"\"))
				{
					domain = groupNameWithDomain.Split('\\')[0];
					groupName = groupNameWithDomain.Split('\\')[1];
				}

				if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(groupName))
				{
					throw new ArgumentException("The group name must be in format DOMAIN\\GroupName.");
				}

				FormatHelper formatHelper = new FormatHelper(pluginConfiguration);
				AzureActiveDirectoryHelper azureActiveDirectoryHelper = new AzureActiveDirectoryHelper(formatHelper.MapDomainFromCyviRelToAAD(domain), pluginConfiguration);
				List<string> AADUserNames = azureActiveDirectoryHelper.GetUsersOfGroup(groupName, maxCount, importMode);

				// Account names are mapped back from Azure AD domains to CyviRel domains before
				// returning.
				return new SynchronizationStringList(formatHelper.MapUserAccountDomainsFromAADToCyviRel(AADUserNames));
			}
			catch (Exception e)
			{
				Log.WriteToApplicationLog("Retrieving group members from Azure AD failed.\n\n" + e, System.Diagnostics.EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(e);
				throw; // M-Files server logs this error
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

				FormatHelper formatHelper = new FormatHelper(pluginConfiguration);
				AzureActiveDirectoryHelper azureActiveDirectoryHelper = new AzureActiveDirectoryHelper(formatHelper.MapDomainFromCyviRelToAAD(domain), pluginConfiguration);
				// Only the account name's domain is mapped here. The helper then sets both out
				// values.
				string AADUserName = formatHelper.MapUserAccountDomainFromCyviRelToAAD(accountName);

				azureActiveDirectoryHelper.GetFullNameAndEmailFromDomain(AADUserName, out email, out fullName);
			}
			catch (Exception e)
			{
				Log.WriteToApplicationLog("Getting the user's full name and email address from Azure AD failed.\n\n" + e, System.Diagnostics.EventLogEntryType.Warning, pluginConfiguration);
				ProcessKnownExceptions(e);
				throw; // M-Files server logs this error
			}
		}

		/// <summary>
		/// Matches the exact AggregateException type only, not derived types. When it wraps exactly
		/// one exception, that inner exception is thrown in its place, so the caller's own rethrow
		/// is never reached. Otherwise it returns, and the caller rethrows the original.
		/// </summary>
		private static void ProcessKnownExceptions(Exception ex)
		{
			if (ex.GetType() == typeof(AggregateException))
			{
				AggregateException aggregateException = ex as AggregateException;
				if (aggregateException.InnerExceptions.Count == 1)
				{
					throw aggregateException.InnerExceptions[0];
				}
			}
		}

		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			string folderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// Keeps the simple name before the first comma, so "Microsoft.Graph, Version=...,
			// Culture=..." becomes "Microsoft.Graph".
			string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
			string filePath = System.IO.Path.Combine(folderPath, assemblyName + ".dll");
			if (File.Exists(filePath))
				return Assembly.LoadFrom(filePath);
			// If no file is found, a request for this assembly's own full name is answered with
			// itself. Returning null lets the load fail as usual.
			if (Assembly.GetExecutingAssembly().FullName == args.Name)
				return Assembly.GetExecutingAssembly();
			return null;
		}
	}
}
