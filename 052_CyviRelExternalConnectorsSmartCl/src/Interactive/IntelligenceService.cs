/*
 * Exposes a classification intelligence service that hands callers one of two providers: the
 * active provider, rebuilt on each Construct call, and a class-only provider that is built lazily
 * and cached. Construct stores the configuration, replaces the active provider, drops the cached
 * class-only provider and pushes the provider's logging settings into the application's logging
 * configuration. GetExtension returns null until Construct has created an active provider. After
 * that, the configuration argument chooses which provider is wrapped and returned.
 * NotifyProviderDisposed clears the active reference, while Dispose releases only the class-only
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;

namespace CyviRel.ExternalConnectors.SmartClassifier.Interactive
{
	public class IntelligenceService : ApplicationExtensionService<IntelligenceProvider, Configuration>, IDisposable
	{
		/// The provider identifier.
		public string ProviderId => activeProviderCanBeNull?.Name ?? "Undefined";

		/// The component configuration.
		private IntelligenceServiceConfiguration<Configuration> ExtensionComponentConfig { get; set; }

		/// The instance of intelligence provider containing interaction with classify dialog.
		public IntelligenceProvider ClassProvider { get; set; }

		/// The instance id of intelligence provider containing interaction with classify dialog.
		public static string ClassClassifierInstanceId { get;} = "all";

		/// The filter name of intelligence provider containing interaction with classify dialog.
		public static string ClassProviderProviderName { get; } = "MF_SMART_CLASSIFIER_CLASS_ONLY";

		/// <inheritdoc />
		protected override string ConfigurationEditorNamespace => ConfigurationDomain.DefaultNamespaces.ProviderDomains;

		/// <inheritdoc />
		protected override string ExtensionInstanceId { get; } = "MF_SMART_CLASSIFIER";

		public override string Name { get { return "M-Files Smart Classifier"; } }
		public override Guid Guid { get { return new Guid("96CB27BB-E7BC-445E-9190-EB0AAAB3AFCE"); } }

		public IntelligenceService(IOperationContext operationContext, Application application)
			: base(operationContext, application)
		{
		}

		public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
		{
			return Configuration.GetDefaultConfiguration();
		}

		public override string GetDashboardContent(IOperationContext operationContext, string instance)
		{
			string s_AdditionalContent = "";

			// The warning text is built only when the installed framework is older than the
			// required one. Otherwise an empty string goes to the dashboard generator.
			DotNetFrameworkDetection.DotNetVersion requiredVersion = Application.MinimumRequiredDotNetFrameworkVersion;
			DotNetFrameworkDetection.DotNetVersion foundVersion = ((Application)VaultApplication).InstalledDotNetFrameworkVersion;

			if (foundVersion < requiredVersion)
			{
				s_AdditionalContent = Name + " requires Microsoft .NET Framework " + DotNetFrameworkDetection.GetDotNetFrameworkAsString(requiredVersion) +
					" or later. The newest version found on this computer is " +
					(foundVersion == DotNetFrameworkDetection.DotNetVersion.None ?
					"older than Microsoft .NET Framework 4.5. " : "Microsoft .NET Framework " + DotNetFrameworkDetection.GetDotNetFrameworkAsString(foundVersion) + ". ") +
					"Please refer to the \"" + Name + " - Getting Started\" document on how to upgrade.";
			}

			// The active provider is passed as it stands, so the dashboard is also generated when
			// no provider exists yet.
			var s_Dashboard = ClassifierDashboardGenerator.CreateInstanceDashboard(activeProviderCanBeNull, "The M-Files Smart Classifier intelligence service provides classification suggestions for documents that are added to the vault. These suggestions are based on classification models that are automatically and continuously trained and improved in the background by the M-Files Smart Classifier Background Analyzer.", s_AdditionalContent);
			return s_Dashboard.ToString();
		}

		/// <inheritdoc />
		public override IIntelligenceProvider Construct(string instanceName, IntelligenceServiceConfiguration<Configuration> config, bool hasConfigurationErrors)
		{
			ExtensionComponentConfig = config;
			// Every call replaces the active provider, so later GetExtension calls wrap the newest
			// instance.
			activeProviderCanBeNull = new IntelligenceProvider(this, instanceName, config, hasConfigurationErrors, (Application)VaultApplication);

			// Clearing the cache makes the next "all" request rebuild the class-only provider from
			// the configuration just stored.
			if (ClassProvider != null)
				ClassProvider = null;

			// This must run after the active provider is assigned, because RefreshLoggingConfig
			// reads it and returns early when it is null.
			RefreshLoggingConfig();

			return activeProviderCanBeNull;
		}

		/// Refresh the log configuration.
		public void RefreshLoggingConfig()
		{
			if (activeProviderCanBeNull == null)
				return;

			var customConfiguration = activeProviderCanBeNull.CustomConfiguration;
			if (customConfiguration == null)
				return;

			// Update log configuration service with changes
			if (customConfiguration.LogConfig != null)
			{
				// The provider name serves as the instance id, the dashboard filter and the key in
				// Configs. Reconstructing under the same name therefore overwrites the earlier
				// logging entry.
				customConfiguration.LogConfig.DefaultTargetConfiguration.InstanceId = activeProviderCanBeNull.Name;
				customConfiguration.LogConfig.DashboardTargetConfiguration.FilterString = activeProviderCanBeNull.Name;
				(VaultApplication as Application).CurrentLoggingConfig.Configs[activeProviderCanBeNull.Name] = customConfiguration.LogConfig;
				(VaultApplication as Application).CurrentLoggingConfig.UpdateLogConfiguration();
			}
		}

		internal void NotifyProviderDisposed(IntelligenceProvider provider)
		{
			// This is a reference comparison, so disposing any other provider, such as the
			// class-only one, leaves the active provider in place.
			if (activeProviderCanBeNull == provider)
				activeProviderCanBeNull = null;
		}

		/// <inheritdoc />
		public override ITerminology GetTerminology(IOperationContext operationContext, string providerId)
		{
			// The terminology is filled with the display names of the indexer service's
			// components, when that service is registered.
			var terminology = new TerminologyRaw((IEnumerable<string>)null);
			var configuration = VaultApplication.Services.FirstOrDefault(s => s is ClassifierMultiIndexerService) as ClassifierMultiIndexerService;
			if (configuration != null)
				terminology.Thesaurus.AddRootTermsAsTypes(configuration.Components.Select(c => c.DisplayName));

			// Covers both a missing indexer service and one with no components, so the thesaurus
			// always ends up with at least the default term.
			if (terminology.Thesaurus.IsEmpty)
				terminology.Thesaurus.AddRootTermsAsTypes(new[] { CyviRel.ServerBackends.ClassifierClient.ClassifierClient.DefaultProperty });

			return terminology;
		}

		/// <inheritdoc />
		public override ApplicationExtension GetExtension(string extensionType, string instanceId, object configuration)
		{
			// If the caller doesn't support classification, return null.
			if (typeof(ApplicationExtensionWrapper<IntelligenceProvider>).GetInterface(extensionType) == null)
				return null;

			// If the provider hasn't yet been created, return null.
			if (activeProviderCanBeNull == null)
				return null;

			// Any other configuration, including null or a non-string object, gets the active
			// provider under the extension instance id, because string.Equals(object) is false for
			// those values.
			if (!ClassClassifierInstanceId.Equals(configuration))
				return new ApplicationExtensionWrapper<IntelligenceProvider>(activeProviderCanBeNull, ExtensionInstanceId);

			// The class-only provider is built once and reused until Construct clears it.
			if (ClassProvider == null)
			{
				var provider = this.VaultApplication.Services
					.FirstOrDefault(s => s is ClassifierMultiIndexerService)
					as ClassifierMultiIndexerService;
				// return a new class-only instance of the intelligence provider
				if (ExtensionComponentConfig == null)
					return null;

				// It is created with hasConfigurationErrors set to false, whatever the active
				// provider was given, and shares the last configuration passed to Construct.
				var classProvider = new IntelligenceProvider(this, IntelligenceService.ClassClassifierInstanceId, ExtensionComponentConfig, false, (Application)VaultApplication);
				if (ClassClassifierInstanceId.Equals(configuration))
				{
					// The class-only provider keeps the term the class trainer's model is trained under.
					classProvider.FilterTerm = provider.FindOrCreateClassTrainerAsync().GetAwaiter().GetResult().DisplayName;
				}
				else if (configuration is string)
				{
					classProvider.FilterTerm = (string)configuration;
				}
				else
				{
					var classTrainer = provider.FindOrCreateClassTrainerAsync().GetAwaiter().GetResult();
					classProvider.FilterTerm = classTrainer.DisplayName;
				}
				// Caching here means the blocking call to find or create the class trainer runs
				// only on the first "all" request.
				ClassProvider = classProvider;
			}

			// The class-only provider is wrapped under its own provider name rather than
			// ExtensionInstanceId, which keeps it apart from the active provider's wrapper.
			return new ApplicationExtensionWrapper<IntelligenceProvider>(ClassProvider, IntelligenceService.ClassProviderProviderName);
		}

		/// <inheritdoc />
		public override IEnumerable<ExtensionInfo> GetExtensionInfos(string extensionType)
		{
			// The check uses the open generic wrapper type. Unsupported extension types receive an
			// empty list rather than null.
			if (typeof(ApplicationExtensionWrapper<>).GetInterface(extensionType) == null)
				return new List<ExtensionInfo>();

			return new List<ExtensionInfo>
			{
				new ExtensionInfo(extensionType, ExtensionInstanceId, "Smart Classifier", "Document Classification Service", ExtensionInstanceId),
			};
		}

		/// <inheritdoc />
		protected virtual void Dispose(bool disposing)
		{
			// The flag turns repeated Dispose calls into no-ops.
			if (!disposed)
			{
				if (disposing)
				{
					// Only the cached class-only provider is disposed here. The active provider is
					// not touched.
					ClassProvider?.Dispose();
				}

				disposed = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			// No finalizer work remains once Dispose(true) has run, so finalization is suppressed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposed flag.
		/// </summary>
		private bool disposed = false;
	}
}
