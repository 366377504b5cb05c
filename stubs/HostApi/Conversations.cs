// Stands in for the conversation (chat history) part of the document server's API (namespace
// MFilesAPI): conversations and their chat turns, kept by the in-memory vault and read a page at a
// time after a given ID.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	public enum MFConversationType
	{
		MFConversationTypeUndefined = 0,
		MFConversationTypeGPTThread = 1
	}

	public enum MFFolderDefType
	{
		MFFolderDefTypeViewFolder = 1,
		MFFolderDefTypePropertyFolder = 2,
		MFFolderDefTypeTraditionalFolder = 3,
		MFFolderDefTypeSearchFolder = 4,
		MFFolderDefTypeExternalRepository = 5,
		// The shorter names the AI assistant's folder context uses.
		MFFolderDefTypeView = MFFolderDefTypeViewFolder,
		MFFolderDefTypeProperty = MFFolderDefTypePropertyFolder,
		MFFolderDefTypeTraditional = MFFolderDefTypeTraditionalFolder
	}

	public partial interface IVault
	{
		VaultConversationOperations ConversationOperations { get; }
		// Members of the vault the AI assistant reads through the interface.
		VaultObjectOperations ObjectOperations { get; }
		VaultObjectFileOperations ObjectFileOperations { get; }
		VaultPropertyDefOperations PropertyDefOperations { get; }
		VaultValueListItemOperations ValueListItemOperations { get; }
		int CurrentLoggedInUserID { get; }
		VaultViewOperations ViewOperations { get; }
		VaultObjectSearchOperations ObjectSearchOperations { get; }
		VaultObjectTypeOperations ObjectTypeOperations { get; }
	}

	public partial class Vault
	{
		private VaultConversationOperations conversationOperations;

		public virtual VaultConversationOperations ConversationOperations => conversationOperations ?? ( conversationOperations = new VaultConversationOperations() );
	}

	public partial class Conversation
	{
		public uint ID { get; set; }
		public string Title { get; set; }
		public MFConversationType ConversationType { get; set; }
		public Timestamp Created { get; set; }
		public Timestamp Modified { get; set; }
	}

	public partial class ConversationClass : Conversation { }

	public partial class ChatTurn
	{
		public uint ID { get; set; }
		public uint ConvID { get; set; }
		public string Content { get; set; }
	}

	public partial class ChatTurnClass : ChatTurn { }

	public partial class Conversations : ApiCollection<Conversation>
	{
		public bool MoreResults { get; set; }
	}

	public partial class ChatTurns : ApiCollection<ChatTurn>
	{
		public bool MoreResults { get; set; }
	}

	public partial class VaultConversationOperations
	{
		/// <summary>How many conversations or turns one call returns.</summary>
		public const int PageSize = 50;

		private readonly List<Conversation> conversations = new List<Conversation>();
		private readonly List<ChatTurn> chatTurns = new List<ChatTurn>();
		private uint nextConversationId = 1;
		private uint nextChatTurnId = 1;

		/// <summary>Conversations with an ID above lastId (0 for the first page).</summary>
		public virtual Conversations GetConversations( uint lastId )
		{
			lock( conversations )
			{
				var page = conversations.Where( c => c.ID > lastId ).OrderBy( c => c.ID ).ToList();
				var result = new Conversations { MoreResults = page.Count > PageSize };
				foreach( var c in page.Take( PageSize ) )
					result.Add( -1, c );
				return result;
			}
		}

		public virtual Conversation GetConversationById( uint conversationId )
		{
			lock( conversations )
				return conversations.FirstOrDefault( c => c.ID == conversationId ) ?? throw new ArgumentException( "Conversation " + conversationId + " not found." );
		}

		public virtual void DeleteConversationById( uint conversationId )
		{
			lock( conversations )
			{
				if( conversations.RemoveAll( c => c.ID == conversationId ) == 0 )
					throw new ArgumentException( "Conversation " + conversationId + " not found." );
				chatTurns.RemoveAll( t => t.ConvID == conversationId );
			}
		}

		/// <summary>A conversation with an ID that exists is updated (its title); any other is added under a new ID.</summary>
		public virtual Conversation AddOrUpdateConversation( Conversation conversation )
		{
			lock( conversations )
			{
				var now = new Timestamp { UtcValue = DateTime.UtcNow };
				var existing = conversation.ID == 0 ? null : conversations.FirstOrDefault( c => c.ID == conversation.ID );
				if( existing == null && conversation.ID != 0 )
					throw new ArgumentException( "Conversation " + conversation.ID + " not found." );
				if( existing != null )
				{
					existing.Title = conversation.Title;
					existing.Modified = now;
					return existing;
				}
				var added = new Conversation { ID = nextConversationId++, Title = conversation.Title, ConversationType = conversation.ConversationType, Created = now, Modified = now };
				conversations.Add( added );
				return added;
			}
		}

		public virtual ChatTurns GetChatTurns( uint conversationId, uint lastId )
		{
			lock( conversations )
			{
				GetConversationById( conversationId );
				var page = chatTurns.Where( t => t.ConvID == conversationId && t.ID > lastId ).OrderBy( t => t.ID ).ToList();
				var result = new ChatTurns { MoreResults = page.Count > PageSize };
				foreach( var t in page.Take( PageSize ) )
					result.Add( -1, t );
				return result;
			}
		}

		/// <summary>A turn with an ID that exists is replaced; any other is added under a new ID to its conversation.</summary>
		public virtual ChatTurn AddOrUpdateChatTurn( ChatTurn chatTurn )
		{
			lock( conversations )
			{
				var conversation = GetConversationById( chatTurn.ConvID );
				conversation.Modified = new Timestamp { UtcValue = DateTime.UtcNow };
				var existing = chatTurn.ID == 0 ? null : chatTurns.FirstOrDefault( t => t.ID == chatTurn.ID );
				if( existing != null )
				{
					existing.Content = chatTurn.Content;
					return existing;
				}
				var added = new ChatTurn { ID = nextChatTurnId++, ConvID = chatTurn.ConvID, Content = chatTurn.Content };
				chatTurns.Add( added );
				return added;
			}
		}
	}
}
