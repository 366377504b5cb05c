using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Host.Outlook;
using CyviRel.Host.Vaf;
using CyviRel.NewOutlook.VaultApplication.Data;
using CyviRel.NewOutlook.VaultApplication.Util;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio;
using SolviVio.AppTasks;
using Xunit;
using OutlookApplication = CyviRel.NewOutlook.VaultApplication.VaultApplication;

namespace Outlook.Tests
{
	/// <summary>
	/// The Outlook vault application as the server runs it: loaded into an in-memory vault without
	/// a licence, called by the Outlook add-in, the admin tool and the object events.
	/// </summary>
	[Collection( "Outlook application" )]
	public class OutlookApplicationTests : IDisposable
	{
		/// <summary>
		/// The client id comes back as both the client id and the audience of the created scope
		/// configuration.
		/// </summary>
		private const string EntraIdConfiguration = @"{""configurationName"":""Contoso sign-in"",""idpType"":""Entra ID"",""entraIdConfig"":{""clientId"":""11111111-2222-3333-4444-555555555555""}}";

		private readonly VafServer server;

		/// <summary>
		/// Each test gets a new in-memory vault and a freshly loaded application; Dispose unloads
		/// it.
		/// </summary>
		public OutlookApplicationTests()
		{
			var vault = VafServer.CreateVault();
			// The email properties the server defines and the application reads.
			foreach( var (id, name) in new[] { ( 112, "Conversation ID" ), ( 114, "Recipients" ), ( 115, "Internet message ID" ) } )
				vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = id, Name = name, DataType = MFDataType.MFDatatypeMultiLineText } } );
			server = new VafServer( vault );
			server.Load( HostedOutlookApplication.Create() );
		}

		public void Dispose() => server.Unload();

		private Vault Vault => server.Vault;

		private string Admin( string command, string argument = null )
		{
			// The admin node is the application's namespace, a dot, then its guid in "N" form: 32
			// hex digits without hyphens.
			var node = server.Application.GetType().Namespace + "." + SolviVio.Common.ApplicationDefinition.Guid.ToString( "N" );
			// The request is a JSON array; a null argument is left out rather than sent as null.
			var parts = new[] { "AdminConfigurationRequest", node, command }.Concat( argument == null ? new string[ 0 ] : new[] { argument } );
			return Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( server.Application.GetVaultExtensionMethodEventHandlerProxyName(), JsonConvert.SerializeObject( parts ) );
		}

		private string OutlookScope() =>
			Vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFSystemAdminConfiguration, NamedValueStorageHelper.FederatedAuthenticationSettingsNamespace )[ "*:Windows:Outlook" ] as string;

		private JArray AddInSettings() => JArray.Parse( (string)Vault.NamedValueStorageOperations
			.GetNamedValues( MFNamedValueType.MFSystemAdminConfiguration, NamedValueStorageHelper.AddInSettingsNamespace )[ NamedValueStorageHelper.AddInSettingsName ] );

		[Fact]
		public void Install_WritesTheAddInSettingsOfTheOutlookAddIn_AndUninstallRemovesThem()
		{
			// Installing writes exactly one add-in setting, with the Outlook CORS address in both
			// fields.
			var setting = AddInSettings().Single();
			Assert.Equal( AvsHelper.OutlookCorsUrl, (string)setting[ "CrossOriginAccess" ] );
			Assert.Equal( AvsHelper.OutlookCorsUrl, (string)setting[ "AllowedCrossFrameSites" ] );

			server.Application.Uninstall( Vault );

			Assert.Empty( AddInSettings() );
		}

		[Fact]
		public void AddInSettingsCommand_WritesTheAddInSettingsOfTheOutlookAddInAgain()
		{
			// Removing first makes the command's write observable.
			AvsHelper.RemoveAddInSettings( Vault.NamedValueStorageOperations );
			Assert.Empty( AddInSettings() );

			Admin( "cmdAddAvsAddInSettings" );

			var setting = AddInSettings().Single();
			Assert.Equal( AvsHelper.OutlookCorsUrl, (string)setting[ "CrossOriginAccess" ] );
			Assert.Equal( AvsHelper.OutlookCorsUrl, (string)setting[ "AllowedCrossFrameSites" ] );
		}

		[Fact]
		public void WithoutLicence_TheRequestsOfTheOutlookAddInAreRefused()
		{
			// The in-memory vault lacks licence feature 1024, so the application runs unlicensed.
			Assert.Equal( 0u, Vault.DoesLicenseHaveFeature( 1024 ) );
			// Every add-in method is refused on the licence, whatever its input.
			foreach( var (method, input) in new[] {
				( "get_client_configurations", "" ),
				( "get_folder_rules", @"{""UserId"":""user-1""}" ),
				( "create_folder_rule", @"{}" ),
				( "delete_folder_rule", @"{""RuleId"":""5f1c3a4e-0b7d-4c2e-9a8f-1d2e3f4a5b6c""}" ),
				( "start_conversation_saving", @"{""UserId"":""user-1"",""ConversationGuid"":""c1""}" ) } )
			{
				var e = Assert.ThrowsAny<Exception>( () => Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( method, input ) );
				Assert.Contains( "The license is invalid.", e.Message );
			}
		}

		[Fact]
		public void SignInCommand_WritesTheEntraIdConfigurationIntoTheOutlookScope_AndRemoveCommandDeletesTheScope()
		{
			Admin( "SaveConfiguration", @"{""tenantId"":""contoso-tenant"",""federatedAuthenticationConfigurations"":[" + EntraIdConfiguration + "]}" );

			Admin( "cmdCreateFederatedAuthenticationScopeConfigurations" );

			var configuration = JObject.Parse( OutlookScope() )[ "Configurations" ].Single();
			Assert.Equal( "Contoso sign-in", (string)configuration[ "Name" ] );
			Assert.Equal( "11111111-2222-3333-4444-555555555555", (string)configuration[ "Settings" ][ "Client" ][ "ClientID" ] );
			// The token endpoint is built from the saved tenant id.
			Assert.Equal( "https://login.microsoftonline.com/contoso-tenant/oauth2/v2.0/token", (string)configuration[ "Settings" ][ "Client" ][ "TokenEndpoint" ] );
			Assert.Equal( "11111111-2222-3333-4444-555555555555", (string)configuration[ "Settings" ][ "Server" ][ "Audience" ] );

			Admin( "cmdRemoveOutlookScope" );

			// Removing the scope leaves no string under its key.
			Assert.Null( OutlookScope() );
		}

		[Fact]
		public void Dashboard_ShowsASignInRemovedFromTheConfigurationButLeftInTheScopeAsStale()
		{
			Admin( "SaveConfiguration", @"{""tenantId"":""contoso-tenant"",""federatedAuthenticationConfigurations"":[" + EntraIdConfiguration + "]}" );
			Admin( "cmdCreateFederatedAuthenticationScopeConfigurations" );
			Assert.Contains( "The configuration is in sync with the Outlook scope.", Admin( "GetDashboard" ) );

			// Saving an empty list does not touch the scope, so the old sign-in stays there.
			Admin( "SaveConfiguration", @"{""tenantId"":""contoso-tenant"",""federatedAuthenticationConfigurations"":[]}" );

			var dashboard = Admin( "GetDashboard" );
			Assert.Contains( "Contoso sign-in", dashboard );
			Assert.Contains( "The configuration was removed from this application but is still in the Outlook scope.", dashboard );
			Assert.DoesNotContain( "The configuration is in sync with the Outlook scope.", dashboard );
		}

		[Fact]
		public void Validation_ReportsAConfigurationWithoutTenant()
		{
			// A tenant id of only whitespace counts as invalid.
			Admin( "SaveConfiguration", @"{""tenantId"":"" ""}" );
			Assert.Contains( "Tenant id is invalid.", Admin( "Validate" ) );

			Admin( "SaveConfiguration", @"{""tenantId"":""contoso-tenant""}" );
			Assert.DoesNotContain( "Tenant id is invalid.", Admin( "Validate" ) );
		}

		[Fact]
		public void SavedEmail_GetsItsConversationIdFromTheConversationIndex_AndItsInternalRecipientsQueuedForTagging()
		{
			Admin( "SaveConfiguration", @"{""tenantId"":""contoso-tenant"",""organizationEmailHosts"":[""contoso.example""]}" );
			var conversation = Guid.NewGuid();
			// The index is base64 of 6 leading bytes followed by the 16 bytes of the conversation
			// GUID, 22 bytes in all. The GUID is read back after the first 6.
			var index = Convert.ToBase64String( new byte[] { 1, 2, 3, 4, 5, 6 }.Concat( conversation.ToByteArray() ).ToArray() );

			// Only recipients on the configured organization host are queued. The external address
			// and the entry that is no address are dropped.
			var saved = CreateEmail( "<m1@contoso.example>", index, "anna@contoso.example;bob@fabrikam.example;not an address" );

			var properties = Vault.ObjectPropertyOperations.GetProperties( saved.ObjVer );
			// The saved index is replaced by the GUID string.
			Assert.Equal( conversation.ToString(), properties.SearchForProperty( 112 ).Value.DisplayValue );
			var task = ( (OutlookApplication)server.Application )
				.FindTasks( OutlookApplication.ResolveGroupsAsRecipientQueueId, OutlookApplication.ResolveGroupsAsRecipientTask, MFTaskState.MFTaskStateWaiting )
				.Single();
			var tagging = task.Cast<GenericTaskDirective<CategoryTaggingInfo>>().Directive.Item1;
			Assert.Equal( new[] { "anna@contoso.example" }, tagging.Mailboxes );
			Assert.Equal( "<m1@contoso.example>", tagging.InternetMessageId );
			Assert.Equal( saved.ObjVer.ID, tagging.ObjId );
		}

		[Fact]
		public void SavedEmail_WithAConversationIndexThatIsNoIndex_LosesTheConversationId()
		{
			var saved = CreateEmail( "<m2@contoso.example>", "not an index", null );

			// -1 means property 112 is gone from the object.
			Assert.Equal( -1, Vault.ObjectPropertyOperations.GetProperties( saved.ObjVer ).IndexOf( 112 ) );
		}

		[Fact]
		public void GraphWebhook_EchoesTheValidationToken_AndWithoutLicenceQueuesNoNotification()
		{
			// The token is returned URL-decoded: "%3A" becomes ':' and '+' becomes a space.
			Assert.Equal( "Validation: Testing client", CallWebhook( "new_message_notification", "/webhook/new_message_notification?validationToken=Validation%3A+Testing+client", "" ) );

			var answer = CallWebhook( "new_message_notification", "/webhook/new_message_notification",
				@"{""value"":[{""subscriptionId"":""5f1c3a4e-0b7d-4c2e-9a8f-1d2e3f4a5b6c"",""clientState"":""secret"",""resource"":""Users/user-1/Messages/m1""}]}" );

			// Without a licence the notification gets no answer and queues no task.
			Assert.Null( answer );
			Assert.Empty( ( (OutlookApplication)server.Application ).FindTasks( OutlookApplication.MessageNotificationsQueueId, OutlookApplication.MessageNotificationsTaskType, MFTaskState.MFTaskStateWaiting ) );
		}

		private string CallWebhook( string name, string query, string body )
		{
			var env = server.NewEnvironment( MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod );
			env.VaultExtensionMethodName = name;
			env.InputQueryString = query;
			env.InputBytes = System.Text.Encoding.UTF8.GetBytes( body );
			var output = server.Application.ExecuteAnonymousVaultExtensionMethod( env ).VaultAnonymousExtensionMethodOutput;
			return output?.OutputBytesValue == null ? null : System.Text.Encoding.UTF8.GetString( output.OutputBytesValue );
		}

		private ObjectVersionAndProperties CreateEmail( string internetMessageId, string conversationIndex, string recipients )
		{
			var values = new PropertyValues();
			foreach( var (id, text) in new[] { ( 0, "Email" ), ( 115, internetMessageId ), ( 112, conversationIndex ), ( 114, recipients ) } )
			{
				// A null value leaves the property off the object entirely.
				if( text == null )
					continue;
				var value = new PropertyValue { PropertyDef = id };
				// Property 0 is the name or title and takes plain text.
				value.Value.SetValue( id == 0 ? MFDataType.MFDatatypeText : MFDataType.MFDatatypeMultiLineText, text );
				values.Add( -1, value );
			}
			// No files are passed, so the new document is not a single-file one.
			return Vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, values, null, false, true );
		}
	}
}
