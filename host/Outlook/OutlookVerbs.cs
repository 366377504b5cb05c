using System;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.Host.Vaf;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio;
using SolviVio.Common;

namespace CyviRel.Host.Outlook
{
	/// <summary>
	/// The Outlook vault application (040): the server loads it as it loads any application of the
	/// framework (install, initialize, start operations), the Outlook add-in calls its vault
	/// extension methods, and the admin tool asks for its dashboard and runs its commands.
	/// </summary>
	/// <remarks>
	/// The application runs in an application domain of its own, based in Outlook/ beside the
	/// program: its Microsoft Graph client has the same name as the older client's stand-in that
	/// other areas load from beside the program, and one domain binds that name to one of them.
	/// </remarks>
	static class OutlookVerbs
	{
		/// <summary>
		/// The proxy is made on first use and kept, so every later verb reaches the same domain and
		/// the same loaded application.
		/// </summary>
		private static OutlookServer server;

		private static OutlookServer Server
		{
			get
			{
				if( server == null )
				{
					var domain = AppDomain.CreateDomain( "Outlook", null, new AppDomainSetup
					{
						ApplicationBase = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Outlook" )
					} );
					// OutlookServer is a MarshalByRefObject, so this returns a proxy and every
					// call below crosses into the Outlook domain; only strings are passed across.
					server = (OutlookServer)domain.CreateInstanceAndUnwrap( typeof( OutlookServer ).Assembly.GetName().Name, typeof( OutlookServer ).FullName );
				}
				return server;
			}
		}

		[Verb( "outlook-load", "load the Outlook vault application into a new vault: install, initialize, start operations" )]
		static void Load( string[] args ) => Server.Load();

		[Verb( "outlook-method", "call a vault extension method of the application as the Outlook add-in does: NAME [input JSON]" )]
		static void Method( string[] args ) => Server.Method( args[ 0 ], Program.Rest.Substring( args[ 0 ].Length ).Trim() );

		[Verb( "outlook-admin", "send an admin request to the application's configuration domain: COMMAND [ARGUMENT], e.g. GetDashboardContent, GetCommands, SaveConfiguration {json}" )]
		static void Admin( string[] args ) => Server.Admin( args[ 0 ], Program.Rest.Substring( args[ 0 ].Length ).Trim() );

		[Verb( "outlook-webhook", "call an anonymous extension method as Microsoft Graph calls the webhook: NAME QUERY-STRING [BODY]" )]
		static void Webhook( string[] args )
		{
			// The query string is optional; without it the query is empty.
			var query = args.Length > 1 ? args[ 1 ] : "";
			// The body is whatever follows the first occurrence of the query after the name. With
			// Rest "notify a=1 {}", the query "a=1" is found at 7 and the body starts at 7 + 3 =
			// 10. An empty query is found at the name's length, so the body is everything after
			// the name.
			var body = Program.Rest.Substring( Program.Rest.IndexOf( query, args[ 0 ].Length, StringComparison.Ordinal ) + query.Length ).Trim();
			Server.Webhook( args[ 0 ], query, body );
		}

		[Verb( "outlook-email", "save an email document as the server does when a mail is saved: INTERNET-MESSAGE-ID CONVERSATION-INDEX [RECIPIENTS;...] (fires the application's event handler)" )]
		static void Email( string[] args ) => Server.Email( args[ 0 ], args[ 1 ], args.Length > 2 ? args[ 2 ] : null );

		[Verb( "outlook-tasks", "process the application's queued tasks and print how they ended" )]
		static void Tasks( string[] args ) => Server.Tasks();

		[Verb( "outlook-settings", "print the server settings the application keeps: add-in settings and federated authentication scopes" )]
		static void Settings( string[] args ) => Server.Settings();

		[Verb( "outlook-unload", "uninitialize the application" )]
		static void Unload( string[] args ) => Server.Unload();
	}

	/// <summary>
	/// The server's part towards the Outlook application, inside the application's domain.
	/// </summary>
	public class OutlookServer : MarshalByRefObject
	{
		private VafServer server;

