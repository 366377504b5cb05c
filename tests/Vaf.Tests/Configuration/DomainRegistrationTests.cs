using System.Linq;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Client;
using Xunit;

namespace Vaf.Tests.Configuration
{
	public class DomainRegistrationTests
	{
		[Fact]
		public void RegisteredDomainsAreListedInlineOrLoadedThroughTheirExtensionMethod()
		{
			var vault = new Vault();
			var ns = ConfigurationDomain.DefaultNamespaces.ApplicationDomains;
			ConfigurationDomain.RegisterDomain( vault, ns, new ConfigurationDomain { ID = "sample.inline", DisplayName = "Inline" } );
			// This domain is registered by its extension method only, and is read through that
			// method when domains are listed.
			ConfigurationDomain.RegisterDomain( vault, ns, "sample.remote", new VaultExtensionMethodSource
			{
				Read = new VaultExtensionMethodCall { Method = "Sample.GetDomain", Params = new object[] { "remote" } }
			} );

			// The application answers its extension method with the domain named in the call.
			var handlers = new EventHandlers();
			// The handler's Description must equal the method name for the call to reach it.
			handlers.Add( -1, new EventHandler { EventType = MFEventHandlerType.MFEventHandlerVaultExtensionMethod, Description = "Sample.GetDomain" } );
			vault.ManagementOperations.SetEventHandlers( handlers );
			// The call's Params arrive as a JSON array, so "remote" yields ID "sample.remote".
			vault.ExtensionMethodOperations.ScriptRunner = ( v, handler, input ) =>
				JsonConvert.SerializeObject( new ConfigurationDomain { ID = "sample." + JsonConvert.DeserializeObject<string[]>( input )[ 0 ], DisplayName = "Remote" } );

			var domains = new VaultConfigurationDomainOperations( vault ).GetRegisteredConfigurationDomains( ConfigurationDomainType.Other );

			// The listing order is not fixed, so names are sorted before comparing.
			Assert.Equal( new[] { "Inline", "Remote" }, domains.Select( d => d.DisplayName ).OrderBy( n => n ).ToArray() );
			Assert.Contains( domains, d => d.ID == "sample.remote" );

			// Clearing the namespace removes both the inline and the method-based registrations.
			ConfigurationDomain.ClearDomainRegistrations( vault, ns );
			Assert.Empty( new VaultConfigurationDomainOperations( vault ).GetRegisteredConfigurationDomains( ConfigurationDomainType.Other ) );
		}
	}
}
