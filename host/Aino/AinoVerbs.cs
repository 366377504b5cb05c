using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyviRel.Aino;
using CyviRel.Aino.Chat;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;
using CyviRel.ServerBackends.Llm.Client.Chat;
using MFilesAPI;
using VaultConversationOperations = CyviRel.Aino.Helpers.VaultConversationOperations;

namespace CyviRel.Host.Aino
{
	/// <summary>
	/// AI assistant (005): the server loads the licensed assistant application; its jobs (a chat
	/// turn with the vault search tool, the chat history) run only when the application started
	/// under a licence in force, and are refused otherwise.
	/// </summary>
	static class AinoVerbs
	{
		static Vault vault = HostVault.Create( "Assistant Vault" );

		static AinoVaultApplication application;

		[Verb( "aino-load", "load and initialize the AI assistant application: [licence code]" )]
		static void Load( string[] args )
		{
			application = new AinoVaultApplication();
			var root = Path.Combine( Path.GetTempPath(), "cyvirel-host-apps", Guid.NewGuid().ToString( "N" ) );
			var context = new HostApplicationContext( vault, new Guid( "5a1b0c2d-3e4f-4a5b-8c6d-7e8f9a0b1c2d" ), "AI assistant", args.Length > 0 ? args[ 0 ] : null, root );
			application.Initialize( new HostOperationContext( vault ), context );
			Console.WriteLine( "licence status: " + application.GetApplicationLicenseStatus() );
			Console.WriteLine( Started ? "started" : "refused: the application is not licensed, so it started no services" );
		}

		static bool Started => application?.LlmClient != null;

		/// <summary>A job of the application runs only if it started; otherwise the host says why not.</summary>
		static bool Refused( string job )
		{
			if( Started )
				return false;
			Console.WriteLine( $"{job} refused: the AI assistant is not licensed (licence status {application?.GetApplicationLicenseStatus().ToString() ?? "not loaded"})" );
			return true;
		}

		[Verb( "aino-chat", "ask the assistant in a chat turn with the vault search tool: QUESTION" )]
		static void Chat( string[] args )
		{
			if( Refused( "chat" ) )
				return;
			var tool = new SearchTool( application.LlmClient, new ChatTurnContext(), vault, vault, 10 );
			var request = new ChatRequest
			{
				Messages = new List<ChatMessage> { new ChatMessage { Role = ChatRole.User, Content = Program.Rest } },
				Tools = new List<ChatToolDefinition> { tool.Definition }
			};
			var response = application.LlmClient.ChatAsync( request, new[] { tool }, CancellationToken.None ).GetAwaiter().GetResult();
			foreach( var message in response.Messages ?? new List<ChatMessage>() )
				Console.WriteLine( $"{message.Role}: {message.Content}" );
		}

		[Verb( "aino-history", "start a conversation with a title and list the chat history: TITLE" )]
		static void History( string[] args )
		{
			if( Refused( "chat history" ) )
				return;
			VaultConversationOperations.UpsertConversation( vault, new ConversationData { Title = Program.Rest } );
			foreach( var conversation in VaultConversationOperations.GetConversationHistory( vault, 0, out var more ) )
				Console.WriteLine( $"{conversation.Id}: {conversation.Title}" );
		}

		[Verb( "aino-call", "call a vault extension method of the assistant as its client does: METHOD [JSON input with the arguments \"0\", \"1\", ...]" )]
		static void Call( string[] args )
		{
			// The server hands the client's call to the application's service that takes extension
			// methods; an application that did not start has none.
			var method = args.Length > 0 ? args[ 0 ] : "";
			var target = application?.Services?.OfType<IExtensionMethodTarget>().FirstOrDefault();
			if( target == null )
			{
				Refused( method );
				return;
			}
			var operation = new HostOperationContext( vault );
			if( !target.CheckExtensionMethodAccess( operation, "", method ) )
			{
				Console.WriteLine( method + " refused: access denied" );
				return;
			}
			Console.WriteLine( target.ExecuteExtensionMethod( operation, "", method, Program.Rest.Substring( method.Length ).Trim() ) );
		}
	}
}
