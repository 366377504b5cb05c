using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    /// <summary>
    /// The general kind of a file, looked up by its extension, as the migration reports show it.
    /// </summary>
    public class GenericFileType
    {
        private static readonly Dictionary<string, string> kindsByExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "doc", "Document" }, { "docx", "Document" }, { "odt", "Document" }, { "rtf", "Document" },
            { "xls", "Spreadsheet" }, { "xlsx", "Spreadsheet" }, { "ods", "Spreadsheet" }, { "csv", "Spreadsheet" },
            { "ppt", "Presentation" }, { "pptx", "Presentation" }, { "odp", "Presentation" },
            { "pdf", "PDF" },
            { "txt", "Text" }, { "xml", "Text" }, { "json", "Text" }, { "htm", "Text" }, { "html", "Text" },
            { "msg", "Email" }, { "eml", "Email" },
            { "jpg", "Image" }, { "jpeg", "Image" }, { "png", "Image" }, { "gif", "Image" }, { "bmp", "Image" }, { "tif", "Image" }, { "tiff", "Image" },
            { "zip", "Archive" }, { "7z", "Archive" }, { "rar", "Archive" },
        };

        private readonly string kind;

        private GenericFileType(string kind)
        {
            this.kind = kind;
        }

        /// <summary>
        /// The kind of a file with this extension (with or without its leading dot); "Other" when
        /// the extension is empty or not known.
        /// </summary>
        public static GenericFileType Lookup(string extension)
        {
            string ext = (extension ?? string.Empty).TrimStart('.');
            return new GenericFileType(kindsByExtension.TryGetValue(ext, out string kind) ? kind : "Other");
        }

        public override string ToString()
        {
            return this.kind;
        }
    }
}
