/*
 * Background task processors and helpers that keep Microsoft Graph mail subscriptions alive and
 * turn their notifications into saved vault objects. Incoming batches of lifecycle and message
 * notifications are checked against subscription records in named value storage, matching both
 * subscription ID and client-state secret, and each accepted entry is queued as its own task.
 * Lifecycle tasks renew or recreate the Graph subscription and rewrite its stored record, while
 * message tasks fetch the message under its stored folder rule, skip duplicates and save it. A
 * validation task probes each stored subscription and recreates those Graph answers with 404. All
 * Graph calls go through the shared graphClient field, and the synchronous processors block on its
 * asynchronous calls. Two async helpers expand a group address into member addresses and tag a
 * saved message with a category and object ID.
 */
using SolviVio;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Core;
using SolviVio.MultiserverMode;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using CyviRel.NewOutlook.VaultApplication.Data;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json;
using Microsoft.Graph.Models;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ODataError = Microsoft.Graph.Models.ODataErrors.ODataError;
using CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving;
using System.Web;
using CyviRel.NewOutlook.VaultApplication.Util;
using Subscription = Microsoft.Graph.Models.Subscription;
using Environment = System.Environment;
using SolviVio.Configuration.Logging.NLog;
using System.Text.RegularExpressions;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using CyviRel.NewOutlook.VaultApplication.Analytics;
using Microsoft.Kiota.Abstractions.Authentication;
using Azure.Identity;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Microsoft.Graph.Users.Item.Messages;
using NLog;

namespace CyviRel.NewOutlook.VaultApplication
{
    public partial class VaultApplication : ConfigurableVaultApplicationBase<VaultAppConfiguration>
    {
        /// <summary>
        /// Fills emailSet in place, either with the address itself or, when it names a qualifying
        /// group, with the mail of each member user whose host is in
        /// Configuration.OrganizationEmailHosts, recursing into nested groups. handledGroups
        /// records group IDs already expanded, so a group reached twice, or groups that contain
        /// each other, are walked only once.
        /// </summary>
        private async Task ResolveEmailOrGroupAsync(string email, HashSet<string> emailSet, HashSet<string> handledGroups)
        {
            Microsoft.Graph.Models.Group group;
            try
            {
                // Looks up a group whose mail equals the address. Single quotes are doubled so the
                // address stays inside the OData string literal, e.g. o'neil@x becomes o''neil@x.
                var searchResults = await graphClient.Groups.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Select = new[]
                    {
                        "id",
                        "mail",
                        "mailEnabled",
                        "groupTypes"
                    };
                    requestConfiguration.QueryParameters.Filter = "mail eq '" + email?.Replace("'", "''") + "'";
                });

                // Only the first match is used; no match means the address is a plain mailbox and
                // it is kept as given.
                group = searchResults?.Value?.FirstOrDefault();

                if (group == null)
                {
                    emailSet.Add(email);
                    return;
                }
            }
            catch (ODataError odataEx) when (odataEx.ResponseStatusCode == 403)
            {
                // A 403 means groups cannot be read, so the address is kept unexpanded instead of
                // failing; any other error propagates to the caller.
                Logger.Warn($"Failed to resolve group due to insufficient privileges.");
                emailSet.Add(email);
                return;
            }

            // handledGroups.Add returns false for an ID already seen, which stops repeated work
            // and endless recursion. A null MailEnabled counts as not enabled, since !null ?? true
            // is true. Groups that repeat, are not mail-enabled or have more than one group type
            // add nothing to emailSet, not even their own address.
            if (!handledGroups.Add(group.Id) ||
                (!group.MailEnabled ?? true) ||
                group.GroupTypes.Count > 1)
            {
                return;
            }

