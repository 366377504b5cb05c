using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrariRix;
using BrariRix.DataStructures;
using ConnectionStatus = BrariRix.DataStructures.ConnectionStatus;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Configuration.Domain;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The connectors' dashboard helper (048): the status of each connection from its stored
	/// configuration and which special users have signed in.
	/// </summary>
	public class DashboardTests : IDisposable
	{
		readonly string root = Path.Combine( Path.GetTempPath(), "sp-dash-" + Guid.NewGuid().ToString( "N" ) );
		readonly Vault vault = HostVault.Create();
		readonly HostApplicationContext context;
		readonly SampleConnectorService connector;

		public DashboardTests()
		{
			var app = new SampleApplication();
			this.context = new HostApplicationContext( this.vault, Guid.NewGuid(), "Sample", null, this.root );
			app.Initialize( new HostOperationContext( this.vault ), this.context );
			this.connector = app.Services.OfType<SampleConnectorService>().Single();
			var operation = new HostOperationContext( this.vault );
			// SaveConfiguration takes JSON whose "text" is the configuration as a string, hence
			// the nested serialisation.
			var settings = JsonConvert.SerializeObject( new { text = JsonConvert.SerializeObject( new
			{
				declaration = new { enabled = true, displayName = "Repo", authenticationType = "UserAccount" },
				customConfiguration = new { folder = this.root }
			} ) } );
			// The connection must be added before its configuration can be saved.
			this.connector.ExecuteExtensionMethod( operation, "repo", "AddConfiguration", "{}" );
			this.connector.ExecuteExtensionMethod( operation, "repo", "SaveConfiguration", settings );
		}

		public void Dispose()
		{
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		/// <summary>
		/// The status callback returns the status unchanged. Both the permissions reader and the
		/// indexer are required, so each missing sign-in shows in the result.
		/// </summary>
		ConnectionStatus Status() =>
			new ConnectionStatusCollector<RepositoryConnectorConfiguration<SampleConnectorSettings>>(
				this.connector, this.connector.ConfigurationManager, true, this.connector.GetDomainId, this.context.IsExtensionAuthenticationSet,
				this.connector.ValidateConfiguration, ( status, configuration ) => status,
				AuthenticationRequirementList.PermissionsRetrieverAuthenticationRequired | AuthenticationRequirementList.IndexerUserAuthenticationRequired )
			.GetConnectionStatus( new HostOperationContext( this.vault ), "repo" );

		/// <summary>
		/// Sign-ins are keyed by connection id and special user type. The data is empty because
		/// only its presence is checked.
		/// </summary>
		void SignIn( ExtensionAuthenticationSpecialUserType user ) =>
			this.context.Authentications[ Tuple.Create( "repo", user ) ] = new AuthenticationData( "Sample OAuth", new AuthenticationProperties( new Dictionary<string, string>() ) );

		[Fact]
		public void AMissingPermissionsReaderStopsTheConnectionAMissingIndexerOnlyWarns()
		{
			SignIn( ExtensionAuthenticationSpecialUserType.IndexAccount );
			var status = Status();
			Assert.True( status.IndexerUserAuthenticated );
			Assert.False( status.PermissionsRetrieverAuthenticated );
			// Without the permissions reader the connection is in error and stops.
			Assert.Equal( DomainStatus.Error, status.Status );
			Assert.False( status.IsRunning );

			// Clearing drops the indexer's sign-in, so only the permissions reader remains.
			this.context.Authentications.Clear();
			SignIn( ExtensionAuthenticationSpecialUserType.PermissionsAccount );
			status = Status();
			// With only the permissions reader the connection warns but keeps running.
			Assert.Equal( DomainStatus.Warning, status.Status );
			Assert.True( status.IsRunning );

			SignIn( ExtensionAuthenticationSpecialUserType.IndexAccount );
			Assert.Equal( DomainStatus.Enabled, Status().Status );
		}
	}
}
