using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
	/// <summary>
	///Conversation object.
	/// </summary>
	[Serializable]
	[DataContract]
	[NativeType( "CMF_Conversation" )]
	public class Conversation
	{
		/// <summary>
		///ID of the conversation.
		/// </summary>
		[DataMember( Name = "id" )]
		[NativeMember( Name = "ID" )]
		public uint Id { get; set; }

		/// <summary>
		///User ID.
		/// </summary>
		[DataMember( Name = "userId" )]
		[NativeMember( Name = "UserId" )]
		public uint UserId { get; set; }

		/// <summary>
		///Conversation type.
		/// </summary>
		[DataMember( Name = "type" )]
		[NativeMember( Name = "convType", Prefix = "" )]
		public ConversationType Type { get; set; }

		/// <summary>
		///Conversation title.
		/// </summary>
		[DataMember( Name = "title" )]
		[NativeMember( Name = "Title" )]
		public string Title { get; set; }

		/// <summary>
		///Key used for sorting conversations.
		/// </summary>
		[DataMember( Name = "sortKey" )]
		[NativeMember( Name = "SortKey" )]
		public uint SortKey { get; set; }

		/// <summary>
		///Conversation creation time.
		/// </summary>
		[DataMember( Name = "created" )]
		[NativeMember( Name = "Created", Type = "DBTIMESTAMP" )]
		public DateTime Created { get; set; }

		/// <summary>
		///Conversation modification time.
		/// </summary>
		[DataMember( Name = "modified" )]
		[NativeMember( Name = "Modified", Type = "DBTIMESTAMP" )]
		public DateTime Modified { get; set; }
	}

	/// <summary>
	///Array of conversation objects.
	/// </summary>
	[NativeType( "CMF_ConversationArray", ArrayItemsName = "Conversations" )]
	public class ConversationCollection : System.Collections.ObjectModel.Collection<Conversation>
	{
		#region constructors

		/// <summary>
		/// Parameterless constructor gives an empty collection, needed where instances are created
		/// before items are added.
		/// </summary>
		public ConversationCollection() { }
		/// <summary>
		/// The given list is wrapped, not copied: edits to either one show in the other, and
		/// passing null throws.
		/// </summary>
		public ConversationCollection( IList<Conversation> conversations ) : base( conversations ) { }

		#endregion constructors
	}
}