            // Only mail is selected for members; users and nested groups are told apart below by
            // their runtime type.
            var membersResponse = await graphClient.Groups[group.Id].Members
                .GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Select = new[] { "mail" };
                });

            // Members come in pages; each pass handles one page and then follows OdataNextLink
            // until a page arrives without one.
            while (membersResponse?.Value != null)
            {
                foreach (var member in membersResponse.Value)
                {
                    if (member is User user)
                    {
                        if (!string.IsNullOrEmpty(user.Mail) &&
                            Configuration.OrganizationEmailHosts.Contains(new System.Net.Mail.MailAddress(user.Mail).Host))
                        {
                            emailSet.Add(user.Mail);
                        }
                        continue;
                    }

                    // Member types other than users and groups are ignored.
                    if (member is Microsoft.Graph.Models.Group nestedGroup)
                    {
                        // A nested group is resolved by its mail with the same two sets, so its
                        // members merge into the same result.
                        await ResolveEmailOrGroupAsync(nestedGroup.Mail, emailSet, handledGroups);
                    }
                }

                if (string.IsNullOrEmpty(membersResponse.OdataNextLink))
                {
                    break;
                }

                // WithUrl uses the full next-page link returned by Graph; Select is passed again
                // for the request.
                membersResponse = await graphClient.Groups[group.Id].Members
                    .WithUrl(membersResponse.OdataNextLink)
                    .GetAsync(requestConfiguration =>
                    {
                        requestConfiguration.QueryParameters.Select = new[] { "mail" };
                    });
            }
        }

        /// <summary>
        /// Finds the message in the mailbox by internet message ID and makes sure it carries the
        /// saved category and the object ID extended property set to objId. Graph failures map to
        /// task results: 404 is only logged, 429 and other errors request a retry, 401 and 403 are
        /// fatal.
        /// </summary>
        private async Task UpdateEmailCategoryTagAsync(string mailbox, string internetMessageId, int objId)
        {
            try
            {
                var messageResponse = await graphClient.Users[mailbox].Messages.GetAsync(requestConfiguration =>
                {
                    // Quotes are doubled so the ID stays inside the OData string literal.
                    requestConfiguration.QueryParameters.Filter = "internetMessageId eq '" + internetMessageId?.Replace("'", "''") + "'";

                    // Expanding only the property with the object ID identity lets
                    // ContainsObjectIdProperty check it without another request.
                    string expandPropertiesStatement =
                       "singleValueExtendedProperties($filter=id eq '" +
                       ObjIdExtendedPropertyIdentity + "')";
                    requestConfiguration.QueryParameters.Expand = new[] { expandPropertiesStatement };
                });
                // No matching message means nothing to tag, and the method returns without error.
                if (messageResponse.Value.Count == 0)
                {
                    return;
                }

                bool success = false;
                // Several messages can match; each one whose InternetMessageId equals the argument
                // exactly is examined, and one tagged message is enough for success.
                foreach (var message in messageResponse?.Value ?? new List<Message>())
                {
                    if (message.InternetMessageId != internetMessageId)
                    {
                        continue;
                    }

                    // A message already carrying both markers needs no patch.
                    if (message.ContainsCyvirelCategory() && message.ContainsObjectIdProperty())
                    {
                        success = true;
                    }
                    else if (await TrySetCategoryAndObjectIdToMessageAsync(message, mailbox, objId))
                    {
                        success = true;
                    }
                }
                if(!success)
                {
                    // This plain Exception is caught by the general handler below and so becomes a
                    // retry.
                    throw new Exception(ErrorMessages.FailedToSetMessageCategory);
                }

            }
            catch (ODataError odataEx) when (odataEx.ResponseStatusCode == 404)
            {
                // The mailbox or message was not found; this is only logged and the task completes
                // normally.
                Logger.Warn(odataEx, $"Failed to set category.");
            }
            catch (ODataError odataEx) when (odataEx.ResponseStatusCode == 429)
            {
                Logger.Warn(odataEx, $"We hit throttling and need to retry.");

                // AppTaskException with Retry hands the job back to the task queue to be tried
                // again.
                throw new AppTaskException(
                    TaskProcessingJobResult.Retry,
                    "Failed to set category because of throttling.",
                    odataEx);
            }
            catch (ODataError odataEx) when (odataEx.ResponseStatusCode == 401 ||
                                             odataEx.ResponseStatusCode == 403)
            {
                // Authentication and permission failures are reported as Fatal, so the job is not
                // retried.
                throw new AppTaskException(TaskProcessingJobResult.Fatal,
                  "Failed to set category.", odataEx);
            }
            catch (Exception ex)
            {
                // Every other exception, including the failure raised above when no message could
                // be tagged, is logged and turned into a retry.
                Logger.Error(ex, $"Failed to set category.");
                throw new AppTaskException(TaskProcessingJobResult.Retry,
                  "Failed to set category.", ex);
            }
        }

        /// <summary>
        /// Adds whichever of the saved category and the object ID property is missing, with a
        /// single PATCH. Returns true when nothing was missing or when the message returned by the
        /// PATCH has the category; any exception is logged and yields false, leaving the caller to
        /// decide how to fail.
        /// </summary>
        private async Task<bool> TrySetCategoryAndObjectIdToMessageAsync(Message message, string mailbox, int objId)
        {
            bool success = false;

            try
            {
                var categories = message.Categories ?? new List<string>();
                var extendedProperties = message.SingleValueExtendedProperties ?? new List<SingleValueLegacyExtendedProperty>();

                // The patch body holds only categories and extended properties, so no other
                // message field is sent; the lists are copied, so the fetched message is left
                // unchanged.
                var msgCopy = new Message
                {
                    Categories = new List<string>(categories),
                    SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>(extendedProperties)
                };

                var needsPatch = false;

                if (!msgCopy.ContainsCyvirelCategory())
                {
                    // Existing categories are carried over and the saved category appended, since
                    // the list sent replaces the message's categories.
                    msgCopy.Categories.Add(SavedToMFilesCategory);
                    needsPatch = true;
                }

                if (!msgCopy.ContainsObjectIdProperty())
                {
                    // The property list is replaced by just the object ID entry, whose value is
                    // the decimal text of objId, e.g. 1234 becomes "1234".
                    msgCopy.SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                    {
                        new SingleValueLegacyExtendedProperty
                        {
                            Id = $"{ObjIdExtendedPropertyIdentity}",
                            Value = objId.ToString()
                        }
                    };
                    needsPatch = true;
                }

                if (needsPatch)
                {
                    var patched = await graphClient.Users[mailbox].Messages[message.Id].PatchAsync(msgCopy);
                    // Success is judged only by the category on the returned message; the object
                    // ID property is not checked here.
                    if(!patched.ContainsCyvirelCategory())
                    {
                        return success;
                    }
                    success = true;
                }
                else
                {
                    // Nothing was missing, so the message is already fully tagged.
                    success = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed here, so a failed patch reaches the caller as false.
                Logger.Error(ex);
            }
            return success;
        }

        //--------------------------------------------------------------------
        // Task processing method (this is a `Task processor` and also a delegate, i.e. `ITaskDelegate`).
        //--------------------------------------------------------------------
        /// <summary>
        /// Task processing method for subscription validation queue entries.
        /// </summary>
        /// <param name="job">The background job details.</param>
        [TaskProcessor(
            queueId: "NewOutlook.VaultApplication.SubscriptionValidation",
            type: "ValidateSubscription",
            TransactionMode = TransactionMode.Unsafe
        )]
        public void ProcessSubscriptionsValidationTask(ITaskProcessingJob<TaskDirective> job)
        {
            Logger.Info($"Subscriptions validation processing.");
            // With Unsafe transaction mode the job holds no vault transaction; the runner opens
            // one per recreated subscription, so a failure for one subscription leaves the others'
            // storage updates in place.
            IVaultTransactionRunner transactionRunner = GetTransactionRunner();

            // All records are read once up front; their names are the Graph subscription IDs
            // probed below.
            var subscriptions = NamedValueStorageHelper.GetAllSubscriptions(job.Vault.NamedValueStorageOperations);
            var subscriptionNames = subscriptions.Names;

            var baseUrl = SolviVio.Common.UrlHelper.GetBaseUrlForVnextWebAccess(job.Vault);

            foreach (string subscriptionId in subscriptionNames)
            {
                bool isExpired = false;

                try
                {
                    // A one-second pause before each lookup spaces out requests, e.g. 30 stored
                    // subscriptions make the job last at least 30 seconds.
                    Thread.Sleep(1000);
                    // Only a 404 marks the subscription as expired; any other failure is logged
                    // and the subscription is left untouched in this run.
                    graphClient.Subscriptions[subscriptionId].GetAsync().GetAwaiter().GetResult();
                }
                catch (ODataError odataEx)
                    when (odataEx.ResponseStatusCode == 404)
                {
                    isExpired = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Failed to get subscription status correctly.");
                }

                if (!isExpired)
                {
                    // A subscription Graph still returns needs no action.
                    continue;
                }

                try
                {
                    transactionRunner.Run(vault =>
                    {
                        // The record is read again inside the transaction instead of reusing the
                        // snapshot above.
                        NamedValueStorageSubscription namedValueStorageSubscription =
                            NamedValueStorageHelper.GetSubscription(subscriptionId, vault.NamedValueStorageOperations);
                        ReCreateSubscription(namedValueStorageSubscription, subscriptionId, vault.NamedValueStorageOperations, baseUrl);
                    });
                }
                catch (Exception ex)
                {
                    // Failures are logged per subscription and the loop moves on.
                    Logger.Error(ex, $"Failed to renew subscription.");
                }
            }
        }

        [TaskProcessor(
           queueId: "NewOutlook.VaultApplication.LifeCycleNotifications",
           type: "LifeCycleNotifications",
           TransactionMode = TransactionMode.Unsafe
         )]
        public void ProcessLifeCycleNotificationsTask(ITaskProcessingJob<GenericTaskDirective<List<CustomLifeCycleNotification>>> job)
        {
            // A null list in the directive is treated as empty.
            var notifications = job.Directive.Item1 ?? new List<CustomLifeCycleNotification>();

            foreach (var notification in notifications)
            {
                // The owning user is found from the subscription ID, then used with it to load the
                // stored record.
                string userId = NamedValueStorageHelper.GetUserId(notification.SubscriptionId, job.Vault.NamedValueStorageOperations);
                if (userId == null)
                {
                    Logger.Warn($"Unknown user for subscription: {notification.SubscriptionId}");
                    continue;
                }

                var namedValueStorageSubscription = NamedValueStorageHelper.GetUserSubscription(
                    notification.SubscriptionId,
                    userId,
                    job.Vault.NamedValueStorageOperations);

                // A notification is accepted only when its clientState equals the stored secret;
                // unknown subscriptions and mismatched secrets are logged and skipped.
                if (namedValueStorageSubscription == null || notification.ClientState != namedValueStorageSubscription.ClientStateSecret)
                {
                    Logger.Warn($"Unknown subscription notification: {notification.SubscriptionId}");
                    continue;
                }

                // Each accepted notification becomes its own task with the stored record attached,
                // so one failing lifecycle action does not block the rest of the batch.
                TaskManager.AddTask(
                    job.Vault,
                    NotificationHandlingQueueId,
                    NotificationHandlingTaskType,
                    new GenericTaskDirective<TaskProcessorNotification>(
                        new TaskProcessorNotification 
                        { 
                            CustomLifeCycleNotification = notification,
                            NamedValueStorageSubscription = namedValueStorageSubscription
                        }));
            }
        }

        [TaskProcessor(
            queueId: NotificationHandlingQueueId,
            type: NotificationHandlingTaskType,
            TransactionMode = TransactionMode.Unsafe
        )]
        public void ProcessLifeCycleNotificationTask(ITaskProcessingJob<GenericTaskDirective<TaskProcessorNotification>> job)
        {
            // The record comes from the directive as captured when the task was queued, not from
            // storage.
            var notification = job.Directive.Item1.CustomLifeCycleNotification;
            var namedValueStorageSubscription = job.Directive.Item1.NamedValueStorageSubscription;

            switch (notification.LifecycleEvent)
            {
                // Reauthorization only extends the expiry of the same subscription.
                case LifecycleEventType.ReauthorizationRequired:
                    Logger.Debug($"LifecycleEvent: {notification.LifecycleEvent}");
                    RenewSubscription(notification.SubscriptionId.ToString(), namedValueStorageSubscription, job.Vault.NamedValueStorageOperations);
                    break;

                // A removed subscription is replaced by a new one with a new secret, and the
                // record is moved to the new ID.
                case LifecycleEventType.SubscriptionRemoved:
                    string baseUrl = SolviVio.Common.UrlHelper.GetBaseUrlForVnextWebAccess(job.Vault);

                    ReCreateSubscription(
                        namedValueStorageSubscription,
                        notification.SubscriptionId.ToString(),
                        job.Vault.NamedValueStorageOperations,
                        baseUrl);
                    break;
                // Missed events are only logged; other event values fall through the switch.
                // Exceptions from renewing or recreating propagate to the task framework.
                case LifecycleEventType.Missed:
                    Logger.Debug($"LifecycleEvent: {notification.LifecycleEvent}");
                    break;
            }
        }

        [TaskProcessor(
           queueId: "NewOutlook.VaultApplication.MessageNotifications",
           type: "MessageNotifications",
           TransactionMode = TransactionMode.Unsafe
         )]
        public void ProcessMessageNotificationsTask(ITaskProcessingJob<GenericTaskDirective<List<CustomMessageNotification>>> job)
        {
            // A null list in the directive is treated as empty.
            var notifications = job.Directive.Item1 ?? new List<CustomMessageNotification>();

            foreach (var notification in notifications)
            {
                try
                {
                    // The user ID is parsed from the notification's resource path and, with the
                    // subscription ID, selects the stored record.
                    var namedValueStorageSubscription = NamedValueStorageHelper.GetUserSubscription(
                     notification.SubscriptionId.ToString(),
                     SubscriptionHelper.ParseUserId(notification.Resource),
                     job.Vault.NamedValueStorageOperations);

                    // The clientState must match the stored secret; otherwise the notification is
                    // logged and skipped.
                    if (namedValueStorageSubscription == null || 
                        namedValueStorageSubscription.ClientStateSecret != notification.ClientState)
                    {
                        Logger.Warn($"Unknown subscription notification: {notification.SubscriptionId}");
                        continue;
                    }

                    // The save task carries only the message ID, user and rule ID; the rule itself
                    // is read when the task runs.
                    TaskManager.AddTask(
                        job.Vault,
                        MessageSavingQueueId,
                        MessageSavingTaskType,
                        new GenericTaskDirective<NewMessage>(
                            new NewMessage
                            {
                                MessageId = SubscriptionHelper.ParseMessageId(notification.Resource),
                                UserId = namedValueStorageSubscription.UserId,
                                RuleId = namedValueStorageSubscription.RuleId
                            }));
                }
                catch (Exception ex)
                {
                    // A failure for one notification, including parsing or queueing, is logged and
                    // the loop continues with the next.
                    Logger.Error(ex, $"Failed to handle message notification.");
                }
            }
        }

        /// <summary>
        /// Creates a new Graph subscription for new messages in the record's folder, with a fresh
        /// secret, then moves the record from the old subscription ID to the new one. If the
        /// storage update fails, the new subscription is deleted and the error rethrown, so no
        /// subscription is left without a record.
        /// </summary>
        private void ReCreateSubscription(
            NamedValueStorageSubscription namedValueStorageSubscription,
            string subscriptionId,
            VaultNamedValueStorageOperations valueStorageOperations,
            string baseUrl)
        {
            string clientStateSecret = SubscriptionHelper.GenerateSecureToken(32);
            // The record is changed before posting, so the secret sent as clientState is the one
            // stored afterwards.
            namedValueStorageSubscription.ClientStateSecret = clientStateSecret;

            // For user u1 and folder f1 the resource is /users/u1/mailFolders/f1/messages; expiry
            // is SubscriptionLifeTime minutes from now. baseUrl is joined directly to the webhook
            // paths, so it needs a trailing slash.
            var subscription = new Subscription
                        {
                            ChangeType = "created",
                            Resource = $"/users/" + 
                                     $"{namedValueStorageSubscription.UserId}" +
                                     $"/mailFolders/" + 
                                     $"{namedValueStorageSubscription.FolderId}" +
                                     $"/messages",
                            NotificationUrl = baseUrl + "webhook/new_message_notification",
                            ExpirationDateTime = DateTime.UtcNow.AddMinutes(SubscriptionLifeTime),
                            ClientState = namedValueStorageSubscription.ClientStateSecret,
                            LifecycleNotificationUrl = baseUrl + "webhook/subscription_lifecycle_management"
                        };

            // If the post fails it throws before storage is touched.
            Subscription result = graphClient.Subscriptions.PostAsync(subscription).GetAwaiter().GetResult();

            try
            {
                SubscriptionHelper.UpdateSubscriptionToNvs(subscriptionId, result.Id, namedValueStorageSubscription, valueStorageOperations);
            }
            catch (Exception)
            {
                // The compensating delete removes the subscription just created before the
                // original error is rethrown.
                graphClient.Subscriptions[result.Id].DeleteAsync().GetAwaiter().GetResult();
                throw;
            }
        }

        private void RenewSubscription(string subscriptionId, NamedValueStorageSubscription namedValueStorageSubscription,
            VaultNamedValueStorageOperations valueStorageOperations)
        {
            // The PATCH sends only the new expiry, SubscriptionLifeTime minutes from now.
            var subscription = new Subscription { ExpirationDateTime = DateTime.UtcNow.AddMinutes(SubscriptionLifeTime) };
            var updatedSubscription = graphClient.Subscriptions[subscriptionId].PatchAsync(subscription).GetAwaiter().GetResult();

            // If Graph returns a different ID, the stored record is moved to it; on failure that
            // subscription is deleted and the error rethrown.
            if (updatedSubscription.Id != subscriptionId)
            {
                try
                {
                    SubscriptionHelper.UpdateSubscriptionToNvs(subscriptionId, updatedSubscription.Id, namedValueStorageSubscription, valueStorageOperations);
                }
                catch (Exception ex)
                {
                    graphClient.Subscriptions[updatedSubscription.Id].DeleteAsync().GetAwaiter().GetResult();
                    Logger.Error(ex, $"Failed to renew subscription.");
                    throw;
                }
            }

            Logger.Info($"Subscription {updatedSubscription.Id} was renewed successfully.");
        }

        [TaskProcessor(
            queueId: MessageSavingQueueId,
            type: MessageSavingTaskType,
            TransactionMode = TransactionMode.Unsafe
        )]
        private void ProcessMessageSavingTask(ITaskProcessingJob<GenericTaskDirective<NewMessage>> job)
        {
            Logger.Info($"Starting message saving. ID: {job.TaskInfo.TaskID}");

            try
            {
                NewMessage newMessage = job.Directive.Item1;

                // The folder rule is loaded by rule ID and user from the directive; it decides the
                // attachment expansion and the save parameters.
                StoredRuleDefinition folderRule =
                    NamedValueStorageHelper.GetFolderRule(newMessage.RuleId, newMessage.UserId, job.Vault.NamedValueStorageOperations);

                // .Result blocks on the call, so its failures arrive wrapped in an
                // AggregateException, unwrapped below.
                Message savedMessage = graphClient.Users[newMessage.UserId].Messages[newMessage.MessageId].GetAsync(requestConfiguration =>
                {
                    var queryExpandStatements = new List<string>()
                    {
                        "singleValueExtendedProperties($filter=id eq 'Integer 0x36')"
                    };
                    // Attachments are expanded only when the rule saves them, and only with their
                    // id and inline flag.
                    if (folderRule.SaveAttachments)
                    {
                        queryExpandStatements.Add("attachments($select=id,isinline)");
                    }
                    requestConfiguration.QueryParameters.Expand = queryExpandStatements.ToArray();
                }).Result;

                // check if duplicate
                Tuple<bool, int> emailCheckResult =
                    MessageSavingHelper.DetectDuplicateEmails(job.Vault, savedMessage.InternetMessageId);
                // When Item1 is true the message is treated as a duplicate: nothing is saved and
                // the task completes without retry.
                if (!emailCheckResult.Item1)
                {
                    // The new object uses the rule's class, property values and user.
                    var objId = SaveMessage(
                        job.Vault,
                        newMessage.UserId,
                        savedMessage,
                        folderRule.EmailClassId,
                        folderRule.PropertyValues,
                        folderRule.MfilesUserId);

                    Logger.Info($"Message saved successfully.");
                    // The analytics event records the ID of the saved object.
                    analyticsService.CreateEvent(AnalyticsEvents.EmailSavedWithFolderRule)
                        .WithProperty(AnalyticsProperties.ObjectId, objId)
                        .Send();
                }
                else
                {
                    Logger.Warn($"Duplicate message found. Failed to save message.");
                }
            }
            catch (AppTaskException)
            {
                // An AppTaskException already carries its result and is rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Throttling, server errors and passing network failures (also when wrapped by a
                // blocking wait) requeue the task; other errors are only logged.
                Logger.Error(ex, $"Fail so save message");
                // GetBaseException unwraps an AggregateException to its innermost cause, e.g. an
                // ODataError with status 503 inside one still leads to a retry.
                var cause = (ex as AggregateException)?.GetBaseException() ?? ex;
                if (cause is AppTaskException appTaskEx)
                {
                    // An AppTaskException that arrived wrapped keeps its own result.
                    throw appTaskEx;
                }
                // For example 429 or 502 requeue the task, while a 400 is only logged and the task
                // completes.
                if ((cause is ODataError odataEx &&
                     (odataEx.ResponseStatusCode == 429 || odataEx.ResponseStatusCode >= 500)) ||
                    cause is HttpRequestException ||
                    cause is TaskCanceledException)
                {
                    throw new AppTaskException(TaskProcessingJobResult.Retry,
                      "Failed to save message.", ex);
                }
            }
        }
    }
}
