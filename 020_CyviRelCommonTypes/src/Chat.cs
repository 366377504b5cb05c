using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
    /// <summary>
    ///Conversation turn object.
    /// </summary>
    [Serializable]
    [DataContract]
    [NativeType( "CMF_ChatTurn" )]
    public class ChatTurn
    {
        /// <summary>
        ///ID
        /// </summary>
        [DataMember( Name = "id" )]
        [NativeMember( Name = "ID" )]
        public uint Id { get; set; }

        /// <summary>
        ///ID of the conversation.
        /// </summary>
        [DataMember( Name = "convId" )]
        [NativeMember( Name = "ConvID" )]
        public uint ConvId { get; set; }

        /// <summary>
        ///Conversation turn data encoded in JSON.
        /// </summary>
        [DataMember( Name = "jsonData" )]
        [NativeMember( Name = "JsonData" )]
        public string JsonData { get; set; }

        /// <summary>
        ///Key used for sorting conversation turns.
        /// </summary>
        [DataMember( Name = "sortKey" )]
        [NativeMember( Name = "SortKey" )]
        public uint SortKey { get; set; }

        /// <summary>
        ///Time of creation of the conversation turn.
        /// </summary>
        [DataMember( Name = "created" )]
        [NativeMember( Name = "Created", Type = "DBTIMESTAMP" )]
        public DateTime Created { get; set; }

        /// <summary>
        ///Time of last modification of the conversation turn.
        /// </summary>
        [DataMember( Name = "modified" )]
        [NativeMember( Name = "Modified", Type = "DBTIMESTAMP" )]
        public DateTime Modified { get; set; }
    }

    /// <summary>
    ///Array of chat turn objects.
    /// </summary>
    [NativeType( "CMF_ChatTurnArray", ArrayItemsName = "ChatTurns" )]
    public class ChatTurnCollection : System.Collections.ObjectModel.Collection<ChatTurn>
    {
        #region constructors

        /// <summary>
        /// Parameterless constructor creates an empty collection; native array marshalling and
        /// serializers need it to build instances before adding items.
        /// </summary>
        public ChatTurnCollection() { }
        /// <summary>
        /// The collection wraps the given list rather than copying it, so later changes to that
        /// list show through this collection and the reverse; a null list throws.
        /// </summary>
        public ChatTurnCollection( IList<ChatTurn> chatturns ) : base( chatturns ) { }

        #endregion constructors
    }
}
