/*
 * Describes one external mailbox as Json.NET maps it: server and protocol, credentials for
 * impersonation or OAuth2, the folder to read, and how imported messages and attachments are
 * handled. The default constructor gives Impersonation and Oauth2 new empty objects; the copy
 * constructor points them at the source's own objects.
 */
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Types
{
    public class MailSource
    {
        [JsonProperty("mailProtocol")]
        public MailProtocol Protocol { get; set; }
        
        [JsonProperty("mailServer")]
        public string MailServer { get; set; }

        [JsonProperty("impersonation")]
        public Impersonation Impersonation { get; set; }

        /// <summary>
        /// Stored as uint, with 0 as the default.
        /// </summary>
        [JsonProperty("port")]
        public uint Port { get; set; }

        [JsonProperty("useSSL")]
        public bool UseSSL { get; set; }

        [JsonProperty("timeoutInSeconds")]
        public uint TimeoutInSeconds { get; set; }

        /// <summary>
        /// ExternalMailSourceImap4 reselects this folder on token renewal and checks the selected
        /// folder against it when listing message IDs.
        /// </summary>
        [JsonProperty("mailboxFolder")]
        public string MailboxFolder { get; set; }

        [JsonProperty("deleteMessageAfterImporting")]
        public bool DeleteMessageAfterImporting { get; set; }

        [JsonProperty("removeAttachmentsFromServer")]
        public bool RemoveAttachmentsFromServer { get; set; }

        [JsonProperty("includeAttachments")]
        public bool IncludeAttachments { get; set; }

        [JsonProperty("onlyMessagesWithAttachments")]
        public bool OnlyMessagesWithAttachments { get; set; }

        [JsonProperty("convertBodyToPlainText")]
        public bool ConvertBodyToPlainText { get; set; }

        [JsonProperty("saveBodyToFile")]
        public bool SaveBodyToFile { get; set; }

        [JsonProperty("embeddedAttachments")]
        public bool EmbeddedAttachments { get; set; }

        [JsonProperty("mailStorageFormat")]
        public MailStorageFormat StorageFormat { get; set; }

        [JsonProperty("maxEmailAgeInDays")]
        public uint MaxEmailAgeInDays { get; set; }

        [JsonProperty("mailSourceAuthType")]
        public MailSourceAuthType AuthType { get; set; }

        [JsonProperty("mailSourceOauth2")]
        public MailSourceOauth2 Oauth2 { get; set; }
        
        /// <summary>
        /// Defaults: unknown protocol, auth type and storage format, empty strings, port 0, a
        /// 10-second timeout, a 30-day age limit, and every boolean option off.
        /// </summary>
        public MailSource()
        {
            this.AuthType = MailSourceAuthType.Unknown;
            this.ConvertBodyToPlainText = false;
            this.DeleteMessageAfterImporting = false;
            this.EmbeddedAttachments = false;
            this.Impersonation = new Impersonation();
            this.IncludeAttachments = false;
            this.MailboxFolder = "";
            this.MailServer = "";
            this.Oauth2 = new MailSourceOauth2();
            this.MaxEmailAgeInDays = 30;
            this.OnlyMessagesWithAttachments = false;
            this.Port = 0;
            this.Protocol = MailProtocol.Unknown;
            this.RemoveAttachmentsFromServer = false;
            this.SaveBodyToFile = false;
            this.StorageFormat = MailStorageFormat.MailStorageFormatUndefined;
            this.TimeoutInSeconds = 10;
            this.UseSSL = false;
        }

        /// <summary>
        /// Copies every property, but Impersonation and Oauth2 are the same objects as the
        /// source's, so changing the token cache through the copy, for example, also changes the
        /// source.
        /// </summary>
        public MailSource(MailSource mailSource)
        {
            this.AuthType = mailSource.AuthType;
            this.ConvertBodyToPlainText = mailSource.ConvertBodyToPlainText;
            this.DeleteMessageAfterImporting = mailSource.DeleteMessageAfterImporting;
            this.EmbeddedAttachments = mailSource.EmbeddedAttachments;
            this.Impersonation = mailSource.Impersonation;
            this.IncludeAttachments = mailSource.IncludeAttachments;
            this.MailboxFolder = mailSource.MailboxFolder;
            this.MailServer = mailSource.MailServer;
            this.Oauth2 = mailSource.Oauth2;
            this.MaxEmailAgeInDays = mailSource.MaxEmailAgeInDays;
            this.OnlyMessagesWithAttachments = mailSource.OnlyMessagesWithAttachments;
            this.Port = mailSource.Port;
            this.Protocol = mailSource.Protocol;
            this.RemoveAttachmentsFromServer = mailSource.RemoveAttachmentsFromServer;
            this.SaveBodyToFile = mailSource.SaveBodyToFile;
            this.StorageFormat = mailSource.StorageFormat;
            this.TimeoutInSeconds = mailSource.TimeoutInSeconds;
            this.UseSSL = mailSource.UseSSL;
        }
        
    }
}
