extern alias graphv4;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Azure.Core;
using CyviRel.Host.Outlook;
using CyviRel.Host.Vaf;
using CyviRel.NewOutlook.VaultApplication.Data;
using CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving;
using CyviRel.NewOutlook.VaultApplication.Util;
using MFilesAPI;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio.AppTasks;
using Xunit;
using ExchangeOnline = graphv4::GraphMailStandIn.ExchangeOnline;
using ExchangeOnlineHandler = graphv4::GraphMailStandIn.ExchangeOnlineHandler;
using Mailbox = graphv4::GraphMailStandIn.Mailbox;
using AzureADDirectory = graphv4::Microsoft.Graph.AzureADDirectory;
using DirectoryUser = graphv4::Microsoft.Graph.User;
using DirectoryGroup = graphv4::Microsoft.Graph.Group;
using JsonPropertyValue = CyviRel.NewOutlook.VaultApplication.JsonTypes.PropertyValue;
using OutlookApplication = CyviRel.NewOutlook.VaultApplication.VaultApplication;

namespace Outlook.Tests
{
	/// <summary>
	/// The Outlook application's task processors, begun behind its licence check: the application is
	/// loaded as the server loads it, its Graph client reaches the in-memory Exchange Online and
	/// directory, and each task is queued and processed as the server's task queue does.
	/// </summary>
	[Collection( "Outlook application" )]
	public class TaskProcessorTests : IDisposable
	{
		private readonly VafServer server;
		/// <summary>
		/// The mailbox store and directory outlive each test, so every test gets its own user and
		/// so its own mailbox.
		/// </summary>
		private readonly string user = "user" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) + "@contoso.example";
		private readonly Mailbox mailbox;
		private readonly int emailClass;
		private readonly GraphServiceClient graph;

