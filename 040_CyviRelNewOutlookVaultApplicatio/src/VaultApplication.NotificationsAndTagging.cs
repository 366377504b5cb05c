using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using SolviVio;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using SolviVio.Core;
using MFilesAPI;
using Newtonsoft.Json;
using Extensions = CyviRel.NewOutlook.VaultApplication.Util.Extensions;
using System.Net.Mail;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using CyviRel.NewOutlook.VaultApplication.Dashboards;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using System.IO;
using CyviRel.NewOutlook.VaultApplication.Util;
using System.Diagnostics;
using CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving;
using Azure.Identity;
using Microsoft.Kiota.Abstractions.Authentication;
using CyviRel.NewOutlook.VaultApplication.Data;
using Microsoft.Graph.Models.ODataErrors;

namespace CyviRel.NewOutlook.VaultApplication
{
    /// <summary>
    /// New Outlook VAF Vault Application.
    /// </summary>
    public partial class VaultApplication : ConfigurableVaultApplicationBase<VaultAppConfiguration>
    {
        /// <summary>
        /// Id of the property holding the internet message id of a saved email.
        /// </summary>
        private const int InternetMessageIdPropertyDefId = 115;

        /// <summary>
        /// Id of the property holding the conversation id of a saved email.
        /// </summary>
        private const int ConversationIdPropertyDefId = 112;

        /// <summary>
        /// Id of the property holding the recipients of a saved email.
        /// </summary>
        private const int RecipientsPropertyDefId = 114;

        /// <summary>
        /// Anonymous extension method used to process outlook synchronization message push notifications.
        /// This method checks incoming notifications, logs details, and queues valid ones for processing.
        /// </summary>
        [VaultAnonymousExtensionMethod("new_message_notification")]
        private AnonymousExtensionMethodResult NewMessageNotificationWebhook(EventHandlerEnvironment env)
        {
            Logger.Trace($"Processing VAEM: new_message_notification");
            AnonymousExtensionMethodResult result = new AnonymousExtensionMethodResult();

            // The Validation token is present in the QueryString when initializing the subscription,
            // If it exists, no other processing is done.
            string validationToken = GetValidationToken(env.InputQueryString);

            // A non-empty token means Graph is validating a new subscription endpoint; the token
            // is echoed back as the raw response body and the request is not treated as a
            // notification.
            if (!string.IsNullOrEmpty(validationToken))
            {
                result.OutputBytesValue = Encoding.UTF8.GetBytes(validationToken);
                return result;
            }

			// Checked after the validation echo so subscriptions can still be created without a
			// license; notifications are then ignored.
			if (!ValidLicense)
			{
				Logger.Warn($"No valid license.");
				return result;
			}

			// Every parsing or queueing error is logged and swallowed so the endpoint always
			// returns a normal response.
			try
            {
                var json = Encoding.UTF8.GetString(env.InputBytes);

                ChangeNotificationCollection notificationCollection = JsonConvert.DeserializeObject<ChangeNotificationCollection>(json);
                var notificationList = new List<CustomMessageNotification>();

                // A null body or missing value list is treated as an empty batch.
                foreach (var notification in notificationCollection?.Value ?? new List<ChangeNotification>())
                {
                    if (IsValidMessageNotification(notification))
                    {
                        notificationList.Add(new CustomMessageNotification()
                        {
                            SubscriptionId = notification.SubscriptionId.ToString(),
                            ClientState = notification.ClientState,
                            Resource = notification.Resource
                        });
                    }
                    else
                    {
                        Logger.Warn($"Received invalid lifecycle notification.");
                    }
                }

                // All valid notifications from one request go into a single task; nothing is
                // queued when none pass validation.
                if (notificationList.Count > 0)
                {
                    TaskManager.AddTask(env.Vault, MessageNotificationsQueueId, MessageNotificationsTaskType, new GenericTaskDirective<List<CustomMessageNotification>>(notificationList));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"An error occurred when the new message notification request was processed.");
            }

            Logger.Trace($"VAEM: new_message_notification, successfully handled message notification.");
            return result;
        }

