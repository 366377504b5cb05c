/*
 * Processes queued conversation-saving jobs, builds the configuration dashboard, and expands a
 * group email address into its members' addresses. For a job, the stored rule for the user's
 * conversation is read from named value storage as JSON. Microsoft Graph is then queried for
 * messages in that conversation newer than the last save, and each eligible message is saved to
 * the vault. The rule's timestamps are written back afterwards. Dashboard sections are built one
 * by one, and a section that throws becomes an error panel. Group expansion recurses through
 * nested groups, sharing one address set and one set of visited group ids.
 */
using CyviRel.Analytics;
using CyviRel.NewOutlook.VaultApplication.Analytics;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving;
using Microsoft.Graph.Models;
using MFilesAPI;
using CyviRel.NewOutlook.VaultApplication.Util;
using SolviVio.AppTasks;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Extensions;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Extensions.Dashboards;
using Group = Microsoft.Graph.Models.Group;
using System.Net.Mail;
using System.Linq;

namespace CyviRel.NewOutlook.VaultApplication
{
    public partial class VaultApplication
        : ConfigurableVaultApplicationBase<VaultAppConfiguration>
    {
        #region TaskProcessors

        /// <summary>
        /// Declared async void, so the caller cannot await or observe it; every exception is caught
        /// by the outer handler and only logged.
        /// </summary>
        private async void GenericTaskQueueProcessor(ITaskProcessingJob<GenericTaskDirective<ConversationMessage>> job)
        {
            try
            {
                StoredConversationRuleDefinition rule = null;
                var shouldUpdateRule = false;
                // Rules are stored per user and keyed by conversation guid; the stored value is a
                // JSON string.
                var namedValues = NamedValueStorageHelper.GetUserConversations(job.Directive.Item1.UserId, (job.Vault as IVault).NamedValueStorageOperations);
                if (namedValues.Contains(job.Directive.Item1.ConversationGuid))
                {
                    rule = JsonSerializer.Deserialize<StoredConversationRuleDefinition>(namedValues[job.Directive.Item1.ConversationGuid] as string);
                }
                // A missing rule only logs, and nothing is written back.
                if (rule == null)
                {
                    Logger.Info($"Rule not found for conversation guid: {job.Directive.Item1.ConversationGuid}");
                    return;
                }
                if (rule.Disabled)
                {
                    return;
                }

                // Starting value for tracking the newest received message when the rule has never
                // recorded one.
                var latestReceivedMessageTime = DateTime.Parse(StoredConversationRuleDefinition.DefaultDateTime);
                if (!string.IsNullOrEmpty(rule.LastReceivedMessage))
                {
                    // RoundtripKind keeps the UTC kind of an "o"-formatted string. If the last
                    // message arrived seven months ago, it is older than the six-month cutoff, so
                    // the rule is persisted as disabled and no messages are fetched.
                    latestReceivedMessageTime = DateTime.Parse(rule.LastReceivedMessage, null, System.Globalization.DateTimeStyles.RoundtripKind);
                    var sixMonthsOld = DateTime.UtcNow.AddMonths(-6);
                    if (latestReceivedMessageTime < sixMonthsOld)
                    {
                        Logger.Info($"Conversation with id {rule.ConversationId} disabled.");
                        rule.Disabled = true;
                        NamedValueStorageHelper.UpdateConversationRule(rule, namedValues[job.Directive.Item1.ConversationGuid], job.Directive.Item1.ConversationGuid, job.Directive.Item1.UserId, (job.Vault as IVault).NamedValueStorageOperations);
                        return;
                    }
                }

                Logger.Info($"ConversationId: {rule.ConversationId}, {rule.LastSavedEmail ?? StoredConversationRuleDefinition.DefaultDateTime}");
                var hasError = false;
                // Taken before the query. A message arriving while this job runs has a later
                // receivedDateTime than this value, so the next run still fetches it.
                var newLastSavedEmailDate = DateTime.UtcNow.ToString("o");
                var messages = await graphClient.Users[job.Directive.Item1.UserId].Messages.GetAsync(
                    requestConfiguration =>
                    {
                        // Only messages received strictly after LastSavedEmail match. When that is
                        // null, DateTime.MinValue in round-trip form is used, so the first run
                        // fetches the whole conversation.
                        requestConfiguration.QueryParameters.Filter = $"conversationId eq '{rule.ConversationId}' and receivedDateTime gt {rule.LastSavedEmail ?? DateTime.MinValue.ToString("o")}";
                        requestConfiguration.QueryParameters.Orderby = new[] { "receivedDateTime desc" };
                    });

                // Follows Graph paging: each pass handles one page, then moves on via
                // OdataNextLink.
                while (messages?.Value != null)
                {
                    foreach (var message in messages.Value)
                    {
                        try
                        {
                            Logger.Debug($"Message received: {message.ReceivedDateTime} Latest received: {latestReceivedMessageTime}");
                            // This check comes before the draft and duplicate skips, so drafts and
                            // already-saved messages still advance LastReceivedMessage and keep
                            // the rule from ageing out.
                            if (message.ReceivedDateTime > latestReceivedMessageTime)
                            {
                                rule.LastReceivedMessage = ((DateTimeOffset)message.ReceivedDateTime).ToString("o");
                                latestReceivedMessageTime = ((DateTimeOffset)message.ReceivedDateTime).UtcDateTime;
                                shouldUpdateRule = true;
                            }

                            if (message.IsDraft.GetValueOrDefault())
                            {
                                continue;
                            }

                            // Duplicates are detected by the message's InternetMessageId against
                            // the vault. A message saved in an earlier, partly failed run is
                            // skipped here rather than saved twice.
                            var (hasDuplicateEmails, _) = MessageSavingHelper.DetectDuplicateEmails(job.Vault, message.InternetMessageId);
                            if (hasDuplicateEmails)
                            {
                                Logger.Warn($"Duplicate message found. Skipped message saving.");
                                continue;
                            }

                            // Saved with the rule's class, property values and vault user; the
                            // returned object id is sent with the analytics event.
                            int objectId = SaveMessage(
                                job.Vault,
                                job.Directive.Item1.UserId,
                                message,
                                rule.EmailClassId,
                                rule.PropertyValues,
                                rule.MfilesUserId);
                            Logger.Info($"Message saved successfully.");
                            analyticsService
                                .CreateEvent(AnalyticsEvents.EmailSavedWithConversationSaving)
                                .WithProperty(AnalyticsProperties.ObjectId, objectId).Send();
                        }
                        catch (Exception e)
                        {
                            hasError = true; // At least one email saving attempt failed, don't update last saved date.
                            Logger.Error(e, $"Failed to save conversation message {message.Id}.");
                        }
                    }

                    // No next link means the last page has been handled.
                    if (string.IsNullOrEmpty(messages.OdataNextLink))
                    {
                        break;
                    }

                    messages = await graphClient.Users[job.Directive.Item1.UserId].Messages.WithUrl(messages.OdataNextLink).GetAsync();
                }

                // If any save failed, LastSavedEmail keeps its old value, so the next run
                // refetches the same range and relies on the duplicate check for messages already
                // saved.
                if (!hasError)
                {
                    rule.LastSavedEmail = newLastSavedEmailDate;
                    shouldUpdateRule = true;
                }

                // Writes back if either timestamp changed; after an error-free run this is always
                // true.
                if (shouldUpdateRule)
                {
                    NamedValueStorageHelper.UpdateConversationRule(rule, namedValues[job.Directive.Item1.ConversationGuid], job.Directive.Item1.ConversationGuid, job.Directive.Item1.UserId, (job.Vault as IVault).NamedValueStorageOperations);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to save conversation {job.Directive.Item1.ConversationGuid}");
            }
        }

        #endregion

        /// <summary>
        /// Gets the dashboard contents.
        /// </summary>
        /// <param name="context">The configuration request context.</param>
        private IEnumerable<IDashboardContent> GetDashboardSections(IConfigurationRequestContext context)
        {
            // The list order is the order in which sections appear on the dashboard.
            var dashboardContents = new List<Func<IConfigurationRequestContext, IDashboardContent>>
            {
                this.GetApplicationOverviewDashboardContent,
                this.GetFederatedAuthenticationScopeDashboardContent,
                this.GetAddInSettingsDashboardContent,
                this.GetLoggingDashboardContent
            };

            foreach (var dashboardSection in dashboardContents)
            {
                IDashboardContent dashboardContent;
                // Each section is invoked separately, so one failing section does not stop the
                // others from rendering.
                try
                {
                    dashboardContent = dashboardSection(
                        context);
                }
                catch (Exception e)
                {
                    // The logged message names the failing section by its declaring type and
                    // method name.
                    var sectionName = FormattableStringFactory.Create(
                        "Could not render dashboard section ({0}.{1}).",
                        dashboardSection.Method.DeclaringType,
                        dashboardSection.Method.Name);
                    this.Logger?.Error(e, sectionName);

                    dashboardContent = new ExceptionDashboardPanel(e,
                        $"Could not render {dashboardSection.Method.Name}");
                }

                // Sections that return null are left out. Because this is an iterator, sections
                // are only built as the result is enumerated.
                if (dashboardContent != null)
                {
                    yield return dashboardContent;
                }
            }
        }

        private async Task ResolveEmailOrGroupAsync(string email, HashSet<string> emailSet, HashSet<string> handledGroups)
        {
            Group group = null;
            try
            {
                var resolvedGroups = await this.graphClient.Groups.GetAsync((config) => config.QueryParameters.Filter = $"mailNickname eq '{email.Split('@')[0]}'");
                group = resolvedGroups.Value?.FirstOrDefault();
                // No matching group means the address is treated as an individual recipient and
                // added unchanged.
                if (group == null)
                {
                    emailSet.Add(email);
                    return;
                }
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) when (ex.ResponseStatusCode == 403) 
            {
                // A 403 from Graph falls back to keeping the address as given; other Graph errors
                // propagate to the caller.
                Logger.Warn($"Failed to resolve group due to insufficient privileges.");
                emailSet.Add(email);
                return;
            }

            // HashSet.Add returns false for a group id already seen, which stops repeated
            // expansion and cycles between nested groups. A group seen before adds no addresses.
            if (handledGroups.Add(group.Id))
            {
                // Only mail-enabled groups with at most one group type are expanded. Any other
                // matched group contributes nothing, not even its own address.
                if (group.MailEnabled == true && group.GroupTypes.Count <= 1)
                {
                    // Only the mail property is requested, since nothing else from the members is
                    // used.
                    var members = await this.graphClient.Groups[group.Id].Members.GetAsync(requestConfiguration =>
                        requestConfiguration.QueryParameters.Select = new string[] { "mail" });
                    while (members?.Value != null)
                    {
                        foreach (var member in members.Value)
                        {
                            if (member is User user)
                            {
                                if (!string.IsNullOrEmpty(user.Mail))
                                {
                                    // Member addresses are kept only when their host is one of the
                                    // configured organization hosts, so members outside those
                                    // domains are dropped.
                                    if (this.Configuration.OrganizationEmailHosts.Contains(new MailAddress(user.Mail).Host))
                                    {
                                        emailSet.Add(user.Mail);
                                    }
                                }
                            }
                            else if (member is Group nestedGroup)
                            {
                                // A nested group is resolved through its own mail address, sharing
                                // the same result set and visited-group set.
                                await ResolveEmailOrGroupAsync(nestedGroup.Mail, emailSet, handledGroups);
                            }
                        }

                        if (string.IsNullOrEmpty(members.OdataNextLink))
                        {
                            break;
                        }

                        // The next page is requested with the same select, so later pages also
                        // carry only mail.
                        members = await this.graphClient.Groups[group.Id].Members.WithUrl(members.OdataNextLink).GetAsync(requestConfiguration =>
                            requestConfiguration.QueryParameters.Select = new string[] { "mail" });
                    }
                }
            }
        }
    }
}
