/*
 * Implements vault extension methods that delete a mailbox folder rule and that start, stop, query
 * and expire conversation-saving rules, all kept in the vault's named value storage. Each method
 * deserializes a JSON request from the event environment and checks that the caller owns the
 * stored rule, either by M-Files user id or, in the on-behalf-of flow, by Microsoft Graph
 * identity. Storage changes run inside nested vault transactions. Graph cleanup of the folder
 * marker and the change subscription happens around those transactions. Starting a conversation
 * queues one shared background task if none is pending, and stopping the last conversation cancels
 * its future runs.
 */
namespace CyviRel.NewOutlook.VaultApplication
{
    using Azure.Core;
    using Azure.Identity;
    using CyviRel.NewOutlook.VaultApplication.Analytics;
    using CyviRel.NewOutlook.VaultApplication.Configuration.EmailClasses;
    using CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations;
    using CyviRel.NewOutlook.VaultApplication.Data;
    using CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving;
    using CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving;
    using CyviRel.NewOutlook.VaultApplication.Factory;
    using CyviRel.NewOutlook.VaultApplication.Util;
    using SolviVio;
    using SolviVio.AppTasks;
    using SolviVio.Common;
    using SolviVio.Configuration;
    using SolviVio.Core;
    using MFilesAPI;
    using Microsoft.Graph;
    using Microsoft.Graph.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Mail;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// The configurable vault application.
    /// </summary>
    public partial class VaultApplication : ConfigurableVaultApplicationBase<Configuration.VaultAppConfiguration>
    {
        private AnalyticsService analyticsService = new AnalyticsService(null);