        /// <summary>
        /// Anonymous extension method used to process outlook subscription lifecycle notifications.
        /// This method checks incoming notifications, logs details, and queues valid ones for processing.
        /// </summary>
        [VaultAnonymousExtensionMethod("subscription_lifecycle_management")]
        private AnonymousExtensionMethodResult SubscriptionLifecycleManagement(EventHandlerEnvironment env)
        {
            Logger.Trace($"Processing VAEM: subscription_lifecycle_management");
            AnonymousExtensionMethodResult result = new AnonymousExtensionMethodResult();

            // The Validation token is present in the QueryString when initializing the subscription,
            // If it exists, no other processing is done.
            string validationToken = GetValidationToken(env.InputQueryString);

            // Same validation-token handshake as the message notification endpoint.
            if (!string.IsNullOrEmpty(validationToken))
            {
                result.OutputBytesValue = Encoding.UTF8.GetBytes(validationToken);
                return result;
            }

            if (!ValidLicense)
            {
                Logger.Warn($"No valid license.");
                return result;
            }

            try
            {
                var json = Encoding.UTF8.GetString(env.InputBytes);

                ChangeNotificationCollection notificationCollection =
                    JsonConvert.DeserializeObject<ChangeNotificationCollection>(json);
                var notificationList = new List<CustomLifeCycleNotification>();

                // A null collection or value list is treated as empty.
                foreach (var notification in notificationCollection?.Value ??
                                             new List<ChangeNotification>())
                {
                    // Only notifications passing IsValidLifeCycleNotification reach this point, so
                    // LifecycleEvent.Value below is never null.
                    if (IsValidLifeCycleNotification(notification))
                    {
                        notificationList.Add(new CustomLifeCycleNotification()
                        {
                            SubscriptionId = notification.SubscriptionId.ToString(),
                            ClientState = notification.ClientState,
                            Resource = notification.Resource,
                            LifecycleEvent = notification.LifecycleEvent.Value
                        });
                    }
                    else
                    {
                        Logger.Warn($"Received invalid lifecycle notification.");
                    }
                }

                if (notificationList.Count > 0)
                {
                    TaskManager.AddTask(env.Vault, LifeCycleNotificationsQueueId, LifeCycleNotificationsTaskType,
                        new GenericTaskDirective<List<CustomLifeCycleNotification>>(notificationList));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to handle subscription_lifecycle_management notifications.");
            }

            Logger.Trace($"VAEM: subscription_lifecycle_management, successfully handled lifecycle notification.");
            return result;
        }

        /// <summary>
        /// Returns the validation token query parameter string, or null.
        /// </summary>
        /// <param name="queryString"> The QueryString from which to retrieve the validation token </param>
        /// <returns> The Validation Token, or null if the Validation token is not contained in the QueryString </returns>
        private static string GetValidationToken(string queryString)
        {
            // Only the part after the first '?' is parsed; a query string with no '?' yields no
            // parameters and so no token. A null query string throws here.
            NameValueCollection queryParameters = HttpUtility.ParseQueryString(queryString.Contains('?') ? queryString.Split('?')[1] : string.Empty);

            return queryParameters["validationToken"];
        }

        /// <summary>
        /// Checks if a lifecyle notification is valid.
        /// </summary>
        /// <param name="notification"> The ChangeNotification body </param>
        /// <returns> True if the ChangeNotification meets the requirements </returns>
        private static bool IsValidLifeCycleNotification(ChangeNotification notification)
        {
            if (notification.SubscriptionId == null)
                return false;

            if (string.IsNullOrEmpty(notification.ClientState))
                return false;

            if (string.IsNullOrEmpty(notification.Resource))
                return false;

            // Only missed, subscription removed and reauthorization required events are accepted;
            // any other or absent event type is rejected.
            if (notification.LifecycleEvent == null || !notification.LifecycleEvent.Value.IsOneOf(
                    LifecycleEventType.Missed,
                    LifecycleEventType.SubscriptionRemoved,
                    LifecycleEventType.ReauthorizationRequired))
                return false;

            // A missing or default expiration time marks the notification invalid.
            if (notification.SubscriptionExpirationDateTime is null
                || notification.SubscriptionExpirationDateTime == default)
                return false;
            
            return true;
        }

        private static bool IsValidMessageNotification(ChangeNotification notification)
        {
            if (notification.SubscriptionId == null) return false;
            if (string.IsNullOrEmpty(notification.ClientState)) return false;
            if (string.IsNullOrEmpty(notification.Resource)) return false;
            // Only notifications for created messages are accepted; updates, deletions and
            // notifications without a change type are rejected.
            if (notification.ChangeType == null || notification.ChangeType.Value != Microsoft.Graph.Models.ChangeType.Created) return false;

            return true;
        }

        /// <summary>
        /// Renders Federated Authentication Scope dashboard.
        /// </summary>
        private FederatedAuthenticationScopeDashboardContentRenderer FederatedAuthenticationScopeDashboardContentRenderer { get; set; }

        /// <summary>
        /// Get the status dashboard
        /// </summary>
        /// <param name="context"> request context </param>
        /// <returns> List of dashboards </returns>
        public virtual IEnumerable<IDashboardContent> GetStatusDashboardRootItems(IConfigurationRequestContext context)
        {
            yield return GetFederatedAuthenticationScopeDashboardContent(context);
            yield return GetAddInSettingsDashboardContent(context);
        }
        
        /// <summary>
        /// Gets the set of Admin Configurations commands.
        /// </summary>
        /// <param name="context"> Request context containing useful information. </param>
        /// <returns> The commands. </returns>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            // Keeps the commands provided by the base class and adds this application's commands
            // after them.
            return new List<CustomDomainCommand>(base.GetCommands(context))
            {
                AddAvsAddInSettingsCommand.Create(),
                GenerateFederatedAuthenticationConfigurationsCommand.Create(), 
                RemoveOutlookScopeDashboardCommand.Create()
            };
        }
        
