using System;
using System.Collections.Generic;
using CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations;
using CyviRel.NewOutlook.VaultApplication.Data;
using CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.NewOutlook.VaultApplication.Util
{
    /// <summary>
    /// Reads and writes what the application keeps in the vault's named-value storage:
    /// Graph subscriptions and folder rules per mailbox user, saved conversations per user, stale
    /// federated authentication configurations, and the server settings it edits (federated
    /// authentication scopes, add-in settings, its own stored configuration).
    /// </summary>
    public class NamedValueStorageHelper
    {
        /// <summary>
        /// Application-scoped values: subscriptions, folder rules, conversations, stale configs and
        /// the stored configuration.
        /// </summary>
        private const MFNamedValueType AppValues = MFNamedValueType.MFConfigurationValue;
        /// <summary>
        /// Server-level administrative values, shared outside this application: federated
        /// authentication scopes and add-in settings.
        /// </summary>
        private const MFNamedValueType ServerValues = MFNamedValueType.MFSystemAdminConfiguration;
        private const string Prefix = "CyviRel.NewOutlook.VaultApplication";
        private const string SubscriptionsNamespace = Prefix + ".Subscriptions";
        private const string FolderRulesNamespace = Prefix + ".FolderRules";
        private const string ConversationsNamespace = Prefix + ".Conversations";
        private const string FederatedAuthenticationNamespace = Prefix + ".FederatedAuthentication";
        private const string StaleConfigsName = "StaleConfigs";
        private const string ConfigurationNamespace = Prefix + ".VaultApplication";
        public const string FederatedAuthenticationSettingsNamespace = "Authentication.FederatedAuthentication";
        public const string AddInSettingsNamespace = "Configuration.AddInSettings";
        public const string AddInSettingsName = "AddInSettings";

        /// <summary>
        /// For example, SubscriptionsNamespace and user "abc" give
        /// "CyviRel.NewOutlook.VaultApplication.Subscriptions.abc".
        /// </summary>
        private static string UserNamespace(string @namespace, string userId) => @namespace + "." + userId;

        private static void Set(IVaultNamedValueStorageOperations operations, MFNamedValueType type, string @namespace, string name, object value)
        {
            var namedValues = new NamedValues();
            namedValues[name] = value;
            operations.SetNamedValues(type, @namespace, namedValues);
        }

        private static void Remove(IVaultNamedValueStorageOperations operations, MFNamedValueType type, string @namespace, string name)
        {
            var names = new Strings();
            // -1 appends the name at the end of the collection.
            names.Add(-1, name);
            operations.RemoveNamedValues(type, @namespace, names);
        }

        #region Subscriptions

        /// <summary>All subscriptions: subscription id to the mailbox user id.</summary>
        public static NamedValues GetAllSubscriptions(IVaultNamedValueStorageOperations operations)
            => operations.GetNamedValues(AppValues, SubscriptionsNamespace);

        /// <summary>
        /// The shared namespace only indexes subscription id to user id; the details live in that
        /// user's namespace.
        /// </summary>
        public static string GetUserId(string subscriptionId, IVaultNamedValueStorageOperations operations)
            => GetAllSubscriptions(operations)[subscriptionId] as string;

        public static NamedValueStorageSubscription GetUserSubscription(string subscriptionId, string userId, IVaultNamedValueStorageOperations operations)
        {
            var json = operations.GetNamedValues(AppValues, UserNamespace(SubscriptionsNamespace, userId))[subscriptionId] as string;
            return json == null ? null : JsonConvert.DeserializeObject<NamedValueStorageSubscription>(json);
        }

        public static NamedValueStorageSubscription GetSubscription(string subscriptionId, IVaultNamedValueStorageOperations operations)
        {
            var userId = GetUserId(subscriptionId, operations);
            return userId == null ? null : GetUserSubscription(subscriptionId, userId, operations);
        }

        /// <summary>
        /// Both entries are needed: GetSubscription finds the user through the index entry, then
        /// reads the details from the user's namespace.
        /// </summary>
        public static void AddSubscriptionForUser(NamedValueStorageSubscription subscription, string subscriptionId, string userId, IVaultNamedValueStorageOperations operations)
        {
            Set(operations, AppValues, UserNamespace(SubscriptionsNamespace, userId), subscriptionId, JsonConvert.SerializeObject(subscription));
            Set(operations, AppValues, SubscriptionsNamespace, subscriptionId, userId);
        }

        /// <summary>
        /// Removes both the user entry and the index entry, mirroring AddSubscriptionForUser.
        /// </summary>
        public static void RemoveSubscriptionFromUser(string subscriptionId, string userId, IVaultNamedValueStorageOperations operations)
        {
            Remove(operations, AppValues, UserNamespace(SubscriptionsNamespace, userId), subscriptionId);
            Remove(operations, AppValues, SubscriptionsNamespace, subscriptionId);
        }

        #endregion

        #region Folder rules

        /// <summary>A user's folder rules: rule id to the stored rule as JSON.</summary>
        public static NamedValues GetAllFolderRules(string userId, IVaultNamedValueStorageOperations operations)
            => operations.GetNamedValues(AppValues, UserNamespace(FolderRulesNamespace, userId));

        public static StoredRuleDefinition GetFolderRule(string ruleId, string userId, IVaultNamedValueStorageOperations operations)
        {
            var json = GetAllFolderRules(userId, operations)[ruleId] as string;
            return json == null ? null : JsonConvert.DeserializeObject<StoredRuleDefinition>(json);
        }

        public static void AddNewFolderRule(StoredRuleDefinition rule, string ruleId, string userId, IVaultNamedValueStorageOperations operations)
            => Set(operations, AppValues, UserNamespace(FolderRulesNamespace, userId), ruleId, JsonConvert.SerializeObject(rule));

        /// <summary>
        /// Setting a name that exists replaces its JSON, so update and add are the same write.
        /// </summary>
        public static void UpdateFolderRule(StoredRuleDefinition rule, string ruleId, string userId, IVaultNamedValueStorageOperations operations)
            => AddNewFolderRule(rule, ruleId, userId, operations);

        public static void RemoveFolderRule(string ruleId, string userId, IVaultNamedValueStorageOperations operations)
            => Remove(operations, AppValues, UserNamespace(FolderRulesNamespace, userId), ruleId);

        #endregion

        #region Conversations

        /// <summary>All saved conversations: conversation guid to the user id.</summary>
        public static NamedValues GetAllConversations(IVaultNamedValueStorageOperations operations)
            => operations.GetNamedValues(AppValues, ConversationsNamespace);

        /// <summary>A user's saved conversations: conversation guid to the stored rule as JSON.</summary>
        public static NamedValues GetUserConversations(string userId, IVaultNamedValueStorageOperations operations)
            => operations.GetNamedValues(AppValues, UserNamespace(ConversationsNamespace, userId));

        public static StoredConversationRuleDefinition GetUserConversation(string conversationGuid, string userId, IVaultNamedValueStorageOperations operations)
        {
            var json = GetUserConversations(userId, operations)[conversationGuid] as string;
            // Conversations are written and read with System.Text.Json, unlike subscriptions and
            // rules, which use Newtonsoft; the serializer on both sides must stay the same.
            return json == null ? null : System.Text.Json.JsonSerializer.Deserialize<StoredConversationRuleDefinition>(json);
        }

        public static void AddConversationForUser(StoredConversationRuleDefinition rule, string conversationGuid, string userId, IVaultNamedValueStorageOperations operations)
        {
            Set(operations, AppValues, UserNamespace(ConversationsNamespace, userId), conversationGuid, System.Text.Json.JsonSerializer.Serialize(rule));
            Set(operations, AppValues, ConversationsNamespace, conversationGuid, userId);
        }

        public static void RemoveUserConversation(string conversationGuid, string userId, IVaultNamedValueStorageOperations operations)
        {
            Remove(operations, AppValues, UserNamespace(ConversationsNamespace, userId), conversationGuid);
            Remove(operations, AppValues, ConversationsNamespace, conversationGuid);
        }

        /// <summary>Removes a saved conversation of whichever user saves it.</summary>
        public static void RemoveConversation(Vault vault, string conversationGuid)
        {
            // The owner comes from the index entry; when it is missing, only the index removal
            // runs and any user entry stays.
            var userId = GetAllConversations(vault.NamedValueStorageOperations)[conversationGuid] as string;
            if (userId != null)
                Remove(vault.NamedValueStorageOperations, AppValues, UserNamespace(ConversationsNamespace, userId), conversationGuid);
            Remove(vault.NamedValueStorageOperations, AppValues, ConversationsNamespace, conversationGuid);
        }

        #endregion

        #region Federated authentication

        /// <summary>Federated authentication configurations no longer in the application's configuration, with their tenant.</summary>
        public static List<Tuple<string, FederatedAuthenticationConfiguration>> GetStaleConfigs(IVaultNamedValueStorageOperations operations)
        {
            var json = operations.GetNamedValues(AppValues, FederatedAuthenticationNamespace)[StaleConfigsName] as string;
            // Returns null, not an empty list, when nothing has been stored yet.
            return json == null ? null : JsonConvert.DeserializeObject<List<Tuple<string, FederatedAuthenticationConfiguration>>>(json);
        }

        public static void SetStaleConfigs(List<Tuple<string, FederatedAuthenticationConfiguration>> staleConfigs, IVaultNamedValueStorageOperations operations)
            => Set(operations, AppValues, FederatedAuthenticationNamespace, StaleConfigsName, JsonConvert.SerializeObject(staleConfigs));

        /// <summary>The server's federated authentication scopes: scope name to the scope as JSON.</summary>
        public static NamedValues GetFederatedAuthenticationSettings(IVaultNamedValueStorageOperations operations)
        {
            var namedValues = operations.GetNamedValues(ServerValues, FederatedAuthenticationSettingsNamespace);
            // A scope that is not stored reads as an empty value.
            if (!namedValues.Contains(@"*:Windows:Outlook"))
                namedValues[@"*:Windows:Outlook"] = DBNull.Value;
            return namedValues;
        }

        /// <summary>
        /// DBNull entries, such as the placeholder GetFederatedAuthenticationSettings adds, are
        /// dropped so they are never written back to the server.
        /// </summary>
        public static void SetFederatedAuthenticationSettings(NamedValues namedValues, IVaultNamedValueStorageOperations operations)
        {
            var stored = new NamedValues();
            foreach (string name in namedValues.Names)
            {
                if (namedValues[name] != DBNull.Value)
                    stored[name] = namedValues[name];
            }
            operations.SetNamedValues(ServerValues, FederatedAuthenticationSettingsNamespace, stored);
        }

        public static void RemoveFederatedAuthenticationScope(string scopeName, IVaultNamedValueStorageOperations operations)
            => Remove(operations, ServerValues, FederatedAuthenticationSettingsNamespace, scopeName);

        /// <summary>The application's stored configuration, under the name "configuration".</summary>
        public static NamedValues GetVaultAppConfiguration(IVaultNamedValueStorageOperations operations)
            => operations.GetNamedValues(AppValues, ConfigurationNamespace);

        #endregion

        #region Add-in settings

        /// <summary>The server's add-in settings as a JSON array, and the named values they were read from.</summary>
        public static JArray GetCurrentAddInSettings(IVaultNamedValueStorageOperations operations, out NamedValues storageData)
        {
            storageData = operations.GetNamedValues(ServerValues, AddInSettingsNamespace);
            var json = storageData[AddInSettingsName] as string;
            // A missing or empty stored value yields an empty array; text that is not a JSON array
            // makes JArray.Parse throw.
            return string.IsNullOrEmpty(json) ? new JArray() : JArray.Parse(json);
        }

        /// <summary>
        /// storageData must be the collection returned by GetCurrentAddInSettings, so the other
        /// names in the namespace are written back unchanged.
        /// </summary>
        public static void UpdateCurrentAddInSettings(NamedValues storageData, JArray settings, IVaultNamedValueStorageOperations operations)
        {
            // Stored as compact JSON with no indentation.
            storageData[AddInSettingsName] = settings.ToString(Formatting.None);
            operations.SetNamedValues(ServerValues, AddInSettingsNamespace, storageData);
        }

        #endregion
    }
}