		public TaskProcessorTests()
		{
			var vault = VafServer.CreateVault();
			// The saved email is read back through these fixed IDs: 115 to find it by internet
			// message ID, and 114 for its recipients.
			foreach( var (id, name) in new[] { ( 112, "Conversation ID" ), ( 114, "Recipients" ), ( 115, "Internet message ID" ) } )
				vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = id, Name = name, DataType = MFDataType.MFDatatypeMultiLineText } } );
			// The server's built-in properties the saved emails carry.
			foreach( var (id, name, type) in new[] { ( 22, "Single file", MFDataType.MFDatatypeBoolean ), ( 23, "Last modified by", MFDataType.MFDatatypeLookup ), ( 25, "Created by", MFDataType.MFDatatypeLookup ) } )
				vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = id, Name = name, DataType = type, BasedOnValueList = type == MFDataType.MFDatatypeLookup, ValueList = 16, Predefined = true } } );
			// Name property 0 is the title, which the saving tests check as "yyyyMMdd subject".
			emailClass = vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = "Email", ObjectType = 0, NamePropertyDef = 0 } ).ID;
			server = new VafServer( vault );
			server.Load( HostedOutlookApplication.Create() );
			// Only contoso.example is an organization host. This is why the group test keeps the
			// contoso member and drops the fabrikam one.
			Admin( "SaveConfiguration", @"{""tenantId"":""contoso-tenant"",""organizationEmailHosts"":[""contoso.example""]}" );
			// The application's Graph client as its client factory makes it, with the Graph middleware the
			// factory sets up; only the final handler differs: the in-memory Graph instead of the Windows one.
			graph = new GraphServiceClient( GraphClientFactory.Create( finalHandler: new ExchangeOnlineHandler() ),
				DelegatedTokenCredential.Create( ( context, cancel ) => new AccessToken( "app-token", DateTimeOffset.UtcNow.AddHours( 1 ) ) ), new[] { "https://graph.microsoft.com/.default" } );
			// This replaces the private "graphClient" field after Load. A rename of that field
			// makes GetField return null, and this line then throws.
			typeof( OutlookApplication ).GetField( "graphClient", BindingFlags.NonPublic | BindingFlags.Instance ).SetValue( server.Application, graph );
			mailbox = ExchangeOnline.AddMailbox( user );
		}

		/// <summary>
		/// xUnit makes a new instance per test, so each test loads and unloads its own server and
		/// vault.
		/// </summary>
		public void Dispose() => server.Unload();

		private Vault Vault => server.Vault;

		private OutlookApplication Application => (OutlookApplication)server.Application;

		[Fact]
		public void MessageSaving_SavesTheMessageOfAFolderRuleAsAnEmailDocument()
		{
			var mail = Mail( "m1@contoso.example", "Quarterly report" );
			// With SaveAttachments on, this attachment becomes the document's second file, titled
			// "angebot-7" with extension "pdf".
			mail.Body = new MimeKit.BodyBuilder { TextBody = "See the offer.", Attachments = { { "angebot-7.pdf", System.Text.Encoding.ASCII.GetBytes( "%PDF-1.4 offer 7" ) } } }.ToMessageBody();
			var message = mailbox.Deliver( "Inbox", mail );
			var ruleId = Guid.NewGuid().ToString();
			// The session's user ID is stored because a stored rule refuses user 0.
			NamedValueStorageHelper.AddNewFolderRule( new StoredRuleDefinition( new JsonPropertyValue[ 0 ], emailClass, true, Guid.NewGuid().ToString(), Vault.SessionInfo.UserID ),
				ruleId, user, Vault.NamedValueStorageOperations );

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.MessageSavingQueueId, OutlookApplication.MessageSavingTaskType,
				new GenericTaskDirective<NewMessage>( new NewMessage { MessageId = message.Id, UserId = user, RuleId = ruleId } ) ) );

			var saved = SavedEmail( "<m1@contoso.example>" );
			// The title is the receive date as yyyyMMdd, a space, then the subject.
			Assert.Equal( $"{message.Received:yyyyMMdd} Quarterly report", saved.Properties.SearchForProperty( 0 ).Value.DisplayValue );
			Assert.Equal( emailClass, saved.Properties.SearchForProperty( 100 ).Value.GetLookupID() );
			Assert.Equal( "anna@contoso.example", saved.Properties.SearchForProperty( 114 ).Value.DisplayValue );
			// M-Files collections are 1-based. File 1 is the .eml and the attachments follow it.
			Assert.Equal( "eml", saved.VersionData.Files[ 1 ].Extension );
			Assert.Equal( ( "angebot-7", "pdf" ), ( saved.VersionData.Files[ 2 ].Title, saved.VersionData.Files[ 2 ].Extension ) );
			var path = System.IO.Path.GetTempFileName();
			Vault.ObjectFileOperations.DownloadFile( saved.VersionData.Files[ 2 ].ID, saved.VersionData.Files[ 2 ].Version, path );
			Assert.Equal( "%PDF-1.4 offer 7", System.IO.File.ReadAllText( path ) );
		}

		[Fact]
		public void MessageNotifications_QueueTheSavingOfTheMessagesOfKnownSubscriptionsWithTheirSecret()
		{
			var subscriptionId = Guid.NewGuid().ToString();
			var stored = Subscribe( subscriptionId, "secret" );
			// Only the notification whose ClientState matches the stored secret is queued, so the
			// "guessed" one yields nothing.
			var notifications = new List<CustomMessageNotification>
			{
				new CustomMessageNotification { SubscriptionId = subscriptionId, ClientState = "secret", Resource = $"Users/{user}/Messages/AAMk1" },
				new CustomMessageNotification { SubscriptionId = subscriptionId, ClientState = "guessed", Resource = $"Users/{user}/Messages/AAMk2" }
			};

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.MessageNotificationsQueueId, OutlookApplication.MessageNotificationsTaskType,
				new GenericTaskDirective<List<CustomMessageNotification>>( notifications ) ) );

			var queued = Queued<NewMessage>( OutlookApplication.MessageSavingQueueId, OutlookApplication.MessageSavingTaskType ).Single();
			// The rule ID comes from the stored subscription, not from the notification.
			Assert.Equal( ( "AAMk1", user, stored.RuleId ), ( queued.MessageId, queued.UserId, queued.RuleId ) );
		}

		[Fact]
		public void LifeCycleNotifications_QueueTheHandlingOfThoseOfKnownSubscriptionsWithTheirSecret()
		{
			var subscriptionId = Guid.NewGuid().ToString();
			Subscribe( subscriptionId, "secret" );
			// The third one has the right secret but an unknown subscription. The second has a
			// known subscription but the wrong secret. Neither is queued.
			var notifications = new List<CustomLifeCycleNotification>
			{
				new CustomLifeCycleNotification { SubscriptionId = subscriptionId, ClientState = "secret", Resource = $"Users/{user}/Messages", LifecycleEvent = LifecycleEventType.Missed },
				new CustomLifeCycleNotification { SubscriptionId = subscriptionId, ClientState = "guessed", Resource = $"Users/{user}/Messages", LifecycleEvent = LifecycleEventType.Missed },
				new CustomLifeCycleNotification { SubscriptionId = Guid.NewGuid().ToString(), ClientState = "secret", Resource = $"Users/{user}/Messages", LifecycleEvent = LifecycleEventType.Missed }
			};

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.LifeCycleNotificationsQueueId, OutlookApplication.LifeCycleNotificationsTaskType,
				new GenericTaskDirective<List<CustomLifeCycleNotification>>( notifications ) ) );

			var queued = Queued<TaskProcessorNotification>( OutlookApplication.NotificationHandlingQueueId, OutlookApplication.NotificationHandlingTaskType ).Single();
			Assert.Equal( ( subscriptionId, user ), ( queued.CustomLifeCycleNotification.SubscriptionId, queued.NamedValueStorageSubscription.UserId ) );
		}

		[Fact]
		public void LifeCycleNotificationHandling_RenewsASubscriptionThatNeedsReauthorization()
		{
			var subscription = graph.Subscriptions.PostAsync( new Subscription { ChangeType = "created", Resource = $"/users/{user}/mailFolders/inbox/messages",
				NotificationUrl = "https://vault.example/webhook/new_message_notification", ExpirationDateTime = DateTimeOffset.UtcNow.AddMinutes( 10 ), ClientState = "secret" } ).Result;
			var notification = new TaskProcessorNotification
			{
				CustomLifeCycleNotification = new CustomLifeCycleNotification { SubscriptionId = subscription.Id, ClientState = "secret", Resource = subscription.Resource, LifecycleEvent = LifecycleEventType.ReauthorizationRequired },
				NamedValueStorageSubscription = Subscribe( subscription.Id, "secret" )
			};

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.NotificationHandlingQueueId, OutlookApplication.NotificationHandlingTaskType,
				new GenericTaskDirective<TaskProcessorNotification>( notification ) ) );

			Assert.True( ExchangeOnline.Subscription( subscription.Id ).ExpirationDateTime > DateTimeOffset.UtcNow.AddDays( 2 ) );
		}

		[Fact]
		public void SubscriptionValidation_RecreatesASubscriptionThatIsGoneWithANewSecret_AndKeepsOneThatLives()
		{
			var living = graph.Subscriptions.PostAsync( new Subscription { ChangeType = "created", Resource = $"/users/{user}/mailFolders/inbox/messages",
				NotificationUrl = "https://vault.example/webhook/new_message_notification", ExpirationDateTime = DateTimeOffset.UtcNow.AddMinutes( 10 ), ClientState = "secret" } ).Result;
			Subscribe( living.Id, "secret" );
			var gone = Guid.NewGuid().ToString();
			// This subscription exists only in storage and was never posted to Exchange Online, so
			// validation finds it gone.
			var folder = Subscribe( gone, "old secret" ).FolderId;

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.SubscriptionValidationQueueId, OutlookApplication.ValidateSubscriptionsTaskType ) );

			var stored = NamedValueStorageHelper.GetAllSubscriptions( Vault.NamedValueStorageOperations ).Names.Cast<string>().ToList();
			Assert.Contains( living.Id, stored );
			Assert.DoesNotContain( gone, stored );
			// After validation, the only other stored ID is the recreated one. Its resource is
			// built from the stored folder ID.
			var recreated = ExchangeOnline.Subscription( stored.Single( id => id != living.Id ) );
			Assert.Equal( $"/users/{user}/mailFolders/{folder}/messages", recreated.Resource );
			// The new secret is both stored and sent, so later notifications still match.
			Assert.Equal( NamedValueStorageHelper.GetUserSubscription( recreated.Id, user, Vault.NamedValueStorageOperations ).ClientStateSecret, recreated.ClientState );
			Assert.NotEqual( "old secret", recreated.ClientState );
		}

		[Fact]
		public void ResolveGroupsAsRecipient_QueuesTaggingForTheOrganisationsMembersOfAGroupAndThePlainAddresses()
		{
			// The directory is shared across tests, so the tag keeps these addresses unique.
			var tag = Guid.NewGuid().ToString( "N" ).Substring( 0, 8 );
			var members = new[] { "bob" + tag + "@contoso.example", "carol" + tag + "@fabrikam.example" }
				.Select( mail => new DirectoryUser { Id = Guid.NewGuid().ToString(), Mail = mail } ).ToList();
			members.ForEach( m => AzureADDirectory.Add( m ) );
			AzureADDirectory.Add( new DirectoryGroup { Id = Guid.NewGuid().ToString(), Mail = "team" + tag + "@contoso.example" }, members.Select( m => m.Id ) );
			var tagging = new CategoryTaggingInfo { InternetMessageId = "<m3@contoso.example>", Mailboxes = new[] { "team" + tag + "@contoso.example", "dora" + tag + "@contoso.example" }, ObjId = 3 };

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.ResolveGroupsAsRecipientQueueId, OutlookApplication.ResolveGroupsAsRecipientTask,
				new GenericTaskDirective<CategoryTaggingInfo>( tagging ) ) );

			var queued = Queued<CategoryTaggingInfo>( OutlookApplication.CategoryTaggingQueueId, OutlookApplication.UpdateEmailCategoryTagTaskType ).Single();
			// The group address is replaced by its members in the organization's hosts. The
			// fabrikam member is dropped and the plain address is kept. The order is not fixed, so
			// the list is sorted.
			Assert.Equal( new[] { "bob" + tag + "@contoso.example", "dora" + tag + "@contoso.example" }, queued.Mailboxes.OrderBy( m => m ) );
			Assert.Equal( ( "<m3@contoso.example>", 3 ), ( queued.InternetMessageId, queued.ObjId ) );
		}

		[Fact]
		public void UpdateEmailCategoryTag_TagsTheSavedMessageInTheMailboxWithTheCategoryAndTheObjectId()
		{
			var message = mailbox.Deliver( "Inbox", Mail( "m2@contoso.example", "Invoice" ) );
			// A second message shows that only the one with the matching internet message ID is
			// tagged.
			var other = mailbox.Deliver( "Inbox", Mail( "m9@contoso.example", "Other" ) );

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.CategoryTaggingQueueId, OutlookApplication.UpdateEmailCategoryTagTaskType,
				new GenericTaskDirective<CategoryTaggingInfo>( new CategoryTaggingInfo { InternetMessageId = "<m2@contoso.example>", Mailboxes = new[] { user }, ObjId = 7 } ) ) );

			Assert.Equal( new[] { OutlookApplication.SavedToMFilesCategory }, message.Categories );
			// The object ID is stored as its decimal string.
			Assert.Equal( "7", message.ExtendedProperties[ OutlookApplication.ObjIdExtendedPropertyIdentity ] );
			Assert.Empty( other.Categories );
		}

		[Fact]
		public void ConversationHandling_QueuesTheSavingOfEachSavedConversation()
		{
			// Storage is keyed by the bare GUID, and the queued ConversationGuid is that key. The
			// queue order is not fixed, so both sides are sorted.
			var conversations = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
			foreach( var conversation in conversations )
				NamedValueStorageHelper.AddConversationForUser( new StoredConversationRuleDefinition( new ConversationRuleDefinition { ConversationId = "AAQk" + conversation, EmailClassId = emailClass, PropertyValues = new JsonPropertyValue[ 0 ] }, Vault.SessionInfo.UserID ),
					conversation, user, Vault.NamedValueStorageOperations );

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.ConversationHandlingQueueId, OutlookApplication.ConversationHandlingTaskType ) );

			var queued = Queued<ConversationMessage>( OutlookApplication.ConversationSavingQueueId, OutlookApplication.ConversationSavingTaskType );
			Assert.Equal( conversations.OrderBy( c => c ), queued.Select( q => q.ConversationGuid ).OrderBy( c => c ) );
			Assert.All( queued, q => Assert.Equal( user, q.UserId ) );
		}

		[Fact]
		public void ConversationSaving_SavesTheSentMessagesMarkedForTheConversation_AndEndsTheConversation()
		{
			var conversation = Guid.NewGuid().ToString();
			// Both sent messages share this 22-byte Thread-Index (6 zero bytes, then 16 GUID
			// bytes). Only the first gets the conversation's marker property.
			var index = new byte[ 6 ].Concat( Guid.NewGuid().ToByteArray() ).ToArray();
			var marked = mailbox.Deliver( "Sent Items", Mail( "s1@contoso.example", "Re: Offer", index ) );
			// This is Graph's single-value extended property ID form: "String {namespace} Name
			// name".
			marked.ExtendedProperties[ $"String {{{CyviRel.NewOutlook.VaultApplication.Constants.SingleValueExtendedPropertyNamespace}}} Name {ConversationSavingHelper.BuildPropertyNameForVault( conversation )}" ] = "1";
			mailbox.Deliver( "Sent Items", Mail( "s2@contoso.example", "Re: Offer", index ) );
			NamedValueStorageHelper.AddConversationForUser( new StoredConversationRuleDefinition( new ConversationRuleDefinition { ConversationId = marked.ConversationId, EmailClassId = emailClass, PropertyValues = new JsonPropertyValue[ 0 ] }, Vault.SessionInfo.UserID ),
				conversation, user, Vault.NamedValueStorageOperations );

			Assert.Equal( MFTaskState.MFTaskStateCompleted, Process( OutlookApplication.ConversationSavingQueueId, OutlookApplication.ConversationSavingTaskType,
				new GenericTaskDirective<ConversationMessage>( new ConversationMessage { UserId = user, ConversationGuid = conversation } ) ) );

			// The conversation entry is cleared after the task completes, so this polls for up to
			// 10 seconds.
			Assert.True( SpinWait.SpinUntil( () => NamedValueStorageHelper.GetAllConversations( Vault.NamedValueStorageOperations )[ conversation ] == null, TimeSpan.FromSeconds( 10 ) ) );
			// The colon is dropped from the subject in the title: "Re: Offer" becomes "Re Offer".
			Assert.Equal( $"{marked.Received:yyyyMMdd} Re Offer", SavedEmail( "<s1@contoso.example>" ).Properties.SearchForProperty( 0 ).Value.DisplayValue );
			// The unmarked message of the same conversation is not saved.
			Assert.Null( SavedEmail( "<s2@contoso.example>" ) );
		}

		private string Admin( string command, string argument = null )
		{
			// The configuration node is the application's namespace, a dot, then its GUID as 32
			// hex digits with no dashes.
			var node = server.Application.GetType().Namespace + "." + SolviVio.Common.ApplicationDefinition.Guid.ToString( "N" );
			// The argument is appended only when given, so the request has three or four parts.
			var parts = new[] { "AdminConfigurationRequest", node, command }.Concat( argument == null ? new string[ 0 ] : new[] { argument } );
			return Vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( server.Application.GetVaultExtensionMethodEventHandlerProxyName(), JsonConvert.SerializeObject( parts ) );
		}

		/// <summary>Queues the task and processes it; its final state.</summary>
		private MFTaskState Process( string queueId, string taskType, TaskDirective directive = null )
		{
			var id = server.Application.TaskManager.AddTask( Vault, queueId, taskType, directive );
			// After 20 seconds the last state read is returned, which may still be Waiting or
			// InProgress. A hung task then fails the assert instead of blocking the test.
			server.Application.TaskManager.Poll( true );
			var state = MFTaskState.MFTaskStateWaiting;
			SpinWait.SpinUntil( () => ( state = TaskHelper.GetTask( Vault, id ).State ) == MFTaskState.MFTaskStateCompleted || state == MFTaskState.MFTaskStateFailed, TimeSpan.FromSeconds( 20 ) );
			return state;
		}

		/// <summary>
		/// Every state is searched so that tasks already processed are still found.
		/// </summary>
		private List<T> Queued<T>( string queueId, string taskType ) => Application.FindTasks( queueId, taskType,
			MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress, MFTaskState.MFTaskStateCompleted, MFTaskState.MFTaskStateFailed )
			.Select( t => t.Cast<GenericTaskDirective<T>>().Directive.Item1 ).ToList();

		private static MimeMessage Mail( string messageId, string subject, byte[] threadIndex = null )
		{
			var m = new MimeMessage { Subject = subject, MessageId = messageId };
			m.From.Add( new MailboxAddress( "Anna", "anna@contoso.example" ) );
			m.To.Add( new MailboxAddress( "Bob", "bob@fabrikam.example" ) );
			m.Body = new TextPart( "plain" ) { Text = "About " + subject };
			if( threadIndex != null )
				m.Headers.Add( "Thread-Index", Convert.ToBase64String( threadIndex ) );
			return m;
		}

		private ObjectVersionAndProperties SavedEmail( string internetMessageId )
		{
			var condition = new SearchCondition { ConditionType = MFConditionType.MFConditionTypeEqual };
			condition.Expression.DataPropertyValuePropertyDef = 115;
			condition.TypedValue.SetValue( MFDataType.MFDatatypeText, internetMessageId );
			var conditions = new SearchConditions();
			conditions.Add( -1, condition );
			var found = Vault.ObjectSearchOperations.SearchForObjectsByConditions( conditions, MFSearchFlags.MFSearchFlagNone, false );
			// The results are 1-based, so [1] is the first match.
			return found.Count == 0 ? null : Vault.ObjectOperations.GetLatestObjectVersionAndProperties( found[ 1 ].ObjVer.ObjID, true );
		}

		private NamedValueStorageSubscription Subscribe( string subscriptionId, string secret )
		{
			// The subscription watches the Inbox, so a recreated one targets the Inbox folder.
			var subscription = new NamedValueStorageSubscription { FolderId = mailbox.Folder( "Inbox" ).Id, ClientStateSecret = secret, RuleId = Guid.NewGuid().ToString(), UserId = user };
			NamedValueStorageHelper.AddSubscriptionForUser( subscription, subscriptionId, user, Vault.NamedValueStorageOperations );
			return subscription;
		}
	}
}