        [VaultExtensionMethod("delete_folder_rule", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.NamedVaultUser)]
        private string DeleteFolderRule(EventHandlerEnvironment env)
        {
            // Unlike the other extension methods, this one checks only the license and does not go
            // through ValidateAndDeserializeInput, so no configuration validation happens here.
            if (!ValidLicense)
            {
                Logger.Warn($"No valid license.");
                throw new Exception(ErrorMessages.InvalidLicense);
            }

            Logger.Info($"Processing VEM: delete_folder_rule");

            var input = JsonSerializer.Deserialize<DeleteFolderRuleRequest>(env.Input);

            // The on-behalf-of path is used only when the feature is enabled and the caller sent a
            // Graph token; otherwise the caller is identified only by their M-Files user id.
            var isOboFlow = Configuration.OnBehalfOfFlowEnabled && !string.IsNullOrEmpty(input.GraphAccessToken);
            GraphServiceClient userGraphClient = null;

            if (isOboFlow)
            {
                // This client acts as the calling user, built from their token. Later it resolves
                // the owner's mailbox id and the caller's own Graph id.
                userGraphClient = ClientFactory.CreateGraphClientWithObo(
                    Configuration.TenantId,
                    Configuration.Authorization.ClientId, // Use ClientId from Authorization config
                    Configuration.Authorization, // Pass AuthorizationConfiguration
                    input.GraphAccessToken,
                    Configuration.RequestTimeout,
                    Logger);

                // If OwnerEmail is provided, resolve the user ID

                input.FolderDefinition.UserId = GetFolderOwnerId(input.OwnerEmail, input.FolderDefinition.UserId, userGraphClient);
            }

            // The rule is read before any transaction, keyed by the rule id as a string and the
            // folder owner's id, which may have just been replaced by the resolved owner id.
            var folderRule = NamedValueStorageHelper.GetFolderRule(input.RuleId.ToString(), input.FolderDefinition.UserId, PermanentVault.NamedValueStorageOperations);

            // Without on-behalf-of, only the M-Files user who stored the rule may delete it. With
            // on-behalf-of this check is skipped and replaced by the Graph identity check inside
            // the transaction.
            if (!isOboFlow && folderRule.MfilesUserId != env.CurrentUserID)
            {
                throw new Exception(ErrorMessages.WrongUserTriedToDeleteFolderRule);
            }

            var transactionRunner = GetTransactionRunner();
            string response = "";
            try
            {
                // Any exception thrown inside this delegate, including the authorization failure,
                // reaches the catch below and is rethrown as a generic folder-rule error.
                transactionRunner.RunNested(PermanentVault, delegate (Vault transactionalVault)
                {
                    if (isOboFlow)
                    {
                        // The subscription is read from the permanent vault, not the transactional
                        // one, so it reflects the state before this transaction's removals.
                        var subscription = NamedValueStorageHelper.GetUserSubscription(folderRule.SubscriptionId, input.FolderDefinition.UserId, PermanentVault.NamedValueStorageOperations);

                        // Me returns the Graph user behind the caller's token. Its id must match
                        // the subscription's user or the rule's delegated creator.
                        if (!IsOwnerOrCreatorOfFolderRule(folderRule, subscription, userGraphClient.Me.GetAsync().GetAwaiter().GetResult().Id))
                        {
                            Logger.Error($"{ErrorMessages.UserNotAuthrorizedToDeleteRuleObo}");
                            throw new Exception(ErrorMessages.UserNotAuthrorizedToDeleteRuleObo);
                        }
                    }

                    // The subscription link is removed from the user before the rule record
                    // itself; both writes commit or fail together with the transaction.
                    NamedValueStorageHelper.RemoveSubscriptionFromUser(folderRule.SubscriptionId, input.FolderDefinition.UserId, transactionalVault.NamedValueStorageOperations);
                    NamedValueStorageHelper.RemoveFolderRule(input.RuleId.ToString(), input.FolderDefinition.UserId, transactionalVault.NamedValueStorageOperations);

                    // The response is built before the Graph patch. If the patch throws, the catch
                    // rethrows and this response is not returned.
                    response = JsonSerializer.Serialize(new DeleteFolderRuleResponse { Success = true });

                    // The app-level graphClient, not the user's client, clears the folder's
                    // extended property by patching it with a null value.
                    graphClient.Users[input.FolderDefinition.UserId].MailFolders[input.FolderDefinition.FolderId].PatchAsync(new MailFolder
                    {
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty> { // clean up MF Id
                            new SingleValueLegacyExtendedProperty {
                                // The property key is derived from this vault's GUID, so clearing
                                // it only affects the marker for this vault.
                                Id = VaultApplication.BuildPropertyKeyFromVaultGuid(VaultGuid) ,
                                Value = null } }
                    }).ConfigureAwait(false).GetAwaiter().GetResult();

                    return;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to delete folder rule.");

                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }

            // Deleting the Graph subscription runs after the transaction. A failure here is only
            // logged, and the caller still receives the success response.
            try
            {
                graphClient.Subscriptions[folderRule.SubscriptionId]
                    .DeleteAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to delete subscription for deleted rule.");
            }

            Logger.Info($"VEM: delete_folder_rule, successfully deleted folder rule from vault.");

            return response;
        }

        /// <summary>
        /// When an owner email is given, it is resolved through the user's Graph client to that
        /// user's id. Otherwise the existing folder user id is returned unchanged. It is only
        /// called on the on-behalf-of path, where the client has been created.
        /// </summary>
        private static string? GetFolderOwnerId(string? ownerMail, string? currentFolderUserId, GraphServiceClient? userGraphClient)
        {
            if (!string.IsNullOrEmpty(ownerMail))
            {
                var user = userGraphClient.Users[ownerMail].GetAsync().GetAwaiter().GetResult();

                return user.Id;
            }

            return currentFolderUserId;
        }

        /// <summary>
        /// Grants access when the caller is the user the subscription belongs to, or the user
        /// recorded as having created the rule on their behalf.
        /// </summary>
        private static bool IsOwnerOrCreatorOfFolderRule(StoredRuleDefinition ruleDef, NamedValueStorageSubscription subscription, string currentUserId)
        {
            if (currentUserId == subscription.UserId)
            {
                return true;
            }

            return ruleDef.DelegatedCreatorUserId == currentUserId;
        }

        /// <summary>
        /// When no email classes are configured, any rule passes. Otherwise the rule's class must
        /// still be configured, and every optional property of that class must appear among the
        /// rule's property values. For example, a class with optional properties 1020 and 1021 and
        /// a rule giving only 1020 fails with InvalidRuleDefinition.
        /// </summary>
        private void ValidateClassConfiguration(BaseRuleDefinition ruleDefinition)
        {
            if (Configuration.EmailClasses.Count > 0)
            {
                if (!Configuration.EmailClasses.Any(c => c.Class.ID == ruleDefinition.EmailClassId))
                {
                    throw new Exception(ErrorMessages.EmailClassesConfigurationChanged);
                }

                // First cannot fail here because the Any check above already proved a matching
                // class exists.
                foreach (MFIdentifier classProperty in Configuration.EmailClasses.First(cl => cl.Class.ID == ruleDefinition.EmailClassId).OptionalProperties)
                {
                    if (!ruleDefinition.PropertyValues.Any(ruleProperty => ruleProperty.PropertyDef == classProperty.ID))
                    {
                        throw new Exception(ErrorMessages.InvalidRuleDefinition);
                    }
                }
            }
        }

        /// <summary>
        /// Shared entry check for the conversation methods: license first, then configuration
        /// validity against the vault, and only then the request is deserialized into the given
        /// type.
        /// </summary>
        private T ValidateAndDeserializeInput<T>(EventHandlerEnvironment env)
        {
            if (!ValidLicense)
            {
                Logger.Warn($"No valid license.");
                throw new Exception(ErrorMessages.InvalidLicense);
            }

            // Validate the configuration
            if (
                !IsValid(PermanentVault))
            {
                throw new Exception(ErrorMessages.InvalidConfiguration);
            }

            return JsonSerializer.Deserialize<T>(env.Input);
        }

        [VaultExtensionMethod("start_conversation_saving", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.NamedVaultUser)]
        private string StartConversationSaving(EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: start_conversation_saving");

            var input = ValidateAndDeserializeInput<StartConversationSavingRequest>(env);
            // Class validation runs outside the try block, so a configuration mismatch reaches the
            // caller as an exception rather than as a Success=false response.
            ValidateClassConfiguration(input.ConversationRuleDefinition);
            var transactionRunner = GetTransactionRunner();
            string response = "";

            try
            {
                // The stored rule records the calling M-Files user id, which
                // stop_conversation_saving and get_expired_user_conversations later compare
                // against the caller.
                var storedRuleDefinition = new StoredConversationRuleDefinition(input.ConversationRuleDefinition, env.CurrentUserID);

                transactionRunner.RunNested(PermanentVault, delegate (Vault transactionalVault)
                {
                    NamedValueStorageHelper.AddConversationForUser(storedRuleDefinition, input.ConversationGuid, input.UserId, transactionalVault.NamedValueStorageOperations);

                    response = JsonSerializer.Serialize(new StartConversationSavingResponse() { Success = true });

                    return;
                });

                // Only one conversation-handling task is kept: a new one is queued only when none
                // is waiting or in progress, so repeated starts do not stack tasks.
                if (FindTasks(ConversationHandlingQueueId, ConversationHandlingTaskType, MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress).Count == 0)
                {
                    Logger.Info($"Create background task that handles conversation saving.");
                    TaskManager.AddTask(PermanentVault, ConversationHandlingQueueId, ConversationHandlingTaskType);
                }
            }
            catch (Exception e)
            {
                // Failures in storage or task queuing are reported as Success=false instead of
                // being thrown.
                response = JsonSerializer.Serialize(new StartConversationSavingResponse() { Success = false });

                Logger.Error(e, $"Failed to start conversation saving.");
            }
            Logger.Info($"VEM: start_conversation_saving, successfully started conversation saving.");

            return response;
        }

        [VaultExtensionMethod("stop_conversation_saving", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.NamedVaultUser)]
        private string StopConversationSaving(EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: stop_conversation_saving");

            var input = ValidateAndDeserializeInput<StopConversationSavingRequest>(env);

            var transactionRunner = GetTransactionRunner();

            string response = "";

            // A missing conversation throws NotFound, and a caller who did not create the rule is
            // rejected. Both checks run before the transaction, outside the try block.
            var conversationRule = NamedValueStorageHelper.GetUserConversation(input.ConversationGuid, input.UserId, PermanentVault.NamedValueStorageOperations) ?? throw new Exception(ErrorMessages.NotFound);
            if (conversationRule.MfilesUserId != env.CurrentUserID)
            {
                throw new Exception(ErrorMessages.WrongUserTriedToDeleteConversationRule);
            }

            try
            {
                transactionRunner.RunNested(PermanentVault, delegate (Vault transactionalVault)
                {
                    NamedValueStorageHelper.RemoveUserConversation(input.ConversationGuid, input.UserId, transactionalVault.NamedValueStorageOperations);

                    return;
                });
                response = JsonSerializer.Serialize(new StopConversationSavingResponse(true));
            }
            catch (Exception e)
            {
                // The exception thrown below replaces this response, so the caller receives the
                // error rather than a false result.
                response = JsonSerializer.Serialize(new StopConversationSavingResponse(false));

                Logger.Error(e, $"Failed to delete conversation rule.");

                throw new Exception(ErrorMessages.FailedToHandleConversationRuleOperation);
            }

            // After removal, the global conversation index is checked. If it is missing or empty,
            // the background task's future runs are cancelled, undoing what
            // start_conversation_saving queued.
            var conversationsDict = NamedValueStorageHelper.GetAllConversations(PermanentVault.NamedValueStorageOperations);

            if (conversationsDict == null || conversationsDict.Names.Count < 1)
            {
                CancelFutureExecutions(ConversationHandlingQueueId, ConversationHandlingTaskType);
            }

            Logger.Info($"Processing VEM: stop_conversation_saving, successfully stopped conversation saving.");

            return response;
        }

        /// <summary>
        /// Reports whether saving is active for a conversation. It does not check which M-Files
        /// user created the rule.
        /// </summary>
        [VaultExtensionMethod("get_conversation_saving_status", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.NamedVaultUser)]
        private string GetConversationSavingStatus(EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: get_conversation_saving");

            var input = ValidateAndDeserializeInput<GetConversationSavingStatusRequest>(env);

            var conversationsDict = NamedValueStorageHelper.GetAllConversations(PermanentVault.NamedValueStorageOperations);

            // The lookup has two levels: the global index maps a conversation GUID to the key of a
            // per-user store, and that store holds the rule as JSON under the same GUID.
            if (conversationsDict != null && conversationsDict.Contains(input.ConversationGuid))
            {

                var userConversations = NamedValueStorageHelper.GetUserConversations(conversationsDict.get_Value(input.ConversationGuid) as string, PermanentVault.NamedValueStorageOperations);
                var conversationRule = JsonSerializer.Deserialize<StoredConversationRuleDefinition>(userConversations.get_Value(input.ConversationGuid) as string);

                // Only a present and not disabled rule counts as active. A missing index, a
                // missing GUID or a disabled rule all fall through to SavingEnabled = false.
                if (!conversationRule.Disabled)
                {
                    Logger.Info($"Processing VEM: get_conversation_saving, conversation active.");
                    return JsonSerializer.Serialize(new GetConversationSavingStatusResponse() { SavingEnabled = true });
                }

            }
            Logger.Info($"Processing VEM: get_conversation_saving, conversation is not active.");

            return JsonSerializer.Serialize(new GetConversationSavingStatusResponse() { SavingEnabled = false });
        }

        [VaultExtensionMethod("get_expired_user_conversations", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.NamedVaultUser)]
        private string GetExpiredUserConversations(EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: get_expired_user_conversations.");

            var input = ValidateAndDeserializeInput<GetExpiredUserConversationsRequest>(env);

            var transactionRunner = GetTransactionRunner();

            List<string> expiredConversations = new List<string>();
            var userConversations = NamedValueStorageHelper.GetUserConversations(input.UserId, PermanentVault.NamedValueStorageOperations);

            // Each stored rule is parsed. Only rules that are disabled and were created by the
            // calling M-Files user are collected and removed.
            foreach (string? conversation in userConversations.Names)
            {
                var storedConversation = JsonSerializer.Deserialize<StoredConversationRuleDefinition>(userConversations.get_Value(conversation) as string);
                if (storedConversation.Disabled && storedConversation.MfilesUserId == env.CurrentUserID)
                {
                    // The subject is collected, not the GUID, so the response lists conversations
                    // by subject for the caller.
                    expiredConversations.Add(storedConversation.Subject);

                    // Each expired conversation is removed in its own nested transaction. An
                    // expired rule is therefore reported once and is gone on the next call.
                    transactionRunner.RunNested(PermanentVault, delegate (Vault transactionalVault)
                    {
                        NamedValueStorageHelper.RemoveUserConversation(conversation, input.UserId, transactionalVault.NamedValueStorageOperations);

                        return;
                    });
                }
            }

            Logger.Info($"Processing VEM: get_expired_user_conversations ended.");
            return JsonSerializer.Serialize(new GetExpiredUserConversationsResponse() { ExpiredConversations = expiredConversations });
        }

        private bool IsLocalTestEmail(string email)
        {
            try
            {
                var mailAddress = new MailAddress(email);                
                return Configuration.OrganizationEmailHosts.Contains(mailAddress.Host);
            }
            catch (FormatException ex)
            {
                Logger.Warn($"Invalid email format. Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Performs the same host check without the try block, so any FormatException for a
        /// malformed address reaches the caller.
        /// </summary>
        private bool IsLocalTestMail(string mail)
        {
            var mailAddress = new MailAddress(mail);
            return Configuration.OrganizationEmailHosts.Contains(mailAddress.Host);
        }
    }
}
