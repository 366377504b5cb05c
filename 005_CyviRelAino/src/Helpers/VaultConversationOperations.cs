/*
 * Wraps the vault's conversation operations to page through, fetch, delete and upsert
 * conversations and their chat turns. Vault conversations come back as ConversationData records
 * and chat turns as JObject payloads. A chat turn is stored as camelCase JSON in its Content and
 * read back by parsing that JSON and overwriting its "id" with the vault's ID. The two paging
 * methods log failures and return whatever was gathered with moreResults set to false, while the
 * single-item methods log and rethrow.
 */
using System;
using System.Collections.Generic;
using Humanizer;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.ServerBackends.Common.Utils;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace CyviRel.Aino.Helpers
{
    public static class VaultConversationOperations
    {
        /// <summary>
        /// Returns the page of conversations that follows lastId. If conversion fails partway, the
        /// returned list can still hold the conversations converted before the failure.
        /// </summary>
        public static List<ConversationData> GetConversationHistory(IVault vault, uint lastId, out bool moreResults)
        {
            var results = new List<ConversationData>();
            try
            {
                var conversations = vault.ConversationOperations.GetConversations(lastId);
                moreResults = conversations.MoreResults;

                foreach (Conversation c in conversations)
                {
                    results.Add(ToConversation(c));
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Couldn't get conversation history: {ex.Message}");
                // The out parameter must be assigned on every path, and false tells a paging
                // caller to stop asking for more.
                moreResults = false;
                return results;
            }
            return results;
        }
        /// <summary>
        /// Pages through the turns of one conversation that follow lastId, with the same
        /// partial-result and moreResults behaviour as GetConversationHistory.
        /// </summary>
        public static List<JObject> GetChatTurnsForConversation(IVault vault, uint conversationId, uint lastId, out bool moreResults)
        {
            var results = new List<JObject>();
            try
            {
                var turns = vault.ConversationOperations.GetChatTurns(conversationId, lastId);
                moreResults = turns.MoreResults;

                foreach (ChatTurn c in turns)
                {
                    results.Add(ToChatTurn(c));
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Couldn't get chat turns: {ex.Message}");
                moreResults = false;
                return results;
            }            
            return results;
        }
        public static ConversationData GetConversationById(IVault vault, uint conversationId)
        {
            try
            {
                var conversation = vault.ConversationOperations.GetConversationById(conversationId);
                return ToConversation(conversation);
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Couldn't get conversation: {ex.Message}");
                throw;
            }
        }
        public static void DeleteConversation(IVault vault, uint conversationId)
        {
            try
            {
                vault.ConversationOperations.DeleteConversationById(conversationId);
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Couldn't delete conversation: {ex.Message}");
                throw;
            }
        }
        public static ConversationData UpsertConversation(IVault vault, ConversationData convData)
        {
            try
            {
                Conversation conversationToAdd;
                // An Id that parses as a uint updates that existing conversation's title. A null
                // or non-numeric Id builds a new conversation of the GPT-thread type instead.
                if (uint.TryParse(convData.Id, out var idOfficial))
                {
                    conversationToAdd = new ConversationClass()
                    {
                        ID = uint.Parse(convData.Id),
                        Title = convData.Title,
                    };
                }
                else
                {
                    conversationToAdd = new ConversationClass()
                    {
                        ConversationType = MFConversationType.MFConversationTypeGPTThread,
                        Title = convData.Title
                    };
                }
                // The vault's returned object is converted rather than convData, so the caller
                // gets the vault's ID and timestamps.
                var addedConversation = vault.ConversationOperations.AddOrUpdateConversation(conversationToAdd);
                return ToConversation(addedConversation);
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Couldn't upsert conversation: {ex.Message}");
                throw;
            }
        }
        public static JObject UpsertChatTurn(IVault vault, ChatTurnData chatTurnData)
        {   
            try
            {
                // Mark data instance as persisted so it isn't pushed again.
                chatTurnData.Persisted = true;

                // uint.Parse throws on a null or non-numeric ConversationId, and that exception is
                // logged and rethrown by the catch below.
                ChatTurn chatTurnToAdd = new ChatTurnClass()
                {
                    ConvID = uint.Parse(chatTurnData.ConversationId),
                    Content = JsonConvert.SerializeObject(chatTurnData, new JsonSerializerSettings()
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    })
                };
                // With no numeric Id, the ID property is left unassigned on the turn passed to
                // AddOrUpdateChatTurn.
                if (uint.TryParse(chatTurnData.Id, out var idOfficial))
                {
                    chatTurnToAdd.ID = idOfficial;
                }
                
                var addedChatTurn = vault.ConversationOperations.AddOrUpdateChatTurn(chatTurnToAdd);
                return ToChatTurn(addedChatTurn);
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Couldn't upsert chat turn: {ex.Message}");
                throw;
            }
        }
        private static ConversationData ToConversation(Conversation conversation)
        {
            return new ConversationData()
            {
                Id = conversation.ID.ToString("0"),
                Persisted = true,
                Title = conversation.Title,
                Ts = conversation.Created.UtcToLocalTime().ToDateTime(DateTimeKind.Local).ToUnixTimestamp() * 1000,
                ModTs = conversation.Modified.UtcToLocalTime().ToDateTime(DateTimeKind.Local).ToUnixTimestamp() * 1000
            };
        }
        private static JObject ToChatTurn(ChatTurn chatTurn)
        {
            var parsedRecord = JsonConvert.DeserializeObject<JObject>(chatTurn.Content, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            
            // The vault ID replaces any "id" inside the stored JSON, so a turn saved with a
            // non-numeric Id reads back with its numeric vault ID.
            parsedRecord["id"] = chatTurn.ID.ToString("0");
            return parsedRecord;
        }
        /// <summary>
        /// Used by every method through null-conditional calls, so a null logger only skips the
        /// logging.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(VaultOperations));
    }    
}
