/*
 * Holds the settings that every component reads through the static Configuration property and
 * prepares the process to load this module's dependencies. The static constructor runs on first
 * use of the class: it hooks assembly resolution and process exit, fills in default server names
 * and timeouts, then runs RegisterIdentityNET. When the runtime can't find an assembly, the
 * resolver tries the assemblies already loaded and then several install folders by simple name,
 * logging each path it checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using CyviRel.Common.Definitions;
using CyviRel.ExternalMailSources.Components;
using CyviRel.ExternalMailSources.Types;
using CyviRel.Native;
using CyviRel.Native.LoggingHelper;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Implementation of Mail Source Module.
	/// </summary>
	public class ExternalMailSourcesModule : IExternalMailSourcesModule
	{
		/// <summary>
		/// Configuration settings for Mail Source Module.
		/// </summary>
		public static ExternalMailSourcesCommonConf Configuration { get; set; }
		
		/// <summary>
		/// Constructor.
		/// </summary>		
		static ExternalMailSourcesModule()
		{
			// Subscribed before anything else so that later dependency loads can fall back to the
			// folder search below.
			AppDomain.CurrentDomain.AssemblyResolve += OnCurrentDomainAssemblyResolve;
			AppDomain.CurrentDomain.ProcessExit += OnCurrentDomainProcessExit;
			// Timeouts are in milliseconds: 60 s for authentication, 10 s for mail service calls
			// and 120 s for downloads.
			Configuration = new ExternalMailSourcesCommonConf()
			{
				AuthenticationTimeout = 60 * 1000,
				MicrosoftServer = "outlook.microsoft365.com",
				GoogleServer = "mail.google.com",
				GoogleImap4Server = "imap.gmail.com:993",
				MailServiceTimeout = 10 * 1000,
				MailServiceDownloadTimeout = 120 * 1000
			};

			RegisterIdentityNET(); // Register .NET assemblies in case this plugin is loaded on unmanaged thread. 
		}

		/// <summary>
		/// Registers .NET assemblies in case this plugin is loaded on unmanaged thread.
		/// </summary>
		private static void RegisterIdentityNET()
		{
			AssemblyResolver registerAssemblyResolver = new AssemblyResolver();
		}

		/// <inheritdoc/>
		public void SetCommonConfiguration(ExternalMailSourcesCommonConf configuration)
		{
			// Replaces the whole object rather than merging into it, so fields the caller leaves
			// unset lose the defaults set in the static constructor.
			Configuration = configuration;
		}

		/// <inheritdoc/>
		public void InitLogging(string host)
		{
			ExternalMailSourceLogger.Init();
		}

		#region Event handler functions

		/// <summary>
		/// Event handler function for CurrentDomainAssemblyResolve event.
		/// </summary>
		private static System.Reflection.Assembly OnCurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
		{
			// Give already known assemblies.
			Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
				.FirstOrDefault(a => a.FullName == args.Name);
			if (assembly != null)
				return assembly;

			// Search the location of this module.
			var installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var commaIndex = args.Name.IndexOf(',');
			// The simple name is everything before the first comma: "Foo.Bar, Version=…,
			// Culture=neutral" gives Foo.Bar, which is then looked up as Foo.Bar.dll.
			var moduleFileName = commaIndex >= 0 ? args.Name.Substring(0, commaIndex) : args.Name;
			
			// Logged at Default, which the logger writes as NLog Error, so the search shows up
			// whenever logging is enabled; messages sent before ExternalMailSourceLogger.Init are
			// dropped.
			ExternalMailSourceLogger.Log(VerbosityLevel.Default, "OnCurrentDomainAssemblyResolve searching for " + moduleFileName);
			string assemblySearchPath = Path.Combine(installPath, moduleFileName + ".dll");
			var message = string.Format("OnCurrentDomainAssemblyResolve searching for {0}.", assemblySearchPath);
			ExternalMailSourceLogger.Log(VerbosityLevel.Default, message);
			if (File.Exists(assemblySearchPath))
				return Assembly.LoadFrom(assemblySearchPath);

			// Strips the \Bin\anycpu part of the module folder and looks in a Common sibling, so
			// C:\X\Bin\anycpu gives C:\X\Common\Foo.Bar.dll; the match is case-sensitive.
			assemblySearchPath = Path.Combine(Path.Combine(installPath.Replace("\\Bin\\anycpu", ""), "Common"), moduleFileName + ".dll");
			message = string.Format("OnCurrentDomainAssemblyResolve searching for {0}.", assemblySearchPath);
			ExternalMailSourceLogger.Log(VerbosityLevel.Default, message);
			if (File.Exists(assemblySearchPath))
				return Assembly.LoadFrom(assemblySearchPath);

			// Seach the default install path.
			var defaultInstallPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyviRel"), "26.11.16675.2");

			// Falls back to the fixed default install folder under Program Files, trying its
			// Bin\anycpu folder first and then its Common folder.
			assemblySearchPath = Path.Combine(Path.Combine(defaultInstallPath, "Bin\\anycpu"), moduleFileName + ".dll");
			
			message = string.Format("OnCurrentDomainAssemblyResolve searching for {0}.", assemblySearchPath);
			ExternalMailSourceLogger.Log(VerbosityLevel.Default, message);
			if (File.Exists(assemblySearchPath))
				return Assembly.LoadFrom(assemblySearchPath);

			assemblySearchPath = Path.Combine(Path.Combine(defaultInstallPath, "Common"), moduleFileName + ".dll");
			message = string.Format("OnCurrentDomainAssemblyResolve searching for {0}.", assemblySearchPath);
			ExternalMailSourceLogger.Log(VerbosityLevel.Default, message);
			if (File.Exists(assemblySearchPath))
				return Assembly.LoadFrom(assemblySearchPath);

			// Last resort: a request for exactly this assembly's full name gets the executing
			// assembly, and anything else returns null so that the runtime reports the load
			// failure.
			if (Assembly.GetExecutingAssembly().FullName != args.Name)
				return null;

			return Assembly.GetExecutingAssembly();
		}

		/// <summary>
		/// Event handler function for OnProcessExit event.
		/// </summary>
		private static void OnCurrentDomainProcessExit(object sender, EventArgs args)
		{
			var message = string.Format("Process exiting.");
			ExternalMailSourceLogger.Log(VerbosityLevel.Default, message);
		}

		#endregion Event handler functions
	}
}
