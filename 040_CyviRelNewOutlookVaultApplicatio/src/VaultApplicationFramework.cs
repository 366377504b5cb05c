using System.Collections.Generic;
using System.Threading.Tasks;
using CyviRel.NewOutlook.VaultApplication.Data.ConversationSaving;
using CyviRel.NewOutlook.VaultApplication.Util;
using Microsoft.Graph.Models;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Core;

namespace CyviRel.NewOutlook.VaultApplication
{
    public partial class VaultApplication : ConfigurableVaultApplicationBase<VaultAppConfiguration>
    {
        /// <summary>
        /// The application's log.
        /// </summary>
        protected ILogger Logger { get; } = LogManager.GetLogger(typeof(VaultApplication));

        /// <summary>
        /// The status dashboard: the application's root items.
        /// </summary>
        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            var dashboard = new StatusDashboard();
            foreach (var item in GetStatusDashboardRootItems(context))
            {
                dashboard.AddContent(item);
            }
            return dashboard.ToString();
        }

        /// <summary>
        /// Saves the messages of a page of a user's sent items that belong to a conversation the
        /// user saves, with that conversation's class and properties, unless already saved.
        /// </summary>
        private Task ProcessMessages(MessageCollectionResponse messages, string userId)
        {
            var userConversations = NamedValueStorageHelper.GetUserConversations(userId, PermanentVault.NamedValueStorageOperations);
            foreach (var message in messages?.Value ?? new List<Message>())
            {
                foreach (string conversationGuid in userConversations.Names)
                {
                    var rule = System.Text.Json.JsonSerializer.Deserialize<StoredConversationRuleDefinition>(userConversations[conversationGuid] as string);
                    if (rule == null || rule.Disabled || rule.ConversationId != message.ConversationId)
                        continue;
                    if (!MessageSavingHelper.DetectDuplicateEmails(PermanentVault, message.InternetMessageId).Item1)
                        SaveMessage(PermanentVault, userId, message, rule.EmailClassId, rule.PropertyValues, rule.MfilesUserId);
                }
            }
            return Task.CompletedTask;
        }
    }
}
