using System;
using System.Runtime.InteropServices;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// The COM mailbox interface; results come back as out parameters so plain COM clients can read
	/// them, and failures surface as exceptions.
	/// </summary>
	[ComVisible(true)]
	[Guid("61AAF273-7521-5072-BC76-010E0E63E59C")]
	public interface IExternalMailSource
	{
		//
		// Mail box access...
		//
		void OpenSession(String token);
		void CloseSession();
		/// <summary>
		/// The folder chosen here is the one later calls on UIDs and messages apply to.
		/// </summary>
		void SelectFolder(String folder, out Int32 messageCount);
		void ListFolders(out String folders);
		void GetMessageUIDs(out String messageUids);
		void DownloadMessage(String sourceDesc, String messageUid, out Boolean succeeded, out String messageFile, out String messageFlags, out String serverDate);
		void IsLoggedIn(out Boolean loggedIn);
		void DeleteMessage(String messageUid);
		void UploadMessage(String messageFile, String mailboxFolder, String messageFlags, String serverDate, String messageUid);
		void RemoveAttachments(String messageUid);

		//
		// Marking of the messages. Pop3 doesn't support this.
		//
		void MarkMessageImported(String messageUid, String vaultSpecificMark);
		void IsMessageImported(String messageUid, String vaultSpecificMark, out Boolean isImported);
		/// <summary>
		/// The configuration passes across COM by value, so it holds only ints and LPWStr strings.
		/// </summary>
		void Init( ExternalMailSourcesCommonConf configuration );

		//
		// Not exactly a mail protocol feature, but it is easier to call this from Task processor than set
		// Microsoft Graph API directly. Actually the SendMail command can use also other system protocols
		// than IMAP or Graph API.
		//
		void SendMail(string toRecipients, String ccRecipients, String bccRecipients, String subject, String mailBody);
	}
}
