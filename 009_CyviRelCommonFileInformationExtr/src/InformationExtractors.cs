/*
 * Declares the COM-visible enums and the result interface shared by the extractor and its COM
 * wrapper. FileType names what was read, FieldType keys the values an IMFFileInformation returns,
 * and the two email enums carry the translated sensitivity and importance.
 */
using System;
using Aspose.Email.Mapi;
using Aspose.Email;

namespace CyviRel.Common.FileInformationExtractor
{
    /// <summary>
    /// Supported file types.
    /// </summary>
    [
    System.Runtime.InteropServices.Guid("87C35F75-AA8A-5BBA-9876-644F538AF8DF"),
    System.Runtime.InteropServices.ComVisible(true)
    ]
    public enum FileType
    {
        Unknown = 0,
        EmailMessage = 1
    }

    /// <summary>
    /// Supported fields.
    /// </summary>
    [
    System.Runtime.InteropServices.Guid("D186934A-1281-5649-8A71-9A64DC195A15"),
    System.Runtime.InteropServices.ComVisible(true)
        ]
    public enum FieldType
    {
        /// <summary>
        /// The value type depends on the key: MessageID, InReplyTo, From and Subject hold strings,
        /// To and Cc hold string arrays, Sent and Received hold DateTime, and Importance and
        /// Sensitivity hold the email enums.
        /// </summary>
        MessageID = 0,
        InReplyTo = 1,
        From = 2,
        To = 3,
        Cc = 4,
        Subject = 5,
        Sent = 6, 
        Received = 7,
        Importance = 8,
        Sensitivity = 9 
    }

    [
    System.Runtime.InteropServices.Guid("7CCDCDD1-B526-5251-AF4D-9F2E143E1817"),
    System.Runtime.InteropServices.ComVisible(true)
    ]
    public enum EmailSensitivity
    {
        None = 0,           // Default Value
        Normal = 1,
        Personal = 2,
        Private = 3,
        CompanyConfidential = 4
    }

    [
    System.Runtime.InteropServices.Guid("F62BA9CE-E0A0-5B89-A8CD-6E874C32B994"),
    System.Runtime.InteropServices.ComVisible(true)
    ]
    public enum EmailImportance
    {
        /// <summary>
        /// EmailExtractor never maps a priority to None.
        /// </summary>
        None = 0,           // Default Value
        Normal = 1,
        Low = 2,
        High = 3
    }

    [System.Runtime.InteropServices.Guid("8FF7D7E6-2F9A-55C6-80C5-D98EA7D081F9")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IMFFileInformation
    {
        FileType FileType
        {
            get;
        }

        FieldType[] Fields
        {
            get;
        }

        /// <summary>
        /// Returns null for a field that is not listed in Fields.
        /// </summary>
        object GetValueOfField(FieldType field);

    }
}
