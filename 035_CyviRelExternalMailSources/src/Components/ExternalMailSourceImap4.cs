/*
 * Works on a Google mailbox over IMAP4 through Aspose.Email, using an OAuth token as the login
 * credential. OpenSession builds and connects the client and SelectFolder picks the folder. The
 * message operations then address messages in that folder by composed IDs of the form
 * uid-validity-folder, and each ID is checked against the selected folder before use. The delete,
 * download, flag and attachment calls first run RenewTokenIfNeeded, which, 50 minutes after the
 * last OpenSession, silently re-authenticates, reopens the session and reselects the configured
 * folder. Failures are rewrapped as MailSourceException with an error kind for each operation.
 */
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Imap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CyviRel.ExternalMailSources.Types;
using CyviRel.Native;
using LoggingHelper = CyviRel.Native.LoggingHelper;
using Newtonsoft.Json;
using Microsoft.Graph;
using System.IO;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using static CyviRel.ExternalMailSources.Components.ExternalMailSourcesModule;
using Task = System.Threading.Tasks.Task;

namespace CyviRel.ExternalMailSources.Components
{
    /// <summary>
    /// ClassInterfaceType.None means COM generates no class interface, so COM callers reach this
    /// class only through the interfaces it implements.
    /// </summary>
    [Guid("2240402E-D693-537A-999F-F08FC68F4A8A")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ExternalMailSourceImap4 : ExternalMailSource
    {
        /// <summary>
        /// Null whenever no session is open: OpenSession replaces it, and CloseSession disposes it
        /// and resets it to null, which IsLoggedIn then reports as not logged in.
        /// </summary>
        private Aspose.Email.Clients.Imap.ImapClient imapClient;

        private readonly Aspose.Email.License license;

        /// <summary>
        /// Set when OpenSession connects; until then it holds DateTime's default, so the first
        /// RenewTokenIfNeeded call always renews.
        /// </summary>
        private DateTime tokenTimestamp;

        //
        // Constructor
        //

        public ExternalMailSourceImap4(Types.MailSource mailSource) : base(mailSource)
        {
            this.imapClient = null;

            // Each instance loads the Aspose license from the given file name before any client is
            // built.
            this.license = new Aspose.Email.License();
            this.license.SetLicense("Aspose.Total.lic");
        }

        //
        // Public interface
        //

        public override void CloseSession()
        {
            try
            {
                if (this.imapClient != null)
                {
                    ExternalMailSourceLogger.Log(
                        this.mailSource,
                        LoggingHelper.VerbosityLevel.SensitiveData,
                        $"CloseSession CurrentFolder: {this.imapClient.CurrentFolder.Name}");

                    this.imapClient.Dispose();
                    // Resetting to null after disposal lets OpenSession call this unconditionally,
                    // and makes a second call a no-op.
                    this.imapClient = null;
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from disposal, surfaces as a CloseSession error; with
                // an empty message, the text comes from the inner exception chain.
                throw new MailSourceException(MailSourceError.CloseSession, "", e);
            }
        }

        public override void DeleteMessage(string composedId)
        {
            try
            {
                // Renewal runs before the login check, so a session older than 50 minutes is
                // reopened and its folder reselected before the check sees it.
                this.RenewTokenIfNeeded();

                bool loggedIn = false;
                this.IsLoggedIn(out loggedIn);
                if(!loggedIn)
                {
                    throw new MailSourceException(MailSourceError.NoSession, "IMAP4 session is not valid in DeleteMessage.");
                }

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"Begin DeleteMessage: {composedId}");

                // Parsing also verifies that the ID's validity value and folder name match the
                // selected folder, and throws if they differ.
                var uid = this.GetMessageUIDFromComposedID(composedId);

                // A UID that the server no longer lists raises a DeleteMessage error before any
                // delete is attempted.
                if (this.imapClient.ListMessage(uid) == null)
                {
                    throw new MailSourceException(MailSourceError.DeleteMessage, "No message found with UID \"" + composedId + "\".");
                }

                if (this.imapClient.UidPlusSupported)
                {
                    this.imapClient.DeleteMessage(uid, expunge: true); // Free the space used by the message, when supported
                }
                else
                {
                    this.imapClient.DeleteMessage(uid); // With expunge: false the message space is not recovered. It remains reserved
                }

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"End DeleteMessage: {composedId} when uidplus = {this.imapClient.UidPlusSupported}");
            }
            catch (Exception e)
            {
                // Every failure, including the NoSession and not-found errors above, is rewrapped
                // as DeleteMessage; both the inner exception and this one write a log entry when
                // built.
                throw new MailSourceException(MailSourceError.DeleteMessage, "", e);
            }
        }

        /// <summary>
        /// On success, messageFile names an .eml file in the temp folder that the caller then owns;
        /// serverDate and messageFlags are the server's internal date and flag set rendered with
        /// ToString.
        /// </summary>
        public override void DownloadMessage(string sourceDesc, string composedId, out bool succeeded, out string messageFile, out string messageFlags, out string serverDate)
        {
            // These start empty or null so the catch and finally blocks can tell which temp files
            // were created.
            var tempName = "";

            FileInfo tempInfo  = null;

            string tempNameEml  = "";
            
            FileInfo tempInfoEml  = null; 

            EmailLogEntry log = null;

            try
            {
                this.RenewTokenIfNeeded();

                succeeded = false;
                messageFile = "";
                messageFlags = "";
                serverDate = "";

                bool loggedIn = false;
                this.IsLoggedIn(out loggedIn);
                if (!loggedIn)
                {
                    throw new MailSourceException(MailSourceError.NoSession, "IMAP4 session is not valid in DownloadMessage.");
                }

                // The download timeout applies only to this call; finally restores the normal
                // timeout whether the download succeeds or not.
                this.imapClient.Timeout = ExternalMailSourcesModule.Configuration.MailServiceDownloadTimeout;

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"Begin DownloadMessage: {composedId}");

                var uid = this.GetMessageUIDFromComposedID(composedId);
                // Both the full message and its server info are needed: the message for the file,
                // the info for the date and flags.
                var message = this.imapClient.FetchMessage(uid);
                var info = this.imapClient.ListMessage(uid);
                if (message == null || info == null)
                {
                    throw new MailSourceException(MailSourceError.DownloadMessage, "No message found with UID \"" + composedId + "\".");
                }

                // Built only once the message is found, so an earlier failure reports an empty log
                // entry in the error text.
                log = new EmailLogEntry(message, uid);
                                           
                // GetTempFileName creates an empty .tmp file; the message is saved to the .eml
                // path beside it, e.g. tmpA1B2.tmp gives tmpA1B2.eml, and the .tmp file is removed
                // in finally.
                tempName = System.IO.Path.GetTempFileName();

                tempInfo = new FileInfo(tempName);

                tempNameEml  = System.IO.Path.ChangeExtension(tempName, "eml");

                tempInfoEml = new FileInfo(tempNameEml);

                message.Save(tempNameEml, SaveOptions.DefaultEml);

                serverDate = info.InternalDate.ToString();
                messageFlags = info.Flags.ToString();
                messageFile = tempNameEml;
                succeeded = true;

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"End DownloadMessage: {log}");

                return;
            }
            catch (Exception ex)
            {
                // On failure the .eml, whether partly or fully written, is deleted; on success it
                // is left for the caller.
                if (tempNameEml.Length > 0 && tempInfoEml != null && tempInfoEml.Exists)
                {
                    tempInfoEml.Delete();
                }

                throw new MailSourceException(MailSourceError.DownloadMessage, $"Error downloading message {log}", ex);
            }
            finally
            {
                this.imapClient.Timeout = ExternalMailSourcesModule.Configuration.MailServiceTimeout;

                // The .tmp file created by GetTempFileName is removed on both the success and the
                // failure path.
                if (tempName.Length > 0 && tempInfo != null && tempInfo.Exists)
                {
                    tempInfo.Delete();
                }
            }
        }

        public override void GetMessageUIDs(out string messageUids)
        {
            messageUids = "";
            try
            {
                // Unlike the message operations, this call does not run RenewTokenIfNeeded.
                bool loggedIn = false;
                this.IsLoggedIn(out loggedIn);
                if (!loggedIn)
                {
                    throw new MailSourceException(MailSourceError.NoSession, "IMAP4 session is not valid in GetMessageUIDs.");
                }

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"Begin GetMessageUIDs, CurrentFolder: {this.imapClient.CurrentFolder.Name}");

                List<string> uids = new List<string>();
                // Lists every message in the selected folder; a null result leaves messageUids
                // empty.
                ImapMessageInfoCollection infoCollection = this.imapClient.ListMessages();
                if (infoCollection != null)                {

                    // The folder is checked both before and after the IDs are built, so every ID
                    // embeds the configured folder; a mismatch at either point discards the whole
                    // list.
                    if (!this.mailSource.MailboxFolder.Equals(this.imapClient.CurrentFolder.Name))
                    {
                        throw new MailSourceException(MailSourceError.GetMessageUIDs, $"Starting to process messageIDs. Folder mismatch: {this.mailSource.MailboxFolder} - {this.imapClient.CurrentFolder.Name}.");
                    }

                    foreach (var item in infoCollection)
                    {
                        // Each entry becomes uid-validity-folder, e.g. UID 17 with validity 5 in
                        // folder Old-Mail gives 17-5-OldMail.
                        uids.Add(this.GetComposedID(item.UniqueId, this.imapClient.CurrentFolder));
                    }

                    if (!this.mailSource.MailboxFolder.Equals(this.imapClient.CurrentFolder.Name))
                    {
                        throw new MailSourceException(MailSourceError.GetMessageUIDs, $"Processing messageIDs ended. Folder mismatch: {this.mailSource.MailboxFolder} - {this.imapClient.CurrentFolder.Name}.");
                    }

                    // The IDs are comma-joined, e.g. 17-5-OldMail,18-5-OldMail.
                    messageUids = String.Join(",", uids);
                }

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"End GetMessageUIDs, CurrentFolder: {this.imapClient.CurrentFolder.Name}");
            }
            catch (Exception e)
            {
                throw new MailSourceException(MailSourceError.GetMessageUIDs, "", e);
            }
        }

        public override void IsLoggedIn(out bool loggedIn)
        {
            // All three conditions must hold: a client exists, it carries a user name, and its
            // connection is open.
            if (this.imapClient != null
                && this.imapClient.Username.Length > 0
                && this.imapClient.ConnectionState == Aspose.Email.Clients.ConnectionState.Open)
            {
                loggedIn = true;
            }
            else
            {
                loggedIn = false;
            }
        }

        public override void ListFolders(out string folders)
        {
            folders = "";
            try
            {
                bool loggedIn = false;
                this.IsLoggedIn(out loggedIn);
                if (!loggedIn)
                {
                    throw new MailSourceException(MailSourceError.NoSession, "IMAP4 session is not valid in ListFolders.");
                }

                List<string> folderList = new List<string>();
                // An empty parent lists the top level, and ListFoldersImpl recurses from there.
                this.ListFoldersImpl("", folderList);
                folders = String.Join(",", folderList);
            }
            catch (Exception e)
            {
                throw new MailSourceException(MailSourceError.ListFolders, "", e);
            }
        }

        public override void OpenSession(string token)
        {
            try
            {
                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"Begin OpenSession");

                // The server address comes from module configuration, not from
                // mailSource.MailServer, and the URI must carry both a host and a port.
                Uri uriServer = ExternalMailSource.GetUriFromString(ExternalMailSourcesModule.Configuration.GoogleImap4Server);
                if (String.IsNullOrEmpty(uriServer?.Host))
                {
                    throw new MailSourceException(MailSourceError.OpenSession, "Mail server not defined.");
                }
                if (uriServer?.Port == 0)
                {
                    throw new MailSourceException(MailSourceError.OpenSession, "Port not defined.");
                }
                // Oauth2UserInfo becomes the IMAP user name and the token becomes the credential.
                if (String.IsNullOrEmpty(this.mailSource.Oauth2.Oauth2UserInfo))
                {
                    throw new MailSourceException(MailSourceError.OpenSession, "User info not defined.");
                }
                if (String.IsNullOrEmpty(token))
                {
                    throw new MailSourceException(MailSourceError.OpenSession, "Authentication token not defined.");
                }

                // Any previous client is disposed first, so reopening during token renewal does
                // not leave the old connection behind.
                this.CloseSession();

                this.imapClient = new Aspose.Email.Clients.Imap.ImapClient(
                    uriServer.Host, (int)uriServer.Port, this.mailSource.Oauth2.Oauth2UserInfo, token, true);

                // The security mode is Auto, and only TLS 1.2 and 1.3 are offered.
                this.imapClient.Timeout = ExternalMailSourcesModule.Configuration.MailServiceTimeout;
                this.imapClient.SecurityOptions = SecurityOptions.Auto;
                this.imapClient.SupportedEncryption = Aspose.Email.Clients.Base.EncryptionProtocols.Tls12 | 
                                                      Aspose.Email.Clients.Base.EncryptionProtocols.Tls13;
                // The handler accepts a certificate with no policy errors, or one whose only error
                // is a name mismatch if its DNS name equals the configured host; it rejects any
                // other error. Each call adds the handler to the process-wide ServicePointManager.
                ServicePointManager.ServerCertificateValidationCallback += delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
                {
                    if (error == SslPolicyErrors.None)
                        return true;
                    else if (error == SslPolicyErrors.RemoteCertificateNameMismatch)
                    {
                        return new X509Certificate2(cert).GetNameInfo(X509NameType.DnsName, false) == uriServer.Host;
                    }
                    else
                        return false;
                };

                // When GetUriFromString returns a URI, its host and port become an HTTP proxy for
                // the client.
                Uri proxyUri = ExternalMailSource.GetUriFromString(this.mailSource.Oauth2.ProxyAddress);
                if (proxyUri != null)
                    this.imapClient.Proxy = new HttpProxy(proxyUri.Host, proxyUri.Port);

                this.imapClient.CreateConnection(true);

                // The state is checked after connecting, so a client that is not open fails here
                // rather than in a later operation.
                if (this.imapClient.ConnectionState != Aspose.Email.Clients.ConnectionState.Open)
                {
                    throw new MailSourceException(MailSourceError.OpenSession, "Wrong connection state after create.");
                }

                // Starts the 50-minute window that RenewTokenIfNeeded measures.
                this.tokenTimestamp = DateTime.Now;

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"End OpenSession");
            }
            catch (Exception e)
            {
                // The validation errors thrown above are wrapped again here, so each such failure
                // is logged once by the inner exception and once by this one.
                throw new MailSourceException(MailSourceError.OpenSession, "Creating connection to mail server failed.", e);
            }
        }

        public override void SelectFolder(string folderName, out int messageCount)
        {
            messageCount = 0;
            try
            {
                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"Begin SelectFolder, CurrentFolder: {this.imapClient.CurrentFolder.Name} ");

                if(String.IsNullOrEmpty(folderName))
                {
                    throw new MailSourceException(MailSourceError.SelectFolder, "Folder name is not defined.");
                }

                bool loggedIn = false;
                this.IsLoggedIn(out loggedIn);
                if (!loggedIn)
                {
                    throw new MailSourceException(MailSourceError.NoSession, "IMAP4 session is not valid in SelectFolder.");
                }

                // Selecting a folder changes CurrentFolder, which every composed ID is later
                // checked against.
                this.imapClient.SelectFolder(folderName);
                // messageCount is the folder's total count as reported at selection.
                messageCount = this.imapClient.CurrentFolder.TotalMessageCount;

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"End SelectFolder, CurrentFolder: {this.imapClient.CurrentFolder.Name} ");
            }
            catch (Exception e)
            {
                throw new MailSourceException(MailSourceError.SelectFolder, "", e);
            }
        }

        public override void MarkMessageImported(string composedId, string vaultSpecificMark)
        {
            try
            {
                this.RenewTokenIfNeeded();

                var uid = this.GetMessageUIDFromComposedID(composedId);
                // Adds an IMAP keyword made from the mark with its braces removed, e.g. {ABC-123}
                // becomes ABC-123; IsMessageImported looks for the same keyword.
                this.imapClient.AddMessageFlags(uid, ImapMessageFlags.Keyword(RemoveGuidBraces(vaultSpecificMark)));

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    "MarkMessageImported: " + composedId + ", Mark: " + vaultSpecificMark);
            }
            catch (Exception e)
            {
                throw new MailSourceException(MailSourceError.Generic, "Cannot mark message UID \"" + composedId + "\" as imported.", e);
            }
        }

        public override void IsMessageImported(string composedId, string vaultSpecificMark, out bool isImported)
        {
            isImported = false;
            try
            {
                this.RenewTokenIfNeeded();

                var uid = this.GetMessageUIDFromComposedID(composedId);
                var info = this.imapClient.ListMessage(uid);
                // HasFlag tests whether the message's flags include that keyword.
                isImported = info.Flags.HasFlag(ImapMessageFlags.Keyword(RemoveGuidBraces(vaultSpecificMark)));

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"IsMessageImported: {isImported}, ID: {composedId}, Mark: {vaultSpecificMark}, " +
                    $"Flags: {info.Flags}");
            }
            catch (Exception e)
            {
                throw new MailSourceException(MailSourceError.Generic, "Cannot check imported flag from message UID \"" + composedId + "\".", e);
            }
        }

        public override void UploadMessage(string messageFile, string mailboxFolder, string messageFlags, string serverDate, string messageUid)
        {
            // Thrown outside any try block, so callers receive a bare NotSupportedException rather
            // than a MailSourceException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// A message on an IMAP server cannot be changed in place: the message without its
        /// attachments is appended to the folder with the same flags and date, and the original is
        /// deleted.
        /// </summary>
        public override void RemoveAttachments(string composedId)
        {
            try
            {
                this.RenewTokenIfNeeded();

                bool loggedIn = false;
                this.IsLoggedIn(out loggedIn);
                if (!loggedIn)
                {
                    throw new MailSourceException(MailSourceError.NoSession, "IMAP4 session is not valid in RemoveAttachments.");
                }

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"Begin RemoveAttachments: {composedId}");

                var uid = this.GetMessageUIDFromComposedID(composedId);
                var message = this.imapClient.FetchMessage(uid);
                var info = this.imapClient.ListMessage(uid);
                if (message == null || info == null)
                {
                    throw new MailSourceException(MailSourceError.RemoveAttachments, "No message found with UID \"" + composedId + "\".");
                }

                // Clearing attachments changes only the fetched copy; the server copy changes only
                // through the append and delete below.
                message.Attachments.Clear();
                // The append runs before the delete, so a failed append leaves the original in
                // place; the appended copy gets a new UID, and the old composed ID no longer
                // refers to it.
                this.imapClient.AppendMessage(this.imapClient.CurrentFolder.Name, message, info.Flags, info.InternalDate);
                // Expunge is requested only when UIDPLUS is supported, as in DeleteMessage.
                this.imapClient.DeleteMessage(uid, expunge: this.imapClient.UidPlusSupported);

                ExternalMailSourceLogger.Log(
                    this.mailSource,
                    LoggingHelper.VerbosityLevel.SensitiveData,
                    $"End RemoveAttachments: {composedId}");
            }
            catch (Exception e)
            {
                throw new MailSourceException(MailSourceError.RemoveAttachments, "", e);
            }
        }

        /// <summary>
        /// Mail is sent through Microsoft Graph only; an IMAP4 session cannot send.
        /// </summary>
        public override void SendMail(string toRecipients, string ccRecipients, string bccRecipients, string subject, string mailBody)
        {
            throw new NotSupportedException();
        }

        private void RenewTokenIfNeeded()
        {
            // Measured from the last successful OpenSession; below 50 minutes, e.g. at 49.9,
            // nothing happens.
            TimeSpan diff = DateTime.Now - this.tokenTimestamp;

            if (diff.TotalMinutes < 50)
            {
                return;
            }

            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher,
                                         "Begin token renewal.");

            ExternalMailSourceAuth mailSourceAuth = new ExternalMailSourceAuthGoogle();
            // Silent authentication takes mailSource by reference and may replace it; the token it
            // returns opens the new session.
            var token = ((IExternalMailSourceAuth)mailSourceAuth).AuthenticateSilent(ref this.mailSource);

            // OpenSession must run before SelectFolder, which needs a live session; reselecting
            // the folder restores the selection that composed IDs are checked against.
            this.OpenSession(token);

            int sessionCount;
            this.SelectFolder(this.mailSource.MailboxFolder, out sessionCount);

            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher,
                                         "End token renewal.");
        }

        private string RemoveGuidBraces(string guid)
        {
            // Removes every brace, not only leading and trailing ones.
            return guid.Replace("{", string.Empty).Replace("}", string.Empty);
        }

        /// <summary>
        /// Depth-first: each folder is added before its subfolders, and those come before its next
        /// sibling; a null listing ends that branch.
        /// </summary>
        private void ListFoldersImpl(string parentFolder, List<String> folderList)
        {
            ImapFolderInfoCollection infoCollection= this.imapClient.ListFolders(parentFolder);
            if (infoCollection != null)
            {
                foreach (var item in infoCollection)
                {
                    folderList.Add(item.Name);

                    this.ListFoldersImpl(item.Name, folderList);
                }
            }
        }

        private void VerifyFolderValidityID(string composedId)
        {
            // IMAP UIDs hold only within one UIDVALIDITY of one folder, so an ID from another
            // folder or an earlier validity is rejected.
            if (this.GetValidityIDFromComposedID(composedId) != this.imapClient.CurrentFolder.ValidityId.ToString())
            {
                throw new MailSourceException(MailSourceError.Generic, $"Validity id of the folder has changed.");
            }

            // The current name is compared with its hyphens stripped, matching how GetComposedID
            // stores it.
            if(!this.GetFolderNameFromComposedID(composedId).Equals(this.imapClient.CurrentFolder.Name.Replace("-", "")))
            {
                throw new MailSourceException(MailSourceError.Generic, $"Folder name mismatch.");
            }
        }

        private string GetMessageUIDFromComposedID(string composedId)
        {
            this.VerifyFolderValidityID(composedId);
            // Index 0 is the UID; an ID without hyphens has already failed with
            // IndexOutOfRangeException in VerifyFolderValidityID.
            return composedId.Split(new char[] { '-' })[0];
        }

        private string GetValidityIDFromComposedID(string composedId)
        {
            return composedId.Split(new char[] { '-' })[1];
        }

        private string GetFolderNameFromComposedID(string composedId)
        {
            return composedId.Split(new char[] { '-' })[2];
        }

        private string GetComposedID(string uniqueId, ImapFolderInfo folder)
        {
            // Hyphens are stripped from the folder name so that splitting on '-' yields exactly
            // three parts; IMAP UIDs and validity values are numeric and contain none.
            return $"{uniqueId}-{folder.ValidityId}-{folder.Name.Replace("-", "")}";
        }
    }
}