        /// <summary>
        /// Get the federated authentication scope dashboard.
        /// </summary>
        /// <param name="context"> request context </param>
        /// <returns> The dashboard </returns>
        private IDashboardContent GetFederatedAuthenticationScopeDashboardContent(IConfigurationRequestContext context)
        {
            return FederatedAuthenticationScopeDashboardContentRenderer.GetDashboardContent();
        }

        /// <summary>
        /// Get the add-in settings dashboard.
        /// </summary>
        /// <param name="context"> request context </param>
        /// <returns> The dashboard </returns>
        private IDashboardContent GetAddInSettingsDashboardContent(IConfigurationRequestContext context)
        {
            return AddInSettingsDashboardRenderer.GetDashboardContent();
        }

        /// <summary>
        /// Important ObjectType to be added is of email. This should trigger when new email gets created.
        /// </summary>
        /// <param name="env"> Environment variable </param>
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, ObjectType = (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
        void NewEmailObjectCreatedHandler(EventHandlerEnvironment env)
        {
            // Documents without an internet message id are not saved emails, so the handler exits
            // before doing any work.
            var internetMessageIdProperty = env.ObjVerEx.GetProperty(new MFIdentifier(InternetMessageIdPropertyDefId));
            if (internetMessageIdProperty == null)
                return;

            var internetMessageId = internetMessageIdProperty.GetValueAsUnlocalizedText();
            if (string.IsNullOrWhiteSpace(internetMessageId))
                return;

            Logger.Info($"Processing Event handler: NewEmailObjectCreatedHandler");

            var conversationIdProperty = env.ObjVerEx.GetProperty(new MFIdentifier(ConversationIdPropertyDefId));
            if (conversationIdProperty != null)
            {
                var existingConversationId = conversationIdProperty.GetValueAsUnlocalizedText();
                if (!string.IsNullOrWhiteSpace(existingConversationId))
                {
                    try
                    {
                        // The stored value is converted to a GUID; when conversion yields null the
                        // property is removed rather than left holding the unconverted value.
                        var guid = MessageSavingHelper.GetGuidFromConversationIndex(existingConversationId, Logger);
                        if (guid is not null)
                        {
                            // The new value is set on the loaded property and then written back
                            // explicitly, because the value came back read only.
                            conversationIdProperty.Value.SetValue(MFDataType.MFDatatypeText, guid);
                            // Update conversation id property value manually because it is loaded as read only from API values
                            env.Vault.ObjectPropertyOperations.SetProperty(env.ObjVer, conversationIdProperty);
                            // Set the "ConversationID" custom text property to the same value as the previous system field so that we can use it for the search mechanism
                            var conversationIdPropertyValue = Configuration.EmailPropertyMappings.GetConversationIdPropertyValue(guid);
                            // Mapping is optional; when configuration supplies no target property
                            // only the built-in conversation id is updated.
                            if (conversationIdPropertyValue != null)
                            {
                                env.Vault.ObjectPropertyOperations.SetProperty(env.ObjVer, conversationIdPropertyValue);
                            }
                        }
                        else
                        {
                            env.Vault.ObjectPropertyOperations.RemoveProperty(env.ObjVer, ConversationIdPropertyDefId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed conversation id repair is logged and does not stop recipient
                        // processing below.
                        Logger.Error($"Error while updating conversation Id property value: {ex}");
                    }
                }
            }

            var recipientsProperty = env.ObjVerEx.GetProperty(new MFIdentifier(RecipientsPropertyDefId));
            if (recipientsProperty == null)
                return;

            var outlookTagRecipients = recipientsProperty.GetValueAsUnlocalizedText();
            if (string.IsNullOrWhiteSpace(outlookTagRecipients))
                return;

            // Recipients are separated by ';'. Only addresses whose host is in the configured
            // organisation hosts are kept; malformed entries are logged and dropped instead of
            // failing the handler.
            var recipientEmails = outlookTagRecipients.Split(";".ToCharArray())
                .Where(email =>
                {
                    try
                    {
                        return Configuration.OrganizationEmailHosts.Contains(new MailAddress(email).Host);
                    }
                    catch (FormatException ex)
                    {
                        Logger.Warn($"Invalid email format. Exception: {ex}");
                        return false;
                    }
                    catch (ArgumentException ex)
                    {
                        Logger.Warn($"Invalid email format. Exception: {ex}");
                        return false;
                    }

                })
                .ToArray();

            // A single resolve task is queued holding every in-organisation recipient; group
            // expansion and batching happen later in that task.
            if (recipientEmails.Length > 0)
            {
                TaskManager.AddTask(
                    env.Vault,
                    ResolveGroupsAsRecipientQueueId,
                    ResolveGroupsAsRecipientTask,
                    new GenericTaskDirective<CategoryTaggingInfo>(
                        new CategoryTaggingInfo
                        {
                            InternetMessageId = internetMessageId,
                            Mailboxes = recipientEmails,
                            ObjId = env.ObjVer.ObjID.ID
                        }
                    )
                );
            }

            Logger.Info($"Event handler: NewEmailObjectCreatedHandler, DONE!");
        }

        /// <summary>
        /// Extended property identity for the object id, built from the upper-cased vault GUID.
        /// </summary>
        public static string ObjIdExtendedPropertyIdentity => $"String {VaultGuid.ToUpper()} Name ObjId";

        /// <summary>
        /// Finds all tasks in the queue with the specified states.
        /// </summary>
        /// <param name="queueId"> The task queue id in which the tasks are. </param>
        /// <param name="taskType"> The task type to filter which task should be returned. </param>
        /// <param name="mFTaskStates"> The state of the tasks to filter. </param>
        /// <returns> A list of tasks that meet the criteria. </returns>
        public List<TaskInfo<TaskDirective>> FindTasks(string queueId, string taskType, params MFTaskState[] mFTaskStates)
        {
            // Both the queue id and the task type are required; blank values are logged and then
            // rejected with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(queueId))
            {
                Logger.Error(
                    $"{nameof(queueId)} QueueId must have a value.");
                throw new ArgumentNullException(nameof(queueId), "QueueId must have a value.");
            }

            if (string.IsNullOrWhiteSpace(taskType))
            {
                Logger.Error(
                    $"{nameof(taskType)} Task type must have a value.");
                throw new ArgumentNullException(nameof(taskType), "Task type must have a value.");
            }

            var query = new TaskQuery();
            query.Queue(queueId);
            // The states are passed straight through; the result matches only tasks in the given
            // states.
            query.TaskState(mFTaskStates);
            query.TaskType(taskType);

            return query.FindTasks<TaskDirective>(TaskManager);
        }

        /// <summary>
        /// Cancel the future executions to assure that the happy path can complete.
        /// </summary>
        protected virtual void CancelFutureExecutions(string queueId, string taskType)
        {
            // Only waiting tasks are cancelled; tasks already running or finished are not touched.
            var failTasks = FindTasks(queueId, taskType, MFTaskState.MFTaskStateWaiting);

            foreach (var task in failTasks)
            {
                try
                {
                    // One failed cancellation is logged and the loop goes on to the remaining
                    // tasks.
                    this.PermanentVault.ApplicationTaskOperations.UpdateTask(task.TaskId, MFTaskState.MFTaskStateCanceled, "");
                }
                catch (Exception e)
                {
                    Logger.Error(e,
                        $"Error when cancel task with queueId {task.QueueId}, queueType {task.TaskType}, taskId {task.TaskId}");
                }
            }
        }

        /// <summary>
        /// Initializes the Task Manager with queues and task processor methods.
        /// </summary>
        protected override void InitializeTaskManager()
        {
            base.InitializeTaskManager();
        }

        [TaskProcessor(CategoryTaggingQueueId, UpdateEmailCategoryTagTaskType, TransactionMode = TransactionMode.Unsafe)]
        public void UpdateEmailCategoryTag(ITaskProcessingJob<GenericTaskDirective<CategoryTaggingInfo>> job)
        {
            var taggingInfo = job.Directive.Item1;
            // A null directive, no mailboxes, a blank message id or an object id below 1 leaves
            // nothing to tag, so the task completes without error rather than failing or retrying.
            if (taggingInfo == null
                || taggingInfo.Mailboxes.Length == 0
                || string.IsNullOrWhiteSpace(taggingInfo.InternetMessageId)
                || taggingInfo.ObjId < 1)
                return;

            if (graphClient == null)
            {
                Logger?.Error(
                    $"{ErrorMessages.CannotTagBecauseOfGraphClient}");
                throw new AppTaskException(TaskProcessingJobResult.Fail, ErrorMessages.CannotTagBecauseOfGraphClient);
            }

            try
            {
                foreach (var mailbox in taggingInfo.Mailboxes)
                {
                    // Mailboxes are tagged one at a time in order; a failure stops the loop, so a
                    // retried task repeats the mailboxes already processed.
                    UpdateEmailCategoryTagAsync(mailbox, taggingInfo.InternetMessageId, taggingInfo.ObjId).Wait();
                }
            }
            catch (AggregateException ex)
            {
                // Unwraps the exception from Wait so an AppTaskException thrown by the async call
                // keeps its Retry or Fail meaning. Rethrowing this way loses the original stack
                // trace, and mailboxes earlier in the loop stay tagged when a later one fails.
                throw ex.InnerException;
            }
        }

        [TaskProcessor(ResolveGroupsAsRecipientQueueId, ResolveGroupsAsRecipientTask, TransactionMode = TransactionMode.Unsafe)]
        public void ResolveGroupsAsRecipient(ITaskProcessingJob<GenericTaskDirective<CategoryTaggingInfo>> job)
        {
            var taggingInfo = job.Directive.Item1;
            // Same guard as the tagging task: malformed directives are dropped silently.
            if (taggingInfo == null
                || taggingInfo.Mailboxes.Length == 0
                || string.IsNullOrWhiteSpace(taggingInfo.InternetMessageId)
                || taggingInfo.ObjId < 1)
                return;

            // Without a Graph client neither group resolution nor tagging can run, so the task
            // fails outright instead of retrying.
            if (graphClient == null)
            {
                Logger?.Error(
                    $"{ErrorMessages.CannotTagBecauseOfGraphClient}");
                throw new AppTaskException(TaskProcessingJobResult.Fail, ErrorMessages.CannotTagBecauseOfGraphClient);
            }

            // Blocks on the async group resolution; any AppTaskException thrown inside
            // CollectEmailsAsync surfaces unwrapped, so the Retry or Fail result it carries
            // reaches the task framework directly.
            var emailSet = CollectEmailsAsync(taggingInfo.Mailboxes).GetAwaiter().GetResult();
            var mailboxes = new List<string>();

            // Recipients are batched ten at a time into separate tagging tasks, so one failing or
            // throttled mailbox retries only its own batch. Example: 23 resolved addresses give
            // tasks of 10, 10 and 3.
            foreach (var email in emailSet)
            {
                mailboxes.AddUnique(email);
                if (mailboxes.Count >= 10)
                {
                    TaskManager.AddTask(
                        job.Vault,
                        CategoryTaggingQueueId,
                        UpdateEmailCategoryTagTaskType,
                        new GenericTaskDirective<CategoryTaggingInfo>(
                            new CategoryTaggingInfo
                            {
                                InternetMessageId = taggingInfo.InternetMessageId,
                                Mailboxes = mailboxes.ToArray(),
                                ObjId = taggingInfo.ObjId
                            }
                        )
                    );
                    // The list is cleared after each batch is queued so the next task starts
                    // empty; the same list object is reused, which is why ToArray copies it into
                    // the directive first.
                    mailboxes.Clear();
                }
            }

            // Queues the final partial batch; when the count was an exact multiple of ten the list
            // is already empty and nothing more is queued.
            if (mailboxes.Count > 0)
            {
                TaskManager.AddTask(
                    job.Vault,
                    CategoryTaggingQueueId,
                    UpdateEmailCategoryTagTaskType,
                    new GenericTaskDirective<CategoryTaggingInfo>(
                        new CategoryTaggingInfo
                        {
                            InternetMessageId = taggingInfo.InternetMessageId,
                            Mailboxes = mailboxes.ToArray(),
                            ObjId = taggingInfo.ObjId
                        }
                    )
                );
            }
        }

        public async Task<HashSet<string>> CollectEmailsAsync(IEnumerable<string> emails)
        {
            try
            {
                // Both sets ignore case so the same address or group in different casing is
                // collected or expanded only once; handledGroups also stops a group that is
                // reached again from being resolved twice.
                var emailSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var handledGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var email in emails)
                {
                    await ResolveEmailOrGroupAsync(email, emailSet, handledGroups);
                }

                return emailSet;
            }
            catch (ODataError ex) when (ex.ResponseStatusCode == 429)
            {
                Logger.Warn(ex, $"We hit throttling and need to retry.");
                throw new AppTaskException(TaskProcessingJobResult.Retry, "Failed to resolve groups because of throttling.", ex);
            }
            catch (ODataError ex) when (ex.ResponseStatusCode == 404 || ex.ResponseStatusCode == 401 || ex.ResponseStatusCode == 403)
            {
                throw new AppTaskException(TaskProcessingJobResult.Fail, "Failed to resolve groups.", ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to resolve groups.");
                throw new AppTaskException(TaskProcessingJobResult.Retry, "Failed to resolve groups.", ex);
            }
        }
    }
}
