/*
 * Connects a mail-source abstraction to a Microsoft Graph mailbox: it opens a session from a
 * bearer token, lists and selects folders, enumerates message ids, downloads raw messages into
 * temporary EML files, deletes messages or attachments, sends mail, and records per-message import
 * marks in a Graph open extension. The user and folder come from the mail source's mailbox string
 * "<user>/<folder path>"; the user part goes into every Graph request. OpenSession must run first,
 * because every public operation except MarkMessageImported and IsMessageImported first checks for
 * a live client. ListFolders fills a folder cache that SelectFolder reads, and SelectFolder sets
 * the folder id that GetMessageUIDs lists. Most message operations call RenewTokenIfNeeded, which
 * can replace the client while a call is in progress.
 */
using Aspose.Email;
using CyviRel.Common.Definitions;
using CyviRel.Native;
using LoggingHelper = CyviRel.Native.LoggingHelper;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using MsGraph = Microsoft.Graph;
using System;
using System.IO;
using System.Runtime.InteropServices;
using CyviRel.ExternalMailSources.Types;
using CyviRel.ExternalMailSources;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace CyviRel.ExternalMailSources.Components
{
    /// <summary>
    /// Exposed to COM under a fixed class id; with ClassInterfaceType.None, COM callers reach it
    /// only through the interfaces it implements.
    /// </summary>
    [Guid("BD694A69-A7D5-54AF-9F2A-3EF4B10B68C9")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ExternalMailSourceOffice365Online : ExternalMailSource
    {
        /// <summary>
        /// Live Graph client; null means no session, and IsLoggedIn reports exactly that.
        /// </summary>
        private GraphServiceClient graphClient;
        /// <summary>
        /// Graph id of the folder chosen by SelectFolder; it stays empty until then, and
        /// GetMessageUIDs lists this folder.
        /// </summary>
        private String selectedFolderUid = "";
        /// <summary>
        /// Kept as a field so the Aspose license object set in the constructor outlives the
        /// constructor.
        /// </summary>
        private License license;
        /// <summary>
        /// Folder cache built by ListFolders: each entry pairs the Graph folder with its
        /// slash-joined display path, such as "Inbox/Child". It is null before the first listing
        /// and after a failed one, so SelectFolder knows to list again.
        /// </summary>
        private List<Tuple<MailFolder, string>> foundFolders;
        private AssemblyResolver assemblyResolver = new AssemblyResolver();
        /// <summary>
        /// Mailbox owner taken from the part of the mailbox folder before the first '/'; used as
        /// the user segment of every Graph path and as the sender address.
        /// </summary>
        private string userId;
        /// <summary>
        /// Time the current client was created; RenewTokenIfNeeded compares it with the clock to
        /// decide when to fetch a new token.
        /// </summary>
        private DateTime tokenTimestamp;

        public ExternalMailSourceOffice365Online()
            : base(new MailSource())
        {
            // Creating the object without a mail source always fails; only the other constructor
            // sets the license and user id.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets the Aspose license before any message is parsed, then takes the user id from the
        /// mailbox folder. A mailbox folder without '/' makes construction throw.
        /// </summary>
        public ExternalMailSourceOffice365Online(MailSource mailSource)
            : base(mailSource)
        {
            // Set Aspose license
            license = new License();
            license.SetLicense("Aspose.Total.lic");

            // Get the User Id
            userId = this.GetUserIDFromMailboxFolder(mailSource.MailboxFolder);
        }

        /// <summary>
        /// Splits on '/' and returns the first segment; for "abc/Inbox/Child" that is "abc". A
        /// string with no '/' is rejected, so every later path has both a user part and a folder
        /// part.
        /// </summary>
        private string GetUserIDFromMailboxFolder(string folder)
        {
            string[] folderSplit = folder.Split('/');
            if (folderSplit.Length < 2)
                throw new MailSourceException(MailSourceError.Generic, "Invalid mailbox folder format: " + folder +
                    ". Required folder format: \"<ObjectID|UPN>/<folder>\"");
            return folderSplit[0];
        }

        private string GetFolderNameFromMailbox(string folder)
        {
            string userId = this.GetUserIDFromMailboxFolder(folder);
            // Drops the user id and its slash from the front: "abc/Inbox/Child" minus the first 4
            // characters gives "Inbox/Child".
            return folder.Remove(0, userId.Length + 1);
        }
        /// <summary>
        /// Dropping the client is enough to end the session; IsLoggedIn then reports false and
        /// every guarded call throws NoSession.
        /// </summary>
        public override void CloseSession()
        {
            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.SensitiveData, "CloseSession");
            this.graphClient = null;
        }

        /// <summary>
        /// Deletes a message by its immutable id. A timeout, a missing message (404) and any other
        /// failure each surface as a MailSourceException.
        /// </summary>
        public override void DeleteMessage(string messageUid)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            try
            {
                RenewTokenIfNeeded();

                ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Begin DeleteMessage: " + messageUid, null);
                
                // The Prefer header makes Graph treat messageUid as an immutable id, matching the
                // ids that GetMessageUIDs returns.
                var deleteMessageRequest = this.graphClient.Users[this.userId].Messages[messageUid].Request();
                deleteMessageRequest.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));

                // Wait returns false on timeout instead of throwing; a Graph failure arrives as an
                // AggregateException, which the handlers below unwrap.
                if (!deleteMessageRequest.DeleteAsync().Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                {
                    throw new MailSourceException(MailSourceError.DeleteMessage, "Deleting message: " + messageUid + " timed out.");
                }

                ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "End DeleteMessage: " + messageUid, null);
            }
            catch (AggregateException ex)
            {
                // A 404 from Graph is reported as "message not found", so callers can tell a
                // vanished message apart from other failures.
                if (ex.InnerException is ServiceException odataEx && odataEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new MailSourceException("Deleting: " + messageUid + " failed. Message not found. " + ex.Message, ex);
                }
                else
                {
                    throw new MailSourceException("Deleting message: " + messageUid + " failed. " + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                throw new MailSourceException(MailSourceError.DeleteMessage, "Deleting message: " + messageUid + " failed.", ex);
            }
        }

        /// <summary>
        /// Downloads the raw MIME of one message, re-saves it as an EML temp file and returns its
        /// path in messageFile. messageFlags and serverDate stay empty strings here, and succeeded
        /// becomes true only once the file exists.
        /// </summary>
        public override void DownloadMessage(string sourceDesc, string messageUid, out bool succeeded, out string messageFile, out string messageFlags, out string serverDate)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            succeeded = false;
            messageFile = "";
            messageFlags = "";
            serverDate = "";
            // A log entry with no parsed message yet, so error texts still name the message uid if
            // the download or the parse fails.
            EmailLogEntry logEntry = new EmailLogEntry(null, messageUid);
            try
            {
                ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Begin DownloadMessage: " + messageUid, null);

                RenewTokenIfNeeded();
                
                // The SDK builds the message URL with the right user, id and headers, and the
                // request is then sent by hand so the URL can be extended.
                var downloadMessageRequest = this.graphClient.Users[this.userId].Messages[messageUid].Request().GetHttpRequestMessage();
                // Appending "/$value" asks Graph for the message's raw MIME content instead of its
                // JSON form.
                downloadMessageRequest.RequestUri = new Uri(downloadMessageRequest.RequestUri.OriginalString + "/$value");
                downloadMessageRequest.Headers.Add("Prefer", "IdType=\"ImmutableId\"");

                Task<System.Net.Http.HttpResponseMessage> downloadTask = graphClient.HttpProvider.SendAsync(downloadMessageRequest);
                // Sending uses the separate, longer-configurable download timeout; reading the
                // body below uses the general service timeout.
                if (!downloadTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceDownloadTimeout)))
                {
                    throw new MailSourceException(MailSourceError.DownloadMessage, "Downloading message: " + messageUid + " timed out.");
                }

                var eml = downloadTask.Result.Content.ReadAsByteArrayAsync();
                eml.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout));

                // The raw MIME bytes are kept as they are so that they can be parsed from a
                // stream.
                MemoryStream stream = new MemoryStream(eml.Result);
                // Aspose parses the MIME from the stream; its parsed message is used to rebuild
                // the log entry with message details.
                Aspose.Email.MailMessage message = Aspose.Email.MailMessage.Load(stream);
                logEntry = new EmailLogEntry(message, messageUid);

                // A new empty temp file is created first and then overwritten by the EML save, so
                // the path exists before saving.
                messageFile = Path.GetTempFileName();
                message.Save(messageFile, SaveOptions.DefaultEml);
                // The existence check is the only success test: a save that leaves no file turns
                // into a DownloadMessage error.
                if (File.Exists(messageFile))
                {
                    succeeded = true;
                }
                else
                {
                    throw new MailSourceException(MailSourceError.DownloadMessage, "Saving message file " + messageFile + " failed for message: " + logEntry);
                }

                ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, $"End DownloadMessage: {logEntry}", null);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException is ServiceException odataEx && odataEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new MailSourceException("Downloading message: " + logEntry + " failed. Message not found. " + ex.Message, ex);
                }
                else
                {
                    throw new MailSourceException("Downloading message: " + logEntry + " failed. " + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                throw new MailSourceException(MailSourceError.DownloadMessage, "Downloading message: " + logEntry + " failed.", ex);
            }
        }

        /// <summary>
        /// Returns every message id in the selected folder as one comma-joined string, oldest
        /// received first. An empty folder yields "".
        /// </summary>
        public override void GetMessageUIDs(out string messageUids)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "Begin GetMessageUIDs.");

            messageUids = "";

            try
            {
                RenewTokenIfNeeded();

                // Only the Id property is requested, to keep the pages small, and ordering by
                // receivedDateTime fixes the order of the result.
                var getMessageUidsPageRequest = this.graphClient.Users[this.userId].MailFolders[this.selectedFolderUid].Messages.Request()
                    .Select(m => new
                    {
                        Id = m.Id
                    })
                    .OrderBy("receivedDateTime");
                // Immutable ids are requested so the ids stay the same if a message moves between
                // folders, and match what the other calls expect.
                getMessageUidsPageRequest.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));

                var page = getMessageUidsPageRequest.GetAsync();

                var uids = "";

                // Follows Graph paging until no next-page request is left; each page is awaited
                // with the service timeout.
                while (true)
                {
                    if (!page.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                    {
                        throw new MailSourceException(MailSourceError.GetMessageUIDs, "Getting messageUIDs timed out.");
                    }

                    // Joins without a leading comma: pages with ids A,B then C build "A", "A,B",
                    // "A,B,C".
                    foreach (var message in page.Result)
                    {
                        if (uids != "")
                        {
                            uids = uids + "," + message.Id;
                        }
                        else
                        {
                            uids += message.Id;
                        }
                    }

                    var nextPageRequest = page.Result.NextPageRequest;

                    if (nextPageRequest == null)
                    {
                        break;
                    }

                    // A next-page request does not carry the first request's headers, so the
                    // immutable-id preference is added again on every page.
                    nextPageRequest.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));
                    page = nextPageRequest.GetAsync();
                }

                messageUids = uids;
                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "End GetMessageUIDs.");
            }
            catch (Exception ex)
            {
                throw new MailSourceException(MailSourceError.GetMessageUIDs, "Getting messageUIDs failed.", ex);
            }
        }

        public override void IsLoggedIn(out bool loggedIn)
        {
            loggedIn = (graphClient != null);
        }

        /// <summary>
        /// Walks the whole folder tree of the user, rebuilds the folder cache, and returns the
        /// folder ids comma-joined in listing order: each top-level folder followed by its subtree.
        /// </summary>
        public override void ListFolders(out string folders)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            folders = "";
            try
            {
                // The top-level page does not call RenewTokenIfNeeded, so it runs on the current
                // token.
                var page = this.graphClient.Users[this.userId].MailFolders.Request().GetAsync();

                // The cache is replaced, not appended to, so an earlier listing's entries never
                // linger.
                foundFolders = new List<Tuple<MailFolder, string>>();
                while (true)
                {
                    if (!page.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                    {
                        throw new MailSourceException(MailSourceError.ListFolders, "Listing folders timed out.");
                    }
                    foreach (var mf in page.Result)
                    {
                        // Top-level folders are stored under their bare display name; only
                        // descendants get "Parent/Child" paths.
                        this.foundFolders.Add(new Tuple<MailFolder, string>(mf, mf.DisplayName));
                        
                        if (mf.ChildFolderCount > 0)
                        {
                            // Recursion is skipped for leaf folders, which saves one request per
                            // folder with no children.
                            this.GetChildFolders(mf.Id, mf.DisplayName, ref this.foundFolders);
                        }
                    }

                    if (page.Result.NextPageRequest == null)
                    {
                        break;
                    }

                    page = page.Result.NextPageRequest.GetAsync();
                }
            }
            catch (Exception ex)
            {
                // Clearing the cache on failure makes the next SelectFolder list again instead of
                // using a half-filled list.
                foundFolders = null;
                throw new MailSourceException(MailSourceError.ListFolders, "Listing folders failed.", ex);
            }

            // Runs only on success; the return string holds ids, while the cached display paths
            // serve SelectFolder.
            folders = string.Join(",", foundFolders.Select(f => f.Item1.Id));
        }

        /// <summary>
        /// Builds a Graph client that stamps the given token as a bearer header on every request,
        /// optionally through a proxy, and records the time for renewal checks.
        /// </summary>
        public override void OpenSession(string token)
        {
            //Location of Graph Service
            string serviceRoot = "https://graph.microsoft.com/v1.0/";

            // An existing client is dropped first, so a renewal through this method replaces the
            // session.
            if (graphClient != null)
            {
                this.CloseSession();
            }

            try
            {
                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "Begin OpenSession.");
                
                string proxy = mailSource.Oauth2.ProxyAddress;
                if (proxy == "")
                {
                    // no proxy defined
                    graphClient = new GraphServiceClient(
                        serviceRoot,
                        new DelegateAuthenticationProvider((requestMessage) =>
                    {
                        // The token is captured by the lambda; the client keeps sending this same
                        // token until OpenSession is called again.
                        requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", token);
                        return Task.FromResult(0);
                    })
                    );
                }
                else
                {
                    if (proxy.Length < 7 || proxy.Substring(0, 7).ToLower() != "http://")
                        proxy = "http://" + proxy;
                    // The proxied handler does not follow redirects; the proxy is bypassed for
                    // local addresses.
                    var proxyHttp = new HttpProvider(
                        new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, Proxy = new System.Net.WebProxy(proxy, true) },
                        false,
                        null);
                    graphClient = new GraphServiceClient(
                        serviceRoot,
                        new DelegateAuthenticationProvider((requestMessage) =>
                    {
                        requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", token);
                        return Task.FromResult(0);
                    }),
                        proxyHttp
                        );
                }

                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "End OpenSession.");
            }
            catch (Exception ex)
            {
                throw new MailSourceException(MailSourceError.OpenSession, "Creating Microsoft Graph client failed.", ex);
            }

            // Set only after the client was built; a failed open throws before it, so the old
            // timestamp stays.
            tokenTimestamp = DateTime.Now;
        }

        /// <summary>
        /// Resolves "&lt;user&gt;/&lt;folder path&gt;" to a cached folder by its display path,
        /// case-insensitively, stores its id for GetMessageUIDs and returns the folder's total item
        /// count.
        /// </summary>
        public override void SelectFolder(string folderNameWithUserId, out int messageCount)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "Begin SelectFolder.");

            messageCount = 0;

            // Lists folders on demand, so SelectFolder works without an explicit ListFolders call;
            // the returned id string is ignored.
            if (this.foundFolders == null)
            {
                ListFolders(out var retString);
            }

            // The user part of this argument is stripped and not compared with the session's user
            // id.
            var folderName = this.GetFolderNameFromMailbox(folderNameWithUserId);

            // Lowercased path segments: "abc/Inbox/Child" gives ["inbox", "child"].
            var folderNameSplit = folderName.ToLower().Split('/');

            //This function cannot detect Inbox or Sent Folders correctly if they are localized
            //These two folders are special folders called "distinguished folders" and are accessible through their system name.
            //In this implementation, we utilize this method, knowing these folders' system names.
            if (folderNameSplit[0] == "inbox" || folderNameSplit[0] == "sent items" || folderNameSplit[0] == "sentitems")
            {
                var fixedFolderName = "";
                if (this.FixLocalizedFolderNames(folderNameSplit, out fixedFolderName))
                {
                    folderName = fixedFolderName;
                }
            }

            // The first cached folder whose path matches wins, so with duplicate display paths the
            // one listed earlier is selected.
            var mailFolderTuple = foundFolders.FirstOrDefault(f => f.Item2.ToLower() == folderName.ToLower());
            if (mailFolderTuple == null)
            {
                throw new MailSourceException(MailSourceError.SelectFolder, "Couldn't find the specified folder.");
            }

            // Stored before the count request, so it remains set even if that request then times
            // out.
            this.selectedFolderUid = mailFolderTuple.Item1.Id;

            // A separate GET on the folder is needed because the cached folder objects are not
            // refreshed here.
            Task<MailFolder> pageTask = graphClient.Users[this.userId].MailFolders[this.selectedFolderUid].Request().GetAsync();
            if (!pageTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
            {
                throw new MailSourceException(MailSourceError.SelectFolder, "Getting folder " + this.selectedFolderUid + " timed out.");
            }
             
            // A missing count leaves messageCount at 0 instead of failing.
            var totalItemCount = pageTask.Result.TotalItemCount;
            if (totalItemCount != null)
            {
                messageCount = (int)totalItemCount;
            }

            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, $"End SelectFolder: {folderName}, message count: {messageCount}.");
        }

        /// <summary>
        /// Uploading is not available for this source; every call throws.
        /// </summary>
        public override void UploadMessage(string messageFile, string mailboxFolder, string messageFlags, string serverDate, string messageUid)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes every attachment of a message one by one, after first listing only their ids. A
        /// message without attachments needs no delete request.
        /// </summary>
        public override void RemoveAttachments(string messageUid)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            try
            {
                RenewTokenIfNeeded();

                var listAttachmentsRequest = this.graphClient.Users[this.userId].Messages[messageUid].Attachments.Request().GetHttpRequestMessage();
                // "?$select=id" limits the listing response to attachment ids.
                listAttachmentsRequest.RequestUri = new Uri(listAttachmentsRequest.RequestUri.OriginalString + "?$select=id");
                listAttachmentsRequest.Headers.Add("Prefer", "IdType=\"ImmutableId\"");

                // Sent through the raw HTTP provider, so the response is read as JSON text and not
                // as SDK objects.
                Task<System.Net.Http.HttpResponseMessage> pageTask = graphClient.HttpProvider.SendAsync(listAttachmentsRequest);
                if (!pageTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                {
                    throw new MailSourceException(MailSourceError.RemoveAttachments, "Getting attachment UIDs timed out.");
                }

                var responseString = pageTask.Result.Content.ReadAsStringAsync();
                responseString.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout));

                // The response is a JSON object whose "value" array holds one object per
                // attachment, each with an "id".
                var responseJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString.Result);
                // Newtonsoft deserializes nested JSON into JToken types, so each array item is
                // cast to JObject to read its id.
                foreach (var attachment in (dynamic)responseJson["value"])
                {
                    JObject attachmentObj = (JObject)attachment;

                    var removeAttachmentRequest = this.graphClient.Users[this.userId].Messages[messageUid].Attachments[attachmentObj.GetValue("id").ToString()].Request();
                    removeAttachmentRequest.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));

                    // A timeout on any attachment stops the loop, so attachments after it are not
                    // deleted.
                    if (!removeAttachmentRequest.DeleteAsync().Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                    {
                        throw new MailSourceException(MailSourceError.RemoveAttachments, "Deleting attachment " + attachmentObj.GetValue("id").ToString() + " timed out.");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MailSourceException(MailSourceError.RemoveAttachments, "Deleting attachments of message id: " + messageUid + " failed.", ex);
            }
        }
        //MarkMessageImported does not modify the emailmessage
        //it puts a key value pair into the ms graph message's extension field
        //reference: https://docs.microsoft.com/en-us/graph/extensibility-overview
        // The value is a list of strings, each string represents
        // one import mark to the Email in the vault.
        public override void MarkMessageImported(string messageUid, string vaultSpecificMark)
        {
            // No session check runs here; with no client the first Graph call fails and is
            // reported as a marking failure.
            try
            {
                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.SensitiveData,
                    "Begin MarkMessageImported: " + messageUid + ", mark: " + vaultSpecificMark + ".");

                // Get previous values from Graph so we don't overwrite them but add the new value.
                List<string> oldValues = GetMessageImportMarks(messageUid);
                // A message with marks already has the extension, which is then updated, not created.
                bool extensionExists = oldValues.Count > 0;
                oldValues.Add(vaultSpecificMark);

                // The mark list is stored in a Graph open extension on the message, under the name
                // set here, which GetMessageImportMarks reads back.
                OpenTypeExtension mftExtension = new OpenTypeExtension
                {
                    ExtensionName = "Com.M-Files.Imported",
                    AdditionalData = new Dictionary<string, object>()
                };

                // The whole list is written each time, old marks plus the new one, since an update
                // replaces the stored property value.
                mftExtension.AdditionalData.Add("Imported", oldValues);

                Task addExtTask;
                // An existing extension is updated by name with PATCH; a new one is created with
                // POST on the extensions collection, since creating it twice is not allowed.
                if (extensionExists)
                {
                    var updateMarkRequest = this.graphClient.Users[this.userId].Messages[messageUid].Extensions[mftExtension.ExtensionName].Request();
                    updateMarkRequest.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));
                    addExtTask = updateMarkRequest.UpdateAsync(mftExtension);
                }
                else
                {
                    var addMarkRequest = this.graphClient.Users[this.userId].Messages[messageUid].Extensions.Request();
                    addMarkRequest.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));
                    addExtTask = addMarkRequest.AddAsync(mftExtension);
                }
                if (!addExtTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                {
                    throw new MailSourceException("Marking message: " + messageUid + " as imported timed out.");
                }
                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.SensitiveData,
                    "End MarkMessageImported: " + messageUid + ", mark: " + vaultSpecificMark + ".");
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException is ServiceException odataEx && odataEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new MailSourceException("Marking message: " + messageUid + " failed. Message not found. " + ex.Message, ex);
                }
                else
                {
                    throw new MailSourceException("Marking message: " + messageUid + " failed. " + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                throw new MailSourceException("Marking message: " + messageUid + " as imported failed. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// A message counts as imported for this vault only if its mark list holds
        /// vaultSpecificMark exactly, with case-sensitive comparison.
        /// </summary>
        public override void IsMessageImported(string messageUid, string vaultSpecificMark, out bool isImported)
        {
            isImported = false;
            List<string> values = GetMessageImportMarks(messageUid);

            if (values.Contains(vaultSpecificMark))
            {
                isImported = true;
            }

            ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.SensitiveData, $"IsMessageImported: {messageUid}: {isImported}, mark: {vaultSpecificMark}.");
        }

        /// <summary>
        /// Reads the import-mark list from the message's open extension. A 404, whether the
        /// extension or the message is missing, yields an empty list, so callers treat unmarked and
        /// unknown messages alike.
        /// </summary>
        private List<string> GetMessageImportMarks(string messageUid)
        {
            try
            {
                RenewTokenIfNeeded();
                // get ext
                string extName = "Com.M-Files.Imported";
                
                // The extension is addressed by its name, the same one MarkMessageImported writes.
                var request = this.graphClient.Users[this.userId].Messages[messageUid].Extensions[extName].Request();
                request.Headers.Add(new MsGraph.HeaderOption("Prefer", "IdType=\"ImmutableId\""));
                System.Threading.Tasks.Task<Microsoft.Graph.Extension> pageTask = request.GetAsync();
                
                if (!pageTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                {
                    throw new MailSourceException("Getting import marks of message: " + messageUid + " timed out.");
                }

                // Custom extension properties come back in AdditionalData, not as typed members.
                var dict = pageTask.Result.AdditionalData;
                if (dict.ContainsKey("Imported"))
                {
                    // The SDK gives the value as a System.Text.Json JsonElement; its ToString
                    // returns the raw JSON, such as ["vaultA","vaultB"], which Newtonsoft then
                    // reads into a list.
                    var ret = ((JsonElement)dict["Imported"]);
                    return JsonConvert.DeserializeObject<List<string>>(ret.ToString());
                }
                else
                {
                    return new List<string>();
                }
            }
            catch (AggregateException ex)
            {
                // Only the not-found case is turned into "no marks"; any other Graph error is
                // raised.
                if (ex.InnerException is ServiceException odataEx && odataEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new List<string>();
                }
                throw new MailSourceException("Getting import information of message: " + messageUid + " failed. " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new MailSourceException("Getting import information of message: " + messageUid + " failed. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the folder hierarchy with fixed Inbox and Sent Items display names (can be localized)
        /// </summary>
        /// <param name="folderPathSplit">Folder path split by '/'-s, ex: Inbox/Child1/Child2</param>
        /// <param name="fixedFolderPath">Returns the folder hierarchy with fixed Inbox and Sent Items display names (can be localized)</param>
        private bool FixLocalizedFolderNames(string[] folderPathSplit, out string fixedFolderPath)
        {
            // lastFolder holds the lowercased system name and is also used in the error messages,
            // so it is set before waiting.
            Task<MailFolder> pageTask;
            string lastFolder = "";
            try
            {
                // Inbox and Sent Items are fetched through their well-known Graph names, which
                // work whatever language the mailbox uses.
                if (folderPathSplit[0] == "inbox")
                {
                    pageTask = this.graphClient.Users[this.userId].MailFolders.Inbox.Request().GetAsync();
                    lastFolder = "inbox";
                }
                else
                {
                    pageTask = this.graphClient.Users[this.userId].MailFolders.SentItems.Request().GetAsync();
                    lastFolder = "sentitems";
                }

                if (!pageTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                {
                    throw new MailSourceException("Getting mailfolder: " + lastFolder + " timed out.");
                }

                fixedFolderPath = "";

                var resultFolder = pageTask.Result;
                // With an unlocalized Inbox the display name already matches the path, so false is
                // returned and the caller keeps its path. For "sent items" the displayed name
                // lowercases to "sent items", not "sentitems", so that path is rebuilt the same
                // way.
                if (resultFolder.DisplayName.ToLower() == lastFolder)
                {
                    // nothing needs to be fixed
                    fixedFolderPath = null;
                    return false;
                }

                // This changes the caller's array in place; only the first segment is replaced
                // with the server's display name.
                folderPathSplit[0] = resultFolder.DisplayName;

                // Rejoins with '/': a localized Inbox named "Posteingang" turns ["inbox", "child"]
                // into "Posteingang/child", which the caller then matches against the cache
                // case-insensitively.
                foreach (var folder in folderPathSplit)
                {
                    if (fixedFolderPath == "")
                    {
                        fixedFolderPath = fixedFolderPath + folder;
                    }
                    else
                    {
                        fixedFolderPath = fixedFolderPath + "/" + folder;
                    }
                }

            }
            catch (AggregateException ex)
            {
                throw new MailSourceException("Getting folder: " + lastFolder + " failed. " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new MailSourceException("Getting folder: " + lastFolder + " failed. " + ex.Message, ex);
            }

            return true;
        }

        /// <summary>
        /// Depth-first: adds each child under "parent path/child name" and recurses into children
        /// that have their own children, so a parent always comes before its descendants in the
        /// list.
        /// </summary>
        private void GetChildFolders(string mailfolderUid, string folderHierarchicalName, ref List<Tuple<MailFolder, string>> folderCollection)
        {
            try
            {
                var page = this.graphClient.Users[this.userId].MailFolders[mailfolderUid].ChildFolders.Request().GetAsync();

                while (true)
                {
                    if (!page.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                    {
                        throw new MailSourceException(MailSourceError.ListFolders, "Getting folders timed out.");
                    }
                    // A timeout or failure at any depth becomes a ListFolders error, and the whole
                    // listing is abandoned.
                    foreach (var mf in page.Result.CurrentPage)
                    {
                        // Paths are made of display names, so a display name that contains '/'
                        // produces a path that cannot be told apart from a deeper folder.
                        var currentFolderHierarchicalName = folderHierarchicalName + "/" + mf.DisplayName;
                        folderCollection.Add(new Tuple<MailFolder, string>(mf, currentFolderHierarchicalName));

                        if (mf.ChildFolderCount > 0)
                        {
                            this.GetChildFolders(mf.Id, currentFolderHierarchicalName, ref folderCollection);
                        }
                    }

                    if (page.Result.NextPageRequest == null)
                    {
                        break;
                    }

                    page = page.Result.NextPageRequest.GetAsync();
                }
            }
            catch (Exception ex)
            {
                throw new MailSourceException(MailSourceError.ListFolders, "Getting folders failed.", ex);
            }
        }

        private void RenewTokenIfNeeded()
        {
            //check if token needs to be renewed (should occur within 1 hour, 10 minutes is the buffer)
            //if it does, get a new token and reopen the session
            if ((DateTime.Now - tokenTimestamp).TotalMinutes >= 50)
            {
                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "Begin token renewal.");

                // Silent authentication takes the mail source by reference, so the mail source can
                // be updated while the new token is fetched.
                IExternalMailSourceAuth auth = new ExternalMailSourceAuthMicrosoft();
                string tokenResult = auth.AuthenticateSilent(ref mailSource);
                // Reopening closes the current client, builds one with the fresh token and resets
                // the timestamp, so the next check waits another 50 minutes.
                OpenSession(tokenResult);

                ExternalMailSourceLogger.Log(LoggingHelper.VerbosityLevel.Higher, "End token renewal.");
            }
        }

        /// <summary>
        /// Sends an HTML mail from the session's user to parsed To, Cc and Bcc lists, without
        /// saving a copy in Sent Items.
        /// </summary>
        public override void SendMail(string toRecipients, string ccRecipients, string bccRecipients, string subject, string mailBody)
        {
            bool loggedIn = false;
            this.IsLoggedIn(out loggedIn);
            if (!loggedIn)
            {
                throw new MailSourceException(MailSourceError.NoSession, "Invalid Exchange Online session.");
            }

            try
            {
                ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Begin SendMail ", null);

                RenewTokenIfNeeded();
                // Each list string is comma-separated; blank entries are dropped, so "" gives an
                // empty recipient list.
                var toRecipientsList = ParseRecipients(toRecipients);
                var ccRecipientsList = ParseRecipients(ccRecipients);
                var bccRecipientsList = ParseRecipients(bccRecipients);

                // The sender is the user id from the mailbox folder, which may be an object id or
                // a user principal name.
                var fromRecipient = new Recipient
                {
                    EmailAddress = new EmailAddress { Address = this.userId }
                };

                var sendMessage = new MsGraph.Message
                {
                    Subject = subject,
                    Body = new ItemBody
                    {
                        ContentType = BodyType.Html,
                        Content = mailBody                  
                    },
                    ToRecipients = toRecipientsList,
                    CcRecipients = ccRecipientsList,
                    BccRecipients = bccRecipientsList
                };

                if (fromRecipient != null)
                {
                    sendMessage.Sender = fromRecipient;
                }

                // The request goes to the sendMail action of the sender's mailbox; the false
                // argument is the save-to-sent-items flag.
                var sendMessageRequest = this.graphClient.Users[sendMessage.Sender.EmailAddress.Address].SendMail(sendMessage, false).Request();

                var sentMailTask = sendMessageRequest.PostAsync();

                if (!sentMailTask.Wait(TimeSpan.FromMilliseconds(ExternalMailSourcesModule.Configuration.MailServiceTimeout)))
                {
                    ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Sending mail timed out.", null);
                    throw new MailSourceException("Sending mail timed out.");
                }
                else
                {
                    ExternalMailSourceLogger.Log(mailSource, LoggingHelper.VerbosityLevel.SensitiveData, "Mail sent successfully", null);
                }
            }
            catch(AggregateException ex)
            {
                // Graph errors carry an HTTP status that is put into the message twice, by name
                // and by number, such as "Forbidden 403".
                if (ex.InnerException is MsGraph.ServiceException se)
                {
                    // Get the status code
                    throw new MailSourceException("Sending mail failed. Status code: " + se.StatusCode.ToString() + " " + ((int)se.StatusCode).ToString() + ". " + ex.Message, ex);
                }
                else
                {
                    throw new MailSourceException("Sending mail failed. " + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                throw new MailSourceException("Sending mail failed. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Splits on commas and keeps only entries that parse to a non-empty address; a comma
        /// inside a display name splits the entry.
        /// </summary>
        private List<Recipient> ParseRecipients(string recipientsText)
        {
            List<Recipient> list = new List<Recipient>();

            char[] delimiter = new char[] { ',' };
            foreach (var recipientText in recipientsText.Split(delimiter))
            {
                var r = ParseRecipient(recipientText);
                if (r != null) list.Add(r);
            }

            return list;
        }

        /// <summary>
        /// Parses "Name &lt;addr&gt;" or a bare "addr" into a Graph recipient; blank input, or an
        /// entry whose address part is empty, gives null.
        /// </summary>
        private Recipient ParseRecipient(string recipientText)
        {
            Recipient returnRecipient = null;
            var trimText = recipientText.Trim();
            if (trimText.Length > 0)
            {
                var name = string.Empty;
                var address = string.Empty;

                // Splitting on '<' separates name from address: "Some Name <addr>" gives "Some
                // Name " and "addr>". The name keeps its trailing space.
                var split = trimText.Split(new char[] { '<' });
                if (split.Length == 1)
                {
                    address = split[0];
                }
                else if (split.Length > 1)
                {
                    name = split[0];
                    address = split[1];
                }

                if (address.StartsWith("<"))
                {
                    address = address.Substring(1);
                }
                // Strips the closing bracket, so "addr>" becomes "addr".
                if (address.EndsWith(">"))
                {
                    address = address.Substring(0, address.Length - 1);
                }

                // An entry such as "Name <>" ends with an empty address and is skipped by
                // returning null.
                if (address.Length > 0)
                {
                    var emailRecipient = new EmailAddress();
                    emailRecipient.Address = address;
                    emailRecipient.Name = name;

                    returnRecipient = new Recipient();
                    returnRecipient.EmailAddress = emailRecipient;
                }
            }

            return returnRecipient;
        }
    }
}
