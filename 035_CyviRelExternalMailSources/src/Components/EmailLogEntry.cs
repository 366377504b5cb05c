/*
 * Builds a one-line log text for a mail message: the UID, then the sizes of any attachments, then
 * the message date. The constructor reads the attachments and the date once, and ToString only
 * formats them.
 */
using Aspose.Email;
using System;
using System.Linq;


namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Helper class for formatting log entries for e-mails.
	/// </summary>
	internal class EmailLogEntry
	{
		private readonly AttachmentCollection attachments;
		private readonly DateTime messageTimestamp;
		private readonly string messageUid;

		public EmailLogEntry(MailMessage message, string messageUid)
		{
			this.messageUid = messageUid;

			// With a null message, attachments stays null and the timestamp keeps its default
			// value, so the text holds the UID and that default date.
			if (message != null)
			{
				this.attachments = message.Attachments;
				this.messageTimestamp = message.Date;
			}
		}

		public override string ToString()
		{
			string log = this.messageUid.ToString();
			if (attachments != null && attachments.Count > 0)
			{
				// For example, attachments of 100 and 2048 bytes produce "uid, attachment sizes
				// [100, 2048]".
				string attachmentSizes = string.Join(", ", attachments.Select(attachment => attachment.ContentDisposition.Size.ToString()));
				log += $", attachment sizes [{attachmentSizes}]";
			}
			if (messageTimestamp != null)
			{
				log += String.Format(", timestamp {0}", messageTimestamp.ToString());
			}


			return log;
		}
	}
}
