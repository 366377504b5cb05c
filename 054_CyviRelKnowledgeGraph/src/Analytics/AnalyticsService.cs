/*
 * Builds analytics events that always carry the vault GUID, the server version and the vault
 * application version. The constructor wraps each of the three lookups in a Lazy, so each one runs
 * at most once per service instance. CreateEvent takes only an event name: it creates a builder
 * under the fixed KnowledgeGraph category and adds the three properties. A failure to send is
 * routed to the logger, or is given no handler when there is no logger.
 */
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Analytics.ApplicationInsights;
using CyviRel.Extensibility.Applications;
using CyviRel.SimpleLog;
using System;

namespace CyviRel.KnowledgeGraph.Analytics
{
	public class AnalyticsService
	{
		internal IKnowledgeGraphLogger Logger { get; set; }

		public static readonly string AnalyticsCategory = AIAnalyticsCategories.KnowledgeGraph;

		private readonly CyviRel.Extensibility.Applications.IApplicationContext applicationContext;

		private readonly Lazy<string> vaultGuidLazy;
		private readonly Lazy<string> serverVersionLazy;
		private readonly Lazy<string> vaultApplicationVersionLazy;

		public AnalyticsService(CyviRel.Extensibility.Applications.IApplicationContext applicationContext, IKnowledgeGraphLogger logger)
		{
			this.applicationContext = applicationContext;
			this.Logger = logger;

			// Each lookup is deferred, so constructing the service makes no vault or server call;
			// the first time a value is read, its result is cached for the life of this instance.
			vaultGuidLazy = new Lazy<string>(() => this.applicationContext.PermanentVault.GetGUID());
			serverVersionLazy = new Lazy<string>(() => this.applicationContext.PermanentVault.GetServerVersionOfVault().Display);
			vaultApplicationVersionLazy = new Lazy<string>(() => SolviVio.Common.ApplicationDefinition.Version.ToString());
		}

		public AnalyticsEventBuilder CreateEvent(string eventName)
		{
			// The null check runs on every call, so a Logger set or cleared through the internal
			// setter affects events created after that point.
			return AnalyticsEventBuilder
				.CreateBuilder(applicationContext, eventName, AnalyticsCategory, Logger == null ? (Action<string, Exception>)null : LogAnalyticsException)
				.WithProperty(AIAnalyticsProperties.VaultGuid, vaultGuidLazy)
				.WithProperty(AIAnalyticsProperties.ServerVersion, serverVersionLazy)
				.WithProperty(AIAnalyticsProperties.VaultApplicationVersion, vaultApplicationVersionLazy)
				;
		}

		private void LogAnalyticsException(string failedMethod, Exception e)
		{
			// default(VerbosityOptions) is the enum's zero value, which the interface's Info
			// default may not match.
			Logger.AddMsg($"{failedMethod} method failed when trying to send analytics. Exception: " + e.Message, default(VerbosityOptions));
		}
	}
}
