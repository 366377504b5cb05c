/*
 * Saves Outlook messages fetched through Microsoft Graph into an M-Files vault as documents, runs
 * background tasks that save tracked conversations from a user's sent items, and creates folder
 * rules. SaveMessage gets its property values from CollectProperties and creates a checked-out
 * document holding an empty eml placeholder. It uploads the message's MIME content into that
 * placeholder, adds non-inline attachments through CollectAttachments, and only then checks the
 * document in. ConversationHandlingBackgroundOperation reads conversation entries from named value
 * storage, queues saving tasks for them and requeues itself. CreateFolderRule stores a rule and
 * subscription in named value storage and tags the Graph mail folder with the new rule ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging.NLog;
using SolviVio;
using System.Net.Mail;
using MFilesAPI;
using SolviVio.Core;
using CyviRel.NewOutlook.VaultApplication.Util;
using Microsoft.Graph;
using Microsoft.Graph.Users;
using System.Linq;
using CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving;
using CyviRel.NewOutlook.VaultApplication.Data.AutomaticFolderSaving;
using Microsoft.Graph.Models;
using CyviRel.NewOutlook.VaultApplication.Data;
using System.Text.Json;
using Attachment = Microsoft.Graph.Models.Attachment;
using FileAttachment = Microsoft.Graph.Models.FileAttachment;
using ItemAttachment = Microsoft.Graph.Models.ItemAttachment;
using PropertyValue = CyviRel.NewOutlook.VaultApplication.JsonTypes.PropertyValue;
using CyviRel.NewOutlook.VaultApplication.JsonTypes;

namespace CyviRel.NewOutlook.VaultApplication
{
    public partial class VaultApplication : ConfigurableVaultApplicationBase<VaultAppConfiguration>
    {
        /// <summary>
        /// Returns the object ID of the new document. The message's Subject, Id and
        /// ConversationIndex are read without null checks, so the message must be non-null.
        /// </summary>
        private int SaveMessage(Vault vault, string userId, Message message, int emailClassId, PropertyValue[] metadataFilledByUser, int mfilesUserId)
        {
            // Inline attachments, such as images embedded in the body, are left out. A null
            // attachment collection gives an empty list.
            List<Attachment> attachments = (message?.Attachments?.FindAll(attachment => attachment.IsInline == false))?? new List<Attachment>();
            // With no remaining attachments the email becomes a single-file document. With two
            // attachments it becomes a multi-file document holding the eml plus two files.
            bool isSfd = attachments.Count == 0;

            SourceObjectFilesClass sourceFiles = new SourceObjectFilesClass();
            // The empty eml file gives the new object a file that the MIME content is later
            // written into.
            sourceFiles.AddEmptyFile(MessageSavingHelper.GetTitle(message.Subject), "eml");

            MFPropertyValuesBuilder propertyValueBuilder = CollectProperties(vault, message, emailClassId, isSfd, userId, metadataFilledByUser, mfilesUserId);
            
            ObjectVersionAndProperties objectVersionAndProperties;

            try
            {
                // The fifth argument (check-in) is false, so the object stays checked out while
                // files are uploaded, until CheckIn below.
                objectVersionAndProperties = vault.ObjectOperations.CreateNewObjectEx(
                    (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument,
                    propertyValueBuilder.Values,
                    sourceFiles,
                    isSfd,
                    false,
                    null);

                // The upload below reads Files[1], so the created version must contain the
                // placeholder file.
                if (objectVersionAndProperties.VersionData.FilesCount == 0)
                {
                    throw new Exception(ErrorMessages.NoFilesInCreatedDocument);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error when creating email object to vault.");
                throw;
            }

            var messageInfo = graphClient.Users[userId].Messages[message.Id];
            
            // 16 × 1024 = 16384 bytes per upload chunk.
            long ChunkSize = 16L * 1024L;
            var fileToVaultUploader = new FileToVaultUploader(vault, objectVersionAndProperties, ChunkSize);
            // Content is the message's MIME stream, read with a blocking wait.
            byte[] messageBytes = messageInfo.Content.GetAsync().Result.ToByteArray();
            // The M-Files Files collection is 1-based, so Files[1] is the eml placeholder. Its
            // file version is passed with null name and extension, whereas attachment uploads pass
            // a name and extension instead.
            fileToVaultUploader.UploadFileToDocument(messageBytes, null, null, objectVersionAndProperties.VersionData.Files[1].FileVer);

            // Attachments must be added before CheckIn, while the object is still checked out.
            CollectAttachments(message.Id, userId, attachments, fileToVaultUploader);

            try
            {
                // Check-in happens only after every upload has succeeded; an exception from an
                // upload leaves the object checked out.
                vault.ObjectOperations.CheckIn(objectVersionAndProperties.ObjVer);
                return objectVersionAndProperties.ObjVer.ObjID.ID;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error when creating email object to vault.");
                throw;
            }
        }

        /// <summary>
        /// Each attachment is fetched again from Graph by ID, using blocking waits, and its bytes
        /// are uploaded as an extra file of the same document. Types not matched by the switch are
        /// skipped silently.
        /// </summary>
        private void CollectAttachments(string messageId, string userId, List<Attachment> attachments, FileToVaultUploader fileToVaultUploader)
        {
            foreach(var attachment in attachments)
            {
                switch(attachment)
                {
                    case FileAttachment fileAttachment:
                        var fileAttach = graphClient.Users[userId].Messages[messageId].Attachments[attachment.Id].GetAsync().Result as FileAttachment;
                        // For "report.final.pdf" this gives name "report.final" and extension
                        // "pdf"; a name without a dot gives an empty extension.
                        string attachmentFilename = Path.GetFileNameWithoutExtension(fileAttach.Name);
                        string attachmentExtension = Path.GetExtension(fileAttach.Name).TrimStart('.');
                        fileToVaultUploader.UploadFileToDocument(fileAttach.ContentBytes, attachmentFilename, attachmentExtension);
          
                        break;

                    case ItemAttachment itemAttachment:
                        // Expanding the item with only its id selected is enough to tell what kind
                        // of item is attached.
                        var att = graphClient.Users[userId].Messages[messageId].Attachments[attachment.Id].GetAsync(config =>
                        {
                            config.QueryParameters.Expand = new string[]  {
                                "microsoft.graph.itemattachment/item($select=id)",
                            };
                        }).Result as ItemAttachment;

                        // Only attached messages are uploaded; any other item type falls through
                        // with nothing saved.
                        switch(att.Item)
                        {
                            case Message message:
                                var requestInformation = graphClient.Users[userId].Messages[messageId].Attachments[att.Id].ToGetRequestInformation();
                                // Replacing the query template with "/$value" turns the request
                                // into a fetch of the attachment's raw content, which for an
                                // attached message is its MIME body, saved below as eml.
                                requestInformation.UrlTemplate = requestInformation.UrlTemplate.Replace("{?%24select,%24expand}", "/$value");
                                var response = graphClient.RequestAdapter.SendPrimitiveAsync<Stream>(requestInformation).Result;
                                fileToVaultUploader.UploadFileToDocument(response.ToByteArray(), MessageSavingHelper.GetTitle(att.Name), "eml");
    
                                break;
                        }
                        break;

                    case ReferenceAttachment referenceAttachment:
                        // Link-type attachments are only logged, never uploaded.
                        Logger.Warn($"Unsupported attachment type: {referenceAttachment.OdataType}");
                        break;
                }
            }
        }

        /// <summary>
        /// Adds values in a fixed order: name and class, single-file flag, creator and modifier,
        /// then email addresses, message ID and conversation index, then configured mappings, then
        /// user-supplied metadata.
        /// </summary>
        private MFPropertyValuesBuilder CollectProperties(Vault vault, Message message, int emailClassId, bool isSfd, string mailbox, PropertyValue[] metadataFilledByUser, int mfilesUserId)
        {
            MFPropertyValuesBuilder propertyValueBuilder = new MFPropertyValuesBuilder(vault);

            string title = MessageSavingHelper.GetTitle(message.Subject);

            if (Configuration.TitleDatePrefixEnabled)
            {
                // Prefixes eight digits of the received date in yyyyMMdd form and a space, so a
                // subject "Invoice" becomes those digits followed by " Invoice".
                title = $"{message.ReceivedDateTime:yyyyMMdd} {title}";
            }

            // The title is written into whichever property the class uses as its name, with that
            // property's own data type.
            var emailClass = vault.ClassOperations.GetObjectClass(new MFIdentifier(emailClassId));
            var namePropertyDef = vault.PropertyDefOperations.GetPropertyDef(new MFIdentifier(emailClass.NamePropertyDef));
            propertyValueBuilder.Add(new MFIdentifier(emailClass.NamePropertyDef), namePropertyDef.DataType, title);
            propertyValueBuilder.SetClass(new MFIdentifier(emailClassId));
            propertyValueBuilder.SetSFD(isSfd);
            // Created-by and last-modified-by are set to the given M-Files user, not to the
            // identity that creates the object.
            propertyValueBuilder.SetLookup(new MFIdentifier((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy), mfilesUserId);
            propertyValueBuilder.SetLookup(new MFIdentifier((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy), mfilesUserId);

            var emailIdsToUpdate = new List<string>();

            // Collects the sender first, then To, Cc and Bcc; a null recipient list adds nothing.
            if (message?.From != null)
            {
                emailIdsToUpdate.Add(message.From.EmailAddress.Address);
            }

            emailIdsToUpdate.AddRange(message?.ToRecipients?.Select(r => r.EmailAddress.Address) ?? new List<string>());
            emailIdsToUpdate.AddRange(message?.CcRecipients?.Select(r => r.EmailAddress.Address) ?? new List<string>());
            emailIdsToUpdate.AddRange(message?.BccRecipients?.Select(r => r.EmailAddress.Address) ?? new List<string>());

            emailIdsToUpdate = emailIdsToUpdate.Distinct().ToList();
            // Keeps only addresses whose host is in OrganizationEmailHosts. An address that
            // MailAddress cannot parse throws a FormatException here.
            emailIdsToUpdate = emailIdsToUpdate.Where(mb => Configuration.OrganizationEmailHosts.Contains(new MailAddress(mb).Host)).ToList();

            if (emailIdsToUpdate.Count != 0)
            {
                string emailUsageString = string.Join(";", emailIdsToUpdate);
                propertyValueBuilder.Add(new MFIdentifier(PropertyDef.EmailUsed), MFDataType.MFDatatypeText, emailUsageString);
            }

            propertyValueBuilder.Add(new MFIdentifier(PropertyDef.EmailMessageId), MFDataType.MFDatatypeText, message.InternetMessageId);

            string conversationIndex = Convert.ToBase64String(message.ConversationIndex);
            const int MFIdMaxLength = 100;
            if (conversationIndex.Length > MFIdMaxLength)
            {
                // Truncates to a whole number of 4-character base64 groups: 100 % 4 = 0, so 100
                // characters are kept. An 80-byte index encodes to 108 characters and is cut to
                // 100; a 44-byte index (60 characters) is kept whole.
                var newLength = MFIdMaxLength - (MFIdMaxLength % 4);
                conversationIndex = conversationIndex.Substring(0, newLength);
            }

            propertyValueBuilder.Add(new MFIdentifier(PropertyDef.EmailInReplyTo), MFDataType.MFDatatypeMultiLineText, conversationIndex); //Will be saved as parent id

            if (Configuration.EmailPropertyMappings != null)
            {
                Configuration.EmailPropertyMappings.BuildPropertyValues(propertyValueBuilder, message);
            }

            // metadataFilledByUser is enumerated without a null check, so callers must pass an
            // array, even an empty one.
            foreach (var metadataProperty in metadataFilledByUser)
            {
                propertyValueBuilder.Add(new MFIdentifier(metadataProperty.PropertyDef), metadataProperty.Value.ToMFilesType());
            }

            return propertyValueBuilder;
        }

        [TaskProcessor(ConversationHandlingQueueId, ConversationHandlingTaskType, TransactionMode = TransactionMode.Unsafe)]
        public void ConversationHandlingBackgroundOperation(ITaskProcessingJob<TaskDirective> job)
        {
            Logger.Info($"Start conversation saving handling task.");

            // Schedule the next iteration.
            job.Completed += (a, b) =>
            {
                // Cancelling queued runs first keeps at most one future run of this task
                // scheduled.
                CancelFutureExecutions(ConversationHandlingQueueId, ConversationHandlingTaskType);
                Logger.Info($"Requeue conversation saving handling task. Next task runs: {DateTime.UtcNow.AddMinutes(this.Configuration.ConversationInterval)}");
                // Re-adds this task with the same directive ConversationInterval minutes after
                // completion; with an interval of 15 it runs again 15 minutes later.
                TaskManager.AddTask(this.PermanentVault, ConversationHandlingQueueId, ConversationHandlingTaskType, job.Directive, DateTime.UtcNow.AddMinutes(this.Configuration.ConversationInterval));
            };

            // New saving tasks are queued only when none are pending or in progress, so a
            // conversation is not queued twice while earlier work is running.
            if (FindTasks(ConversationSavingQueueId, ConversationSavingTaskType, MFTaskState.MFTaskStatePending, MFTaskState.MFTaskStateInProgress).Count == 0)
            {
                // Each stored name is a conversation GUID and its value is the user ID of the
                // mailbox to search.
                var conversations = NamedValueStorageHelper.GetAllConversations(job.Vault.NamedValueStorageOperations);
                if (conversations == null)
                {
                    Logger.Info($"No conversations found.");
                    return;
                }

                foreach (var conversation in conversations.Names)
                {
                    TaskManager.AddTask(job.Vault, ConversationSavingQueueId, ConversationSavingTaskType, new GenericTaskDirective<ConversationMessage>(new ConversationMessage { UserId = conversations.get_Value(conversation) as string, ConversationGuid = conversation }));
                }
            }
        }

        [TaskProcessor(ConversationSavingQueueId, ConversationSavingTaskType, TransactionMode = TransactionMode.Unsafe)]
        public async void ConversationSavingTask (ITaskProcessingJob<GenericTaskDirective<ConversationMessage>> job)
        {
            try
            {
                // A job without a directive item does nothing.
                if (job?.Directive?.Item1 == null) { return; }

                var userId = job.Directive.Item1.UserId;
                var conversationGuid = job.Directive.Item1.ConversationGuid;
                
                var messages = await graphClient.Users[userId].MailFolders["sentitems"].Messages.GetAsync(config =>
                {
                    // The doubled braces produce literal braces, so the filter matches a string
                    // extended property in the namespace GUID under the conversation's vault
                    // property name whose value is '1'.
                    config.QueryParameters.Filter = $"singleValueExtendedProperties/Any(ep: ep/id eq 'String {{{Constants.SingleValueExtendedPropertyNamespace}}} Name {ConversationSavingHelper.BuildPropertyNameForVault(conversationGuid)}' and ep/value eq '1')";
                });
                
                await ProcessMessages(messages, userId);

                // With a single page of results, the entry is removed right away; otherwise the
                // loop below removes it after the last page.
                if (messages?.OdataNextLink == null)
                {
                    NamedValueStorageHelper.RemoveConversation(job.Vault, conversationGuid);
                }

                while(messages?.OdataNextLink != null)
                {
                    var nextLink = messages.OdataNextLink;
                    // Each next page is fetched from the OdataNextLink URL returned by the
                    // previous page.
                    messages = await graphClient.Users[userId].MailFolders["sentitems"].Messages.WithUrl(nextLink).GetAsync();

                    await ProcessMessages(messages, userId);

                    if (messages?.OdataNextLink == null)
                    {
                        NamedValueStorageHelper.RemoveConversation(job.Vault, conversationGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown carrying MFErrorInvalidArgument.
                throw ex.WithError(MFError.MFErrorInvalidArgument);
            }
        }

        [VaultExtensionMethod("create_folder_rule", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone, VaultUserIdentity = EventHandlerVaultUserIdentity.ApplicationIdentityIfAvailable)]
        private string CreateFolderRule (EventHandlerEnvironment env)
        {
            Logger.Info($"Processing VEM: create_folder_rule");

            var request = ValidateAndDeserializeInput<CreateFolderRuleRequest>(env);
            // Validation runs before any Graph or vault change is made.
            ValidateClassConfiguration(request.RuleDefinition);

            var folder = GetMailFolder(graphClient, request.FolderDefinition, VaultGuid);

            // Any single-value extended property returned with the folder counts as an existing
            // rule.
            if (folder.SingleValueExtendedProperties != null && folder.SingleValueExtendedProperties.Count > 0)
            {
                Logger.Error($"create_folder_rule: Error when creating rule. There is already a rule found on folder.");
                throw new Exception(ErrorMessages.RuleAlreadyExists);
            }

            // This one GUID links the stored rule, the subscription entry and the folder's
            // extended property.
            Guid ruleId = Guid.NewGuid();

            var subscriptionDetails = new NamedValueStorageSubscription
            {
                RuleId = ruleId.ToString(),
                FolderId = request.FolderDefinition.FolderId,
                UserId = request.FolderDefinition.UserId,
                ClientStateSecret = request.ClientState
            };

            var transactionRunner = this.GetTransactionRunner();
            string response = string.Empty;

            try
            {
                // The Graph patch runs inside the delegate, after the storage writes, so a failing
                // patch makes the whole delegate throw.
                transactionRunner.RunNested(this.PermanentVault, (transactionalVault) =>
                {
                    NamedValueStorageHelper.AddNewFolderRule(new StoredRuleDefinition(request.RuleDefinition, env.CurrentUserID), ruleId.ToString(), request.FolderDefinition.UserId, transactionalVault.NamedValueStorageOperations);
                    NamedValueStorageHelper.AddSubscriptionForUser(subscriptionDetails, request.RuleDefinition.SubscriptionId, request.FolderDefinition.UserId, transactionalVault.NamedValueStorageOperations);

                    response = JsonSerializer.Serialize(new CreateFolderRuleResponse
                    {
                        RuleId = ruleId,
                        RuleDefinition = request.RuleDefinition
                    });
                    Logger.Info($"VEM: save_folder_rule, successfully saved folder rule to graph API & vault.");

                    //Store guid to mail folder
                    var folderInfo = graphClient.Users[request.FolderDefinition.UserId].MailFolders[request.FolderDefinition.FolderId];

                    var folderProperties = new Microsoft.Graph.Models.MailFolder
                    {
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
                        {
                            new SingleValueLegacyExtendedProperty
                            {
                                // The property key is derived from this vault's GUID, so each
                                // vault tags the folder under its own key, with the rule ID as the
                                // value.
                                Id =  BuildPropertyKeyFromVaultGuid(VaultGuid),
                                Value = ruleId.ToString()
                            }
                        }
                    };

                    folderInfo.PatchAsync(folderProperties).ConfigureAwait(false).GetAwaiter().GetResult();
                });

                return response;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to create new rule.");
                // The original exception is only logged; the caller receives a generic error
                // message.
                throw new Exception(ErrorMessages.FailedToHandleFolderRuleOperation);
            }
        }
    }
}
