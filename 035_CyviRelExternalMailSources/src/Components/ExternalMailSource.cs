using System;
using System.Linq;

using CyviRel.ExternalMailSources.Components;
using CyviRel.ExternalMailSources.Types;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Class for handling external mail source protocol related functionalities. Inherited mails store handlers must implement all needed functions regarding to concrete store type.
	/// </summary>
	public abstract class ExternalMailSource : IExternalMailSource
	{
		#region Methods

		/// <summary>
		/// Constructor.
		/// </summary>
		public ExternalMailSource()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="mailSource">Mail Source that defines the mail store to operate with.</param> 
		public ExternalMailSource(MailSource mailSource)
		{
			this.mailSource = mailSource;
		}

		/// <summary>
		/// The finalizer flushes the shared logger when an instance is collected, so log lines
		/// written by the session reach the file.
		/// </summary>
		~ExternalMailSource()
		{
			ExternalMailSourceLogger.Flush();
		}

		/// <summary>
		/// Returns URI from URL string.
		/// </summary>
		/// <param name="address">Address where mail store can be found.</param>
		public static Uri GetUriFromString(string address)
		{
			// A null or empty address returns null, which means no proxy. An address that still
			// fails to parse throws MailSourceException.
			if (string.IsNullOrEmpty(address))
			{
				return null;
			}

			string preParsed = address;
			if (!preParsed.ToLower().StartsWith("http://"))
			{
				preParsed = "http://" + preParsed;
			}

			// Everything else is just on your own responsibility.
			if (Uri.TryCreate(preParsed, UriKind.Absolute, out var url))
			{
				return url;
			}

			throw new MailSourceException(MailSourceError.Generic, $"Invalid address \"{address}\".");
		}
		
		#endregion

		#region Implementation of IExternalMailSource interface

		/// <inheritdoc/>
		void IExternalMailSource.Init(ExternalMailSourcesCommonConf configuration)
		{
			// Initialization replaces the module-wide configuration, and that change is seen by
			// every component in the process.
			ExternalMailSourcesModule.Configuration = configuration;
			ExternalMailSourceLogger.Init();
		}
		
		/// <inheritdoc/>
		public abstract void CloseSession();

		/// <inheritdoc/>
		public abstract void DeleteMessage(string messageUid);

		/// <inheritdoc/>
		public abstract void DownloadMessage(string sourceDesc, string messageUid, out bool succeeded, out string messageFile,
			out string messageFlags, out string serverDate);

		/// <inheritdoc/>
		public abstract void GetMessageUIDs(out string messageUids);

		/// <inheritdoc/>
		public abstract void IsLoggedIn(out bool loggedIn);

		/// <inheritdoc/>
		public abstract void ListFolders(out string folders);

		/// <inheritdoc/>
		public abstract void OpenSession(string token);

		/// <inheritdoc/>
		public abstract void SelectFolder(string folder, out int messageCount);

		/// <inheritdoc/>
		public abstract void UploadMessage(string messageFile, string mailboxFolder, string messageFlags, string serverDate,
			string messageUid);

		/// <inheritdoc/>
		public abstract void RemoveAttachments(string messageUid);

		/// <inheritdoc/>
		public abstract void MarkMessageImported(string messageUid, string vaultSpecificMark);

		/// <inheritdoc/>
		public abstract void IsMessageImported(string messageUid, string vaultSpecificMark, out bool isImported);

		/// <inheritdoc/>
		public abstract void SendMail(string toRecipients, string ccRecipients, string bccRecipients, string subject,
			string mailBody);

		#endregion

		/// <summary>
		/// Mail source.
		/// </summary>
		protected MailSource mailSource = new MailSource();
	}
}
