/*
 * Defines a COM-visible mail source class derived from ExternalMailSource. Its session, folder,
 * message transfer, attachment, import-marking and send operations all throw
 * NotImplementedException. Only the constructor that takes a MailSource completes, handing the
 * source to the base class. The parameterless constructor also throws, after the base class has
 * been built from a fresh empty MailSource.
 */
using CyviRel.ExternalMailSources.Types;

using System;

using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Util;
using Google.Apis.Requests;
using Google.Apis.Discovery;
using Google.Apis.Json;
using Google.Apis.Auth.OAuth2.Responses;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using NLog.Filters;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// ClassInterfaceType.None means COM generates no class interface, so COM clients reach this
	/// object only through the interfaces it implements.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("962D312A-05E3-53FE-B7F5-C7867BB10D7F")]
	public class ExternalMailSourceGmail :
		 ExternalMailSource
	{


		/// <summary>
		/// The base constructor runs with a new empty MailSource before this body throws, so
		/// creating the object this way always fails after that base work.
		/// </summary>
		public ExternalMailSourceGmail()
			: base(new MailSource())
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// This is the only constructor that returns; it forwards the source to ExternalMailSource.
		/// </summary>
		public ExternalMailSourceGmail (MailSource mailSource) : base ( mailSource )
		{

		}
		public override void CloseSession()
		{
			throw new NotImplementedException();
		}

		public override void DeleteMessage(string messageUid)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Because the method throws, none of the out parameters are assigned, and a caller
		/// receives an exception in place of succeeded, messageFile, messageFlags or serverDate.
		/// </summary>
		public override void DownloadMessage(string sourceDesc, string messageUid, out bool succeeded, out string messageFile, out string messageFlags, out string serverDate)
		{
			throw new NotImplementedException();
		}

		public override void GetMessageUIDs(out string messageUids)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// A caller gets an exception here instead of loggedIn being set to false.
		/// </summary>
		public override void IsLoggedIn(out bool loggedIn)
		{
			throw new NotImplementedException();
		}

		public override void ListFolders(out string folders)
		{
			throw new NotImplementedException();
		}

		public override void OpenSession(string token)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// messageCount is never assigned; the throw is the only result.
		/// </summary>
		public override void SelectFolder(string folder, out int messageCount)
		{
			throw new NotImplementedException();
		}

		public override void UploadMessage(string messageFile, string mailboxFolder, string messageFlags, string serverDate, string messageUid)
		{
			throw new NotImplementedException();
		}

		public override void RemoveAttachments(string messageUid)
		{
			throw new NotImplementedException();
		}

		public override void MarkMessageImported(string messageUid, string vaultSpecificMark)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// isImported is never assigned; the throw is the only result.
		/// </summary>
		public override void IsMessageImported(string messageUid, string vaultSpecificMark, out bool isImported)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Every recipient, subject and body argument is ignored before the throw.
		/// </summary>
		public override void SendMail(string toRecipients, string ccRecipients, string bccRecipients, string subject, string mailBody)
		{
			throw new NotImplementedException();


		}
	}
}