		public void Load()
		{
			// The definition is read from appdef.xml in this domain's base folder, that is
			// Outlook/.
			ApplicationDefinition.LoadFromAppDef( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "appdef.xml" ) );
			var vault = VafServer.CreateVault();
			// The server's email properties the application writes and reads: conversation,
			// recipients, internet message id.
			foreach( var (id, name) in new[] { ( 112, "Conversation ID" ), ( 114, "Recipients" ), ( 115, "Internet message ID" ) } )
				vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = id, Name = name, DataType = MFDataType.MFDatatypeMultiLineText } } );
			// The email properties are added before the vault is handed to VafServer. Email writes
			// the same ids 112, 114 and 115, so the two lists must stay in step.
			server = new VafServer( vault );
			server.Load( HostedOutlookApplication.Create() );
			Console.WriteLine( $"loaded {ApplicationDefinition.Name}: status {server.Application.ApplicationRunningStatus}" );
			Console.WriteLine( $"  licence answer for the Outlook feature: {vault.DoesLicenseHaveFeature( 1024 )}" );
			// Only vault extension method handlers are counted; anonymous ones, which
			// outlook-webhook calls, are left out.
			var methods = vault.ManagementOperations.GetEventHandlers().Cast<MFilesAPI.EventHandler>()
				.Where( h => h.EventType == MFEventHandlerType.MFEventHandlerVaultExtensionMethod ).Select( h => h.Description ).ToList();
			Console.WriteLine( $"  {methods.Count} vault extension methods: {string.Join( ", ", methods )}" );
		}

		public void Method( string name, string input ) => Print( () => server.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( name, input ) );

		public void Admin( string command, string argument )
		{
			// The request is a JSON array: the marker, the application's namespace joined to its
			// GUID as 32 hex digits without hyphens, the command and then the argument if one was
			// given. "GetCommands" alone gives three strings, and "SaveConfiguration {json}" gives
			// four.
			var parts = new[] { "AdminConfigurationRequest", server.Application.GetType().Namespace + "." + ApplicationDefinition.Guid.ToString( "N" ), command }
				.Concat( argument.Length > 0 ? new[] { argument } : new string[ 0 ] ).ToArray();
			var proxy = server.Application.GetVaultExtensionMethodEventHandlerProxyName();
			Print( () => server.Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( proxy, JsonConvert.SerializeObject( parts ) ) );
		}

		public void Webhook( string name, string query, string body )
		{
			// The anonymous method is run on the application directly, with an environment built
			// the way the server builds one.
			var env = server.NewEnvironment( MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod );
			env.VaultExtensionMethodName = name;
			env.InputQueryString = query;
			env.InputBytes = Encoding.UTF8.GetBytes( body );
			var output = server.Application.ExecuteAnonymousVaultExtensionMethod( env ).VaultAnonymousExtensionMethodOutput;
			// A missing output and an output with no bytes both print as "(empty answer)".
			Console.WriteLine( output?.OutputBytesValue == null ? "(empty answer)" : Encoding.UTF8.GetString( output.OutputBytesValue ) );
			PrintTasks( CyviRel.NewOutlook.VaultApplication.VaultApplication.MessageNotificationsQueueId, CyviRel.NewOutlook.VaultApplication.VaultApplication.MessageNotificationsTaskType );
		}

		public void Email( string internetMessageId, string conversationIndex, string recipients )
		{
			var values = new PropertyValues();
			// Property 0, the name or title, is set as plain text and the others as multi-line
			// text. A null recipients entry is skipped, so the object then has no property 114.
			foreach( var (id, text) in new[] { ( 0, "Email " + internetMessageId ), ( 115, internetMessageId ), ( 112, conversationIndex ), ( 114, recipients ) } )
			{
				if( text == null )
					continue;
				var value = new PropertyValue { PropertyDef = id };
				value.Value.SetValue( id == 0 ? MFDataType.MFDatatypeText : MFDataType.MFDatatypeMultiLineText, text );
				values.Add( -1, value );
			}
			// The document is created with no files, not as a single-file document, and checked in
			// at once.
			var saved = server.Vault.ObjectOperations.CreateNewObjectEx( (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, values, null, false, true );
			var properties = server.Vault.ObjectPropertyOperations.GetProperties( saved.ObjVer );
			Console.WriteLine( $"object {saved.ObjVer.Type}-{saved.ObjVer.ID}" );
			// The values are read back after the save, so they show what the application left; a
			// property it does not hold prints "(none)".
			foreach( var id in new[] { 115, 112, 114 } )
				Console.WriteLine( $"  {server.Vault.PropertyDefOperations.GetPropertyDef( id ).Name}: {( properties.IndexOf( id ) < 0 ? "(none)" : properties.SearchForProperty( id ).Value.DisplayValue )}" );
			PrintTasks( CyviRel.NewOutlook.VaultApplication.VaultApplication.ResolveGroupsAsRecipientQueueId, CyviRel.NewOutlook.VaultApplication.VaultApplication.ResolveGroupsAsRecipientTask );
		}

		public void Tasks()
		{
			var application = (CyviRel.NewOutlook.VaultApplication.VaultApplication)server.Application;
			var kinds = new[] {
				( CyviRel.NewOutlook.VaultApplication.VaultApplication.ResolveGroupsAsRecipientQueueId, CyviRel.NewOutlook.VaultApplication.VaultApplication.ResolveGroupsAsRecipientTask ),
				( CyviRel.NewOutlook.VaultApplication.VaultApplication.CategoryTaggingQueueId, CyviRel.NewOutlook.VaultApplication.VaultApplication.UpdateEmailCategoryTagTaskType ) };
			// The waiting task ids are recorded before polling, so only tasks this run processes
			// are reported and tasks that ended earlier are left out.
			var waiting = kinds.SelectMany( k => application.FindTasks( k.Item1, k.Item2, MFTaskState.MFTaskStateWaiting ) ).Select( t => t.TaskId ).ToList();
			var manager = server.Application.TaskManager;
			manager.Poll( true );
			// Each queue gets up to 10 seconds to empty. Tasks still running after that are not
			// printed, because only completed or failed ones are listed.
			foreach( var queue in manager.GetQueues() )
				System.Threading.SpinWait.SpinUntil( () => queue.GetActiveTaskIds().Length == 0, TimeSpan.FromSeconds( 10 ) );
			foreach( var task in kinds.SelectMany( k => application.FindTasks( k.Item1, k.Item2, MFTaskState.MFTaskStateCompleted, MFTaskState.MFTaskStateFailed ) ).Where( t => waiting.Contains( t.TaskId ) ) )
				Console.WriteLine( $"  {task.TaskType}: {task.State} {( task.Status == null ? null : (string)Newtonsoft.Json.Linq.JObject.FromObject( task.Status )[ "ErrorMessage" ] )}" );
		}

		private void PrintTasks( string queueId, string taskType )
		{
			var tasks = ( (CyviRel.NewOutlook.VaultApplication.VaultApplication)server.Application ).FindTasks( queueId, taskType, MFTaskState.MFTaskStateWaiting );
			Console.WriteLine( $"  {tasks.Count} task(s) waiting in {queueId}" );
			foreach( var task in tasks )
				Console.WriteLine( $"    {task.ToJson()}" );
		}

		public void Settings()
		{
			foreach( var ns in new[] { CyviRel.NewOutlook.VaultApplication.Util.NamedValueStorageHelper.AddInSettingsNamespace,
				CyviRel.NewOutlook.VaultApplication.Util.NamedValueStorageHelper.FederatedAuthenticationSettingsNamespace } )
			{
				var values = server.Vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFSystemAdminConfiguration, ns );
				Console.WriteLine( $"{ns}: {values.Count} value(s)" );
				foreach( string name in values.Names )
					Console.WriteLine( $"  {name}: {values[ name ]}" );
			}
		}

		public void Unload()
		{
			server.Unload();
			Console.WriteLine( "uninitialized" );
		}

		/// <summary>
		/// Any exception is turned into a "refused:" line, so a rejected call ends the verb without
		/// ending the program.
		/// </summary>
		private static void Print( Func<string> call )
		{
			try
			{
				Console.WriteLine( call() );
			}
			catch( Exception e )
			{
				Console.WriteLine( $"refused: {e.Message}" );
			}
		}
	}
}
