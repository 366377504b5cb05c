/*
 * Exposes vault extension methods that create, update and read rules tying an Outlook mail folder
 * to a vault email class. Creating a rule checks the folder through Graph and registers a Graph
 * subscription for new messages in that folder. Inside a vault transaction callback it then stores
 * the rule and subscription in named value storage and tags the folder with an extended property
 * holding the rule id. That property, keyed by the vault GUID, is what update later matches
 * against the stored rule. The read methods filter stored rules per caller, either by vault user
 * or, when a Graph token is used, by the folders the caller can reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Core;
using SolviVio.AppTasks;
using MFilesAPI;
using SolviVio.Common;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.JsonAdaptor;
using System.Xml.XPath;
using CyviRel.NewOutlook.VaultApplication.Data;
using Microsoft.Graph.Models;
using Microsoft.Graph;
using System.Threading.Tasks;
using CyviRel.NewOutlook.VaultApplication.Factory;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Users.Item.SendMail;
using CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving;
using CyviRel.NewOutlook.VaultApplication.Util;
using System.Text.Json;

namespace CyviRel.NewOutlook.VaultApplication
{
    public partial class VaultApplication : ConfigurableVaultApplicationBase<VaultAppConfiguration>
    {
        /// <summary>
        /// Creates a rule and its Graph subscription for a folder; needs the on-behalf-of flow,
        /// because folder lookup and subscription creation use a client built from the caller's
        /// Graph token.
        /// </summary>
        [VaultExtensionMethod("create_folder_rule_with_subscription", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.PermanentUserIdentity)]
        private string CreateFolderRuleWithSubscription(EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: create_folder_rule_with_subscription");

            if (!Configuration.OnBehalfOfFlowEnabled)
            {
                Logger.Error($"{ErrorMessages.NoOboWhenCreatingRuleWithSub}");
                throw new Exception(ErrorMessages.NoOboWhenCreatingRuleWithSub);
            }

            var request = ValidateAndDeserializeInput<CreateFolderRuleWithSubscriptionRequest>(env);
            
            // Class configuration is checked before any Graph call, so a rejected rule never
            // leaves a subscription behind.
            ValidateClassConfiguration(request.RuleDefinition);

            var userGraphClient = ClientFactory.CreateGraphClientWithObo(
                Configuration.TenantId,
                Configuration.Authorization.ClientId,
                Configuration.Authorization,
                request.GraphAccessToken,
                Configuration.RequestTimeout,
                Logger);

            // The caller's own Graph id, taken from Me, is recorded as the delegated creator when
            // the folder belongs to someone else.
            var userResponse = userGraphClient.Me.GetAsync().GetAwaiter().GetResult();
            var currentUserId = userResponse.Id;

            // Without OwnerEmail, delegatedUserId stays empty and the folder is looked up under
            // the UserId the request supplied. With OwnerEmail, that UserId is replaced by the
            // owner's Graph id, and the caller's id is stored as the delegated creator.
            string delegatedUserId = "";
            if (!string.IsNullOrEmpty(request.OwnerEmail))
            {
                var user = userGraphClient.Users[request.OwnerEmail].GetAsync().GetAwaiter().GetResult();
                var newUserId = user.Id;
                request.FolderDefinition.UserId = newUserId;
                delegatedUserId = currentUserId;
            }
            // GetMailFolder expands only this vault's rule property, so any returned extended
            // property means this vault already has a rule on the folder.
            var mailFolder = GetMailFolder(userGraphClient, request.FolderDefinition, VaultGuid);
            if (mailFolder.SingleValueExtendedProperties != null && mailFolder.SingleValueExtendedProperties.Count > 0)
            {
                Logger.Error($"create_folder_rule: Error when creating rule. There is already a rule found on folder.");
                throw new Exception(ErrorMessages.RuleAlreadyExists);
            }

            // The token becomes the subscription's clientState and is also stored as
            // ClientStateSecret, so both sides of the webhook hold the same value.
            var secureToken = SubscriptionHelper.GenerateSecureToken(32);
            string baseURL = SolviVio.Common.UrlHelper.GetBaseUrlForVnextWebAccess(PermanentVault);

            if (baseURL.EndsWith("/vnext/", StringComparison.OrdinalIgnoreCase) || baseURL.EndsWith("/vnext", StringComparison.OrdinalIgnoreCase))
            {
                baseURL = baseURL.Substring(0, baseURL.LastIndexOf("/vnext", StringComparison.OrdinalIgnoreCase) + 1);
            }
            if (!baseURL.EndsWith("/", StringComparison.Ordinal))
                {
                    baseURL += "/";
                }

            // Only message creation in the chosen folder is subscribed. The subscription expires
            // SubscriptionLifeTime minutes after now in UTC, and lifecycle events go to a separate
            // webhook path.
            var subscription = new Subscription
            {
                ChangeType = "created",
                Resource = $"/users/{request.FolderDefinition.UserId}/mailFolders/{request.FolderDefinition.FolderId}/messages",
                NotificationUrl = baseURL + "webhook/" + NotificationUrl,
                ExpirationDateTime = DateTime.UtcNow.AddMinutes(SubscriptionLifeTime),
                ClientState = secureToken,
                LifecycleNotificationUrl = baseURL + "webhook/subscription_lifecycle_management"
            };

            // The subscription exists in Graph from here on, so every later failure is routed to
            // the catch block, which deletes it again.
            var newSubscription = userGraphClient.Subscriptions
                .PostAsync(subscription)
                .GetAwaiter()
                .GetResult();

            // One new id serves as the storage key, the folder's extended property value and the
            // id in the response.
            var ruleId = Guid.NewGuid();

            // Links the rule id to its folder, owner and client-state secret. It is saved under
            // the subscription id inside the transaction callback.
            var subscriptionStorage = new NamedValueStorageSubscription
            {
                RuleId = ruleId.ToString(),
                FolderId = request.FolderDefinition.FolderId,
                UserId = request.FolderDefinition.UserId,
                ClientStateSecret = secureToken
            };

            var runner = GetTransactionRunner();
            var response = "";

            try
            {
                // The storage writes come first and the folder patch comes last, so the folder is
                // tagged only after both records were written.
                runner.RunNested(
                    PermanentVault,
                    callback: transactionalVault =>
                    {
                        // The rule carries the new subscription id and the delegated creator id,
                        // which is empty when no OwnerEmail was given.
                        var ruleDefinition = new RuleDefinition(
                            request.RuleDefinition.PropertyValues,
                            request.RuleDefinition.EmailClassId,
                            request.RuleDefinition.SaveAttachments,
                            newSubscription.Id,
                            delegatedUserId);

                        // The current vault user id is stored with the rule and is later compared
                        // in the non-OBO update path and in the read methods.
                        NamedValueStorageHelper.AddNewFolderRule(
                            new StoredRuleDefinition(ruleDefinition, env.CurrentUserID),
                            ruleId.ToString(),
                            request.FolderDefinition.UserId,
                            transactionalVault.NamedValueStorageOperations);
                        NamedValueStorageHelper.AddSubscriptionForUser(
                            subscriptionStorage,
                            newSubscription.Id,
                            request.FolderDefinition.UserId,
                            transactionalVault.NamedValueStorageOperations);

                        // The response is serialized inside the callback but returned only after
                        // RunNested completes without an exception.
                        response = JsonSerializer.Serialize(new CreateFolderRuleResponse
                        {
                            RuleId = ruleId,
                            RuleDefinition = ruleDefinition
                        });

                        // Uses the same key that GetMailFolder filters on, so the next lookup of
                        // this folder finds the rule id.
                        var property = new SingleValueLegacyExtendedProperty
                        {
                            Id = BuildPropertyKeyFromVaultGuid(VaultGuid),
                            Value = ruleId.ToString()
                        };
                        var extendedProperty = new MailFolder
                        {
                            SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                            {
                                property
                            }
                        };

                        // The patch goes through graphClient, not the caller's userGraphClient
                        // used for the other Graph calls in this method.
                        graphClient
                        .Users[request.FolderDefinition.UserId]
                        .MailFolders[request.FolderDefinition.FolderId]
                        .PatchAsync(extendedProperty)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();
                        Logger.Info($"VEM: save_folder_rule_with_subscription, successfully saved folder rule to graph API & vault.");
                    });
                return response;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed folder patch, deletes the subscription and
                // surfaces a generic message. If the deletion itself throws, that exception
                // propagates instead of the generic one.
                Logger.Error(ex, $"Failed to create new rule.");
                userGraphClient.Subscriptions[newSubscription.Id]
                .DeleteAsync()
                .GetAwaiter()
                .GetResult();
                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }
        }

        /// <summary>
        /// Replaces a stored rule after checking that the folder's extended property still points
        /// to the same rule id and that the caller may change it.
        /// </summary>
        [VaultExtensionMethod("update_folder_rule", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.PermanentUserIdentity)]
        private string UpdateFolderRule(EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: update_folder_rule");

            var request = ValidateAndDeserializeInput<UpdateFolderRuleRequest>(env);

            ValidateClassConfiguration(request.RuleDefinition);

            // OBO applies only when it is enabled and a token was sent; otherwise the folder is
            // read through graphClient.
            bool isOboFlow = Configuration.OnBehalfOfFlowEnabled && !string.IsNullOrEmpty(request.GraphAccessToken);
            GraphServiceClient userGraphClient = null;

            if (isOboFlow)
            {
                userGraphClient = ClientFactory.CreateGraphClientWithObo(
                        Configuration.TenantId,
                        Configuration.Authorization.ClientId,
                        Configuration.Authorization,
                        request.GraphAccessToken,
                        Configuration.RequestTimeout,
                        Logger);
                var newUserId = GetFolderOwnerId(request.OwnerEmail, request.FolderDefinition.UserId, userGraphClient);
                // When the resolved owner differs from the UserId the request sent, that sent id
                // is kept as the delegated creator before being overwritten.
                if (newUserId != request.FolderDefinition.UserId)
                {
                    request.RuleDefinition.DelegatedCreatorUserId = request.FolderDefinition.UserId;
                }
                request.FolderDefinition.UserId = newUserId;
            }
            var mailFolder = GetMailFolder(isOboFlow ? userGraphClient : graphClient, request.FolderDefinition, VaultGuid);

            // An update requires the folder to already carry this vault's rule marker.
            if (mailFolder.SingleValueExtendedProperties == null || mailFolder.SingleValueExtendedProperties.Count < 1)
            {
                Logger.Error($"save_folder_rule: Error when modifying rule ID ={request.RuleId}. No rule found on folder.");
                throw new Exception(ErrorMessages.NoRuleInFolder);
            }

            // Every returned property must equal the request's rule id, compared
            // case-insensitively, because Guid.ToString gives lowercase hex while the stored text
            // may differ in case.
            if (!mailFolder.SingleValueExtendedProperties.All(property => string.Equals(property.Value, request.RuleId.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Error($"save_folder_rule: Error when modifying rule ID ={request.RuleId}. Rule found on folder, but ID does not match.");
                throw new Exception(ErrorMessages.NoMatchingRuleInFolder);
            }

            var runner = GetTransactionRunner();
            var response = "";
            try
            {
                runner.RunNested(
                    PermanentVault,
                    callback: transactionalVault =>
                    {
                        // If not OBO we validate MFilesUserId. Otherwise we check the subscription.
                        var storedRule = NamedValueStorageHelper.GetFolderRule(request.RuleId.ToString(), request.FolderDefinition.UserId, transactionalVault.NamedValueStorageOperations);
                        // Without OBO, only the vault user who last stored the rule may change it.
                        if (!isOboFlow && storedRule.MfilesUserId != env.CurrentUserID)
                        {
                            throw new Exception(ErrorMessages.WrongUserTriedToUpdateFolderRule);
                        }

                        if (isOboFlow)
                        {
                            // With OBO, the check uses the rule's subscription record and the
                            // caller's Graph id instead of the vault user id.
                            var subscription = NamedValueStorageHelper.GetUserSubscription(storedRule.SubscriptionId, request.FolderDefinition.UserId, transactionalVault.NamedValueStorageOperations);
                            if (!IsOwnerOrCreatorOfFolderRule(storedRule, subscription, userGraphClient.Me.GetAsync().GetAwaiter().GetResult().Id))
                            {
                                throw new Exception(ErrorMessages.UserNotAuthrorizedToUpdateRuleObo);
                            }
                        }

                        // The rewritten rule records the current vault user as its MfilesUserId.
                        NamedValueStorageHelper.UpdateFolderRule(
                            new StoredRuleDefinition(request.RuleDefinition, env.CurrentUserID),
                            request.RuleId.ToString(),
                            request.FolderDefinition.UserId,
                            transactionalVault.NamedValueStorageOperations);

                        response = JsonSerializer.Serialize(new UpdateFolderRuleResponse()
                        {
                            RuleId = request.RuleId,
                            RuleDefinition = request.RuleDefinition,
                        });
                    });
                return response;
            }
            catch (Exception ex)
            {
                // Authorization and storage errors alike are only logged; the caller receives the
                // same generic message.
                Logger.Error(ex, $"Failed to update rule.");
                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }
        }

        /// <summary>
        /// The name of the property representing the unique id for the rule in mailFolder extended properties.
        /// </summary>
        /// <param name="vaultGuid">Vault GUID</param>
        private static string BuildPropertyKeyFromVaultGuid(string vaultGuid)
        {
            // Builds a Graph legacy named-property id using the vault GUID as the property set;
            // for example, "abc" gives "String ABC Name RuleId".
            return "String " + vaultGuid.ToUpper() + " Name RuleId";
        }

        /// <summary>
        /// Collects folder ids depth first: each folder on a page is added, then its children are
        /// fetched and walked before the next sibling. Paging continues through OdataNextLink until
        /// a page has none.
        /// </summary>
        private static void AddFolderIds(GraphServiceClient client, string userId, string parentFolderId, MailFolderCollectionResponse page, ICollection<string> ids)
        {
            while (page != null)
            {
                // A page with a null Value is treated as empty.
                foreach (var folder in page.Value ?? new List<MailFolder>())
                {
                    ids.Add(folder.Id);
                    if (folder.ChildFolderCount > 0)
                    {
                        var children = client.Users[userId].MailFolders[folder.Id].ChildFolders
                            .GetAsync().GetAwaiter().GetResult();
                        AddFolderIds(client, userId, folder.Id, children, ids);
                    }
                }
                if (string.IsNullOrEmpty(page.OdataNextLink))
                {
                    break;
                }
                // Top-level pages, where parentFolderId is null, follow the next link through
                // MailFolders. Child pages follow it through the parent's ChildFolders.
                page = parentFolderId == null
                    ? client.Users[userId].MailFolders.WithUrl(page.OdataNextLink).GetAsync().GetAwaiter().GetResult()
                    : client.Users[userId].MailFolders[parentFolderId].ChildFolders.WithUrl(page.OdataNextLink).GetAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Reads one folder, with its extended properties filtered down to this vault's rule key
        /// through the $expand filter.
        /// </summary>
        private Microsoft.Graph.Models.MailFolder GetMailFolder(GraphServiceClient graphClientToUse, FolderDefinition folderDefinition, string vaultGuid)
        {
            string propertyKey = BuildPropertyKeyFromVaultGuid(vaultGuid);
            try
            {
                // apparently there is no 'real' way to set the name for a legacy extended property when expanding the response, so THIS is the only way
                return
                    graphClientToUse.Users[folderDefinition.UserId].MailFolders[folderDefinition.FolderId]
                    .GetAsync(builder => builder.QueryParameters.Expand = new string[] { $"singleValueExtendedProperties($filter=id eq '{propertyKey}')" })
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception ex)
            {
                // Any Graph failure, including during an update, is logged with the same text and
                // rethrown as a generic error.
                Logger.Error(ex, $"Failed to create folder rule.");
                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }
        }

        [VaultExtensionMethod("get_folder_rule", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.PermanentUserIdentity)]
        private string GetFolderRule(EventHandlerEnvironment env)
        {
            // The read methods refuse to run without a valid license.
            if (!ValidLicense)
            {
                Logger.Warn($"No valid license.");
                throw new Exception(ErrorMessages.InvalidLicense);
            }
            Logger.Info($"Processing VEM: get_folder_rule");

            // Input is deserialized directly rather than through ValidateAndDeserializeInput.
            var request = JsonSerializer.Deserialize<GetFolderRuleRequest>(env.Input);
            StoredRuleDefinition ruleDefinition = null;
            try
            {
                ruleDefinition = NamedValueStorageHelper.GetFolderRule(request.RuleId.ToString(), request.UserId, PermanentVault.NamedValueStorageOperations);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to get folder rule.");
                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }

            // A missing rule yields a response with a null RuleDefinition instead of an error.
            if (ruleDefinition == null)
            {
                return JsonSerializer.Serialize(new GetFolderRuleResponse
                {
                    RuleDefinition = null
                });
            }

            // Only the vault user stored with the rule may read it.
            if (ruleDefinition.MfilesUserId != env.CurrentUserID)
            {
                throw new Exception(ErrorMessages.WrongUserTriedToAccessFolderRule);
            }
            Logger.Info($"VEM: get_folder_rule, successfully retrieved folder rule from vault.");

            return JsonSerializer.Serialize(new GetFolderRuleResponse
            {
                RuleDefinition = ruleDefinition
            });
        }

        [VaultExtensionMethod("get_folder_rules", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.PermanentUserIdentity)]
        private string GetFolderRules(EventHandlerEnvironment env)
        {
            if (!ValidLicense)
            {
                Logger.Warn($"No valid license.");
                throw new Exception(ErrorMessages.InvalidLicense);
            }
            Logger.Info($"Processing VEM: get_folder_rules");

            var request = JsonSerializer.Deserialize<GetFolderRulesRequest>(env.Input);
            var rules = new List<RuleDefinitionWithRuleId>();

            bool isOboFlow = Configuration.OnBehalfOfFlowEnabled && !string.IsNullOrEmpty(request.GraphAccessToken);
            // Stays empty unless OwnerEmail is given; it is used only when the caller is not the
            // mailbox owner.
            HashSet<string> sharedFolders = new HashSet<string>();
            bool isSelf = false;
            if (isOboFlow)
            {
                var userGraphClient = ClientFactory.CreateGraphClientWithObo(
                        Configuration.TenantId,
                        Configuration.Authorization.ClientId,
                        Configuration.Authorization,
                        request.GraphAccessToken,
                        Configuration.RequestTimeout,
                        Logger);
                // For another mailbox, the owner's id replaces request.UserId and every folder id
                // the caller can list there is collected. isSelf is set when the owner is the
                // caller.
                if (!string.IsNullOrEmpty(request.OwnerEmail))
                {
                    var newUserId = userGraphClient.Users[request.OwnerEmail].GetAsync().GetAwaiter().GetResult().Id;
                    if (newUserId == userGraphClient.Me.GetAsync().GetAwaiter().GetResult().Id)
                    {
                        isSelf = true;
                    }
                    request.UserId = newUserId;
                    MailFolderCollectionResponse mailFolders = null;
                    var folderIds = new List<string>();
                    try
                    {
                        mailFolders = userGraphClient
                            .Users[newUserId]
                            .MailFolders
                            .GetAsync()
                            .GetAwaiter()
                            .GetResult();
                        AddFolderIds(userGraphClient, newUserId, null, mailFolders, folderIds);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Failed to fetch accessible folders for delegated user.");
                        throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
                    }

                    // Case-insensitive, so a folder id stored with different casing still matches.
                    sharedFolders = new HashSet<string>(folderIds, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    // For outlook we fetch all rules for the specific user. We specify this here instead if userId is "current-user"
                    isSelf = true;
                    // Without OwnerEmail, the caller's own Graph id replaces whatever UserId the
                    // request carried.
                    request.UserId = userGraphClient.Me.GetAsync().GetAwaiter().GetResult().Id;
                }
            }
            try
            {
                // All rules stored under the resolved user id are read; each name is a rule id and
                // each value is the rule's JSON.
                var ruleNames = NamedValueStorageHelper.GetAllFolderRules(request.UserId, PermanentVault.NamedValueStorageOperations);
                foreach (string name in ruleNames.Names)
                {
                    var ruleDefinition = JsonSerializer.Deserialize<StoredRuleDefinition>(ruleNames[name] as string);
                    // The subscription record is looked up for every rule because its FolderId
                    // drives the shared-folder check.
                    var subscription = NamedValueStorageHelper.GetUserSubscription(ruleDefinition.SubscriptionId, request.UserId, PermanentVault.NamedValueStorageOperations);
                    // Without OBO, a rule passes only when its vault user matches the caller. With
                    // OBO, a rule passes when the caller owns the mailbox or the rule's folder is
                    // in the collected set. For example, an OBO caller viewing another mailbox
                    // sees only rules on folders it could list.
                    if (isOboFlow || ruleDefinition.MfilesUserId == env.CurrentUserID)
                    {
                        if (!isOboFlow || isSelf || sharedFolders.Contains(subscription.FolderId))
                        {
                            var ruleToAdd = new RuleDefinitionWithRuleId(
                                ruleDefinition.PropertyValues,
                                ruleDefinition.EmailClassId,
                                ruleDefinition.SaveAttachments,
                                ruleDefinition.SubscriptionId,
                                name);
                            rules.Add(ruleToAdd);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to get folder rule.");
                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }

            // No matching rules yields a null list rather than an empty one.
            if (rules.Count == 0)
            {
                return JsonSerializer.Serialize(new GetFolderRulesResponse
                {
                    RuleDefinitions = null
                });
            }
            Logger.Info($"VEM: get_folder_rules, successfully retrieved folder rules from vault.");
            return JsonSerializer.Serialize(new GetFolderRulesResponse
            {
                RuleDefinitions = rules
            });

        }
    }
}
