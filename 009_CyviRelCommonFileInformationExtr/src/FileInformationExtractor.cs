/*
 * Defines the extractor contract and its email implementation. EmailExtractorInfo accepts .msg,
 * .eml and .emlx files by extension and builds an EmailExtractor. That extractor sets the library
 * license from an embedded resource, loads the message in its constructor, and then maps the
 * message into a FieldType-keyed dictionary. Message IDs are put in angle-bracket form, addresses
 * become string arrays, sensitivity and priority are translated to the COM-visible enums, and
 * timestamps are converted to UTC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Email.Mapi;
using Aspose.Email;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using System.Linq;

namespace CyviRel.Common.FileInformationExtractor
{
    /// <summary>
    /// Interface for file information extractor.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IInformationExtractor : IDisposable
    {
        FileType FileType
        {
            get;
        }

        /// <summary>
        /// Extracts fields from specified file.
        /// </summary>
        IDictionary<FieldType, object> ExtractFields();
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    interface IExtractorInfo
    {
        IInformationExtractor Create(FileInfo file);

        bool CanExtract(FileInfo file);
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    class EmailExtractorInfo : IExtractorInfo
    {
        public bool CanExtract(FileInfo file)
        {
            // A file with no extension is rejected before the switch.
            if (string.IsNullOrEmpty(file.Extension))
                return false;

            // Lower-casing makes the match case-insensitive, so "Mail.MSG" is accepted.
            var ext = file.Extension.ToLowerInvariant();
            switch(ext)
            {
                case ".msg": return true;
                case ".eml": return true;
                case ".emlx": return true;
                default:
                    return false;
            }
        }

        public IInformationExtractor Create(FileInfo file)
        {
            return new EmailExtractor(file);
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public class EmailExtractor : IInformationExtractor, IDisposable
    {
        MailMessage m_message;
        string m_filePath;
        const string AsposeLicenseName = ".Aspose.Total.lic";

        internal EmailExtractor(FileInfo file)
        {
            var assembly = Assembly.GetAssembly(typeof(EmailExtractor));
            // Embedded resource names are the namespace of the class that holds the resource, with "." and the resource filename appended.
            // Thus, if the Aspose license is stored in the root of the project, the default namespace of the project denotes the resource root.
            var resource = typeof(EmailExtractor).Namespace + AsposeLicenseName;
            // Set the Aspose license for this session.
            using (Stream s = assembly.GetManifestResourceStream(resource))
            {
                // The license is set on every construction, before the message is loaded.
                new License().SetLicense(s);
            }

            m_filePath = file.FullName;
            // Loading here means a file that cannot be parsed fails inside Create, not inside
            // ExtractFields.
            m_message = MailMessage.Load(m_filePath);
            FileType = FileType.EmailMessage;
        }

        public void Dispose()
        {
            m_message.Dispose();
            m_message = null;
        }

        public FileType FileType 
        { 
            get; 
            private set; 
        }
        

        public IDictionary<FieldType, object> ExtractFields()
        {
            // InReplyTo is the only key added conditionally. Every other key is always present,
            // though its value may be an empty string or a default timestamp.
            var result = new Dictionary<FieldType, object>();

            result[FieldType.MessageID] = FormatMsgID(m_message.MessageId);

            var inReplyTo = GetInReplyTo();
            if (!string.IsNullOrEmpty(inReplyTo))
                result[FieldType.InReplyTo] = inReplyTo;

            string sender = m_message.From != null ? m_message.From.Address : string.Empty;
            if (sender.Length == 0)
            {
                // if Sender Email Address is empty then try to get it using diferent method
                var mapiMessage = MapiMessage.Load(m_filePath);
                // The file is read a second time through the MAPI loader, and a null SMTP sender
                // becomes an empty string, so From is never null.
                sender = mapiMessage.SenderSmtpAddress ?? string.Empty;
            }

            result[FieldType.From] = sender;
            // The lazy address sequences are turned into arrays, so the dictionary holds fixed
            // values rather than enumerators over the message.
            result[FieldType.To] = GetEmailAddresses(m_message.To).ToArray();
            result[FieldType.Cc] = GetEmailAddresses(m_message.CC).ToArray();
            result[FieldType.Subject] = m_message.Subject;
            result[FieldType.Sensitivity] = GetSensitivity();
            result[FieldType.Importance] = GetImportance();
            result[FieldType.Received] = GetReceivedTimestamp();
            result[FieldType.Sent] = GetSentTimestamp();

            return result;
        }

        private IEnumerable<string> GetEmailAddresses(MailAddressCollection addresses)
        {
            foreach(var i in addresses)
            {
               yield return i.Address;
            }
        }
        private EmailSensitivity GetSensitivity()
        {
            switch (m_message.Sensitivity)
            {
                case MailSensitivity.None: return EmailSensitivity.None;
                case MailSensitivity.Normal: return EmailSensitivity.Normal;
                case MailSensitivity.Personal: return EmailSensitivity.Personal;
                case MailSensitivity.Private: return EmailSensitivity.Private;
                case MailSensitivity.CompanyConfidential: return EmailSensitivity.CompanyConfidential;
                // Any sensitivity outside the five mapped values throws, which aborts the whole
                // ExtractFields call.
                default:
                    throw new ArgumentException(string.Format("{0}", m_message.Sensitivity));
            }
        }

        private EmailImportance GetImportance()
        {
            switch (m_message.Priority)
            {
                case MailPriority.Normal: return EmailImportance.Normal;
                case MailPriority.Low: return EmailImportance.Low;
                case MailPriority.High: return EmailImportance.High;
                // Priorities other than Normal, Low and High throw, and EmailImportance.None is
                // never produced here.
                default:
                    throw new ArgumentException(string.Format("{0}", m_message.Priority));
            }
        }

        private DateTime GetReceivedTimestamp()
        {
            // A message with no headers, or with no Received header, gets default(DateTime).
            if (!m_message.Headers.HasKeys())
                return default(DateTime);

            string receivedHeaderStr = m_message.Headers.GetDecodedValue("Received");
            if (string.IsNullOrEmpty(receivedHeaderStr))
                return default(DateTime);

            // Takes the text after the first semicolon. With no semicolon, IndexOf gives -1, so
            // the whole header is kept; for example "from x by y; <date>" leaves "<date>".
            var datetime_str = receivedHeaderStr.Substring(receivedHeaderStr.IndexOf(';') + 1).Trim();

            Match m = ReceivedDateParser.Match(datetime_str);
            if (!m.Success)
                return default(DateTime);

            DateTime date;
            // The fallback parses the whole raw header with the current culture and gives the
            // default value if that fails too.
            if (!DateTime.TryParse(m.Groups["date_time"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date))
                DateTime.TryParse(receivedHeaderStr, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out date);

            return date;
        }

        private DateTime GetSentTimestamp()
        {
            // If Date has Kind Unspecified, ToUniversalTime treats it as local time before
            // converting.
            return m_message.Date.ToUniversalTime();
        }

        private string GetInReplyTo()
        {
            if (!m_message.Headers.HasKeys())
                return "";

            // In-Reply-To is formatted the same way as MessageID, and a null or empty header
            // becomes an empty string.
            return FormatMsgID(m_message.Headers.Get("In-Reply-To"));
        }

        private static string FormatMsgID(string msgID)
        {
            if (string.IsNullOrEmpty(msgID))
                return "";

            string result = msgID.Trim();
            // Brackets are added only when the first character is not '<', so "abc@host" becomes
            // "<abc@host>", while "<abc@host>" is returned trimmed.
            if (result[0] != '<')
                return string.Format("<{0}>", result);

            return result;
        }

        /// <summary>
        /// Matches an optional three-letter day name with a comma, a day-month-year date (day of
        /// one or two digits, year of two to four), an hh:mm time with optional seconds, and a zone
        /// of two or three word characters or a signed four-digit offset. The whole span is
        /// captured as date_time.
        /// </summary>
        private static readonly Regex ReceivedDateParser = new Regex(
            @"(?<date_time>(?<day>\w{3}\s?[,])?\s*(?<date>\d{1,2}\s+\w{3}\s+\d{2,4})\s+(?<time>\d{2}[:]\d{2}([:]\d{2})?)\s+(?<zone>\w{2,3}|1ALPHA|([+]|[-])\d{4}))");

    }
}
