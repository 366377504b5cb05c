using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CyviRel.NewOutlook.VaultApplication.Data;
using MFilesAPI;
using Newtonsoft.Json;
using SolviVio.Configuration.Logging;

namespace CyviRel.NewOutlook.VaultApplication.Util
{
    /// <summary>
    /// Helpers for the Graph change-notification subscriptions.
    /// </summary>
    public static class SubscriptionHelper
    {
        private static readonly Regex ResourcePattern = new Regex(@"^/?Users/([^/]+)/Messages/([^/]+)", RegexOptions.IgnoreCase);

        /// <summary>The user id of a notification resource "Users/{user}/Messages/{message}".</summary>
        public static string ParseUserId(string resource)
        {
            var match = ResourcePattern.Match(resource ?? "");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>The message id of a notification resource "Users/{user}/Messages/{message}".</summary>
        public static string ParseMessageId(string resource)
        {
            var match = ResourcePattern.Match(resource ?? "");
            return match.Success ? match.Groups[2].Value : null;
        }

        /// <summary>A random URL-safe token of the given number of bytes.</summary>
        public static string GenerateSecureToken(int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Moves a stored subscription to the id Graph gave its replacement.</summary>
        public static void UpdateSubscriptionToNvs(string oldSubscriptionId, string newSubscriptionId, NamedValueStorageSubscription subscription, IVaultNamedValueStorageOperations operations)
        {
            if (oldSubscriptionId != newSubscriptionId)
                NamedValueStorageHelper.RemoveSubscriptionFromUser(oldSubscriptionId, subscription.UserId, operations);
            NamedValueStorageHelper.AddSubscriptionForUser(subscription, newSubscriptionId, subscription.UserId, operations);
        }
    }

    /// <summary>
    /// Helpers for saving messages.
    /// </summary>
    public static class MessageSavingHelper
    {
        private static readonly char[] InvalidTitleCharacters = { '<', '>', '?', '*', ':', '"', '|', '/', '\\' };

        /// <summary>A title from a subject: characters not allowed in file names removed.</summary>
        public static string GetTitle(string subject)
        {
            var title = new string((subject ?? "").Where(c => !InvalidTitleCharacters.Contains(c) && !char.IsControl(c)).ToArray()).Trim();
            return title.Length == 0 ? "(no subject)" : title;
        }

        /// <summary>
        /// The conversation GUID of an Outlook conversation index: bytes 6 to 21 of the decoded
        /// index; null when the index is not that long or not Base64.
        /// </summary>
        public static string GetGuidFromConversationIndex(string conversationIndex, ILogger logger)
        {
            try
            {
                var bytes = Convert.FromBase64String(conversationIndex);
                if (bytes.Length < 22)
                    return null;
                return new Guid(bytes.Skip(6).Take(16).ToArray()).ToString();
            }
            catch (FormatException e)
            {
                logger?.Warn($"Conversation index is not Base64: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Whether a document with the internet message id is already in the vault, and its id.
        /// </summary>
        public static Tuple<bool, int> DetectDuplicateEmails(Vault vault, string internetMessageId)
        {
            var condition = new SearchCondition();
            condition.ConditionType = MFConditionType.MFConditionTypeEqual;
            condition.Expression.DataPropertyValuePropertyDef = PropertyDef.EmailMessageId;
            condition.TypedValue.SetValue(MFDataType.MFDatatypeText, internetMessageId);
            var conditions = new SearchConditions();
            conditions.Add(-1, condition);
            var results = vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false);
            return results.Count > 0 ? Tuple.Create(true, results[1].ObjVer.ID) : Tuple.Create(false, 0);
        }
    }

    /// <summary>
    /// Helpers for saving conversations.
    /// </summary>
    public static class ConversationSavingHelper
    {
        /// <summary>The extended property name that marks messages of a saved conversation of this vault.</summary>
        public static string BuildPropertyNameForVault(string conversationGuid)
            => "SaveConversation_" + conversationGuid;
    }

    /// <summary>
    /// Small extensions the application uses.
    /// </summary>
    public static class CollectionAndErrorExtensions
    {
        /// <summary>Adds the item unless the list has it.</summary>
        public static void AddUnique<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
                list.Add(item);
        }

        /// <summary>An exception that carries the host error code, as the server reports it.</summary>
        public static Exception WithError(this Exception exception, MFError error)
            => new COMException(exception.Message, (int)error);
    }
}

namespace CyviRel.NewOutlook.VaultApplication
{
    /// <summary>
    /// Converts the sensitivity label Outlook stores on a message to the text saved with it.
    /// </summary>
    public static class SensitivityFieldToString
    {
        public static string Convert(string value)
        {
            switch (value?.Trim())
            {
                case "0": return "Normal";
                case "1": return "Personal";
                case "2": return "Private";
                case "3": return "Confidential";
                default: return value?.Trim();
            }
        }
    }

    /// <summary>
    /// Names the application uses towards Microsoft Graph.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The GUID of the extended property set the application tags messages with.
        /// </summary>
        public const string SingleValueExtendedPropertyNamespace = "8a4f9d3e-5c2b-4e71-9f0a-6d1b2c3e4f50";
    }

    /// <summary>
    /// Ids of the built-in email property definitions the application saves with; they are the
    /// properties its event handler for new emails reads back (recipients 114, internet message id
    /// 115, conversation 112, see VaultApplication.NotificationsAndTagging.cs).
    /// </summary>
    public static class PropertyDef
    {
        public const int EmailUsed = 114;
        public const int EmailMessageId = 115;
        public const int EmailInReplyTo = 112;
    }
}
