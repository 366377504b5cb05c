using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// This wrapper class will be marshalled into the AppDomain of the 
    /// secure document parser.
    /// 
    /// It provides a limited sub-set of the GetFileContentSource functionality
    /// so that the secure document parser can't access things it shouldn't.
    /// </summary>
    public class FileContentSourceWrapper : MarshalByRefObject, IFileContentSource
    {
        private readonly IObjectFileAccessor objectFileAccessor;
        private readonly IServerAccess hostAccess;
        private readonly string filePath;
        private LanguageDetectionResult detectedLanguageResult;

        /// <summary>
        /// One extractor is cached per options value, so the same options reuse already extracted
        /// text. This relies on ContentExtractionOptions equality.
        /// </summary>
        private ConcurrentDictionary<ContentExtractionOptions, FileTextContentExtractor> TextContents { get; set; }

        public FileContentSourceWrapper(
            IServerAccess hostAccess,
            IObjectFileAccessor objectFileAccessor,
            string fileName)
        {
            this.filePath = fileName;
            this.objectFileAccessor = objectFileAccessor;
            this.hostAccess = hostAccess;
            this.TextContents = new ConcurrentDictionary<ContentExtractionOptions, FileTextContentExtractor>();
        }

        private readonly object languageDetectionLock = new object();

        /// <summary>
        /// Detection runs at most once per wrapper, under the lock. If it returns null, it is
        /// retried on the next call.
        /// </summary>
        private void ResolveLanguage()
        {
            lock (this.languageDetectionLock)
            {
                if (this.detectedLanguageResult is null)
                {
                    // Detection runs on the full text, since GetAsText uses int.MaxValue as the
                    // default length.
                    this.detectedLanguageResult = hostAccess.IntelligenceServices.DetectTextLanguage(this.GetAsText());
                }
            }
        }

        #region IFileContentSource

        /// <summary>
        /// Gets the extension of this file.
        /// </summary>
        public string Extension => this.objectFileAccessor.Extension;

        /// <inheritdoc/>
        public LanguageDetectionResult DetectLanguage()
        {
            this.ResolveLanguage();
            return this.detectedLanguageResult;
        }

        /// <summary>
        /// Gets the size of this file.
        /// </summary>
        public long Size => new FileInfo(this.filePath).Length;

        /// <summary>
        /// Gets a stream for this file.
        /// </summary>
        /// <returns>A stream that can be used to read the file.</returns>
        public Stream GetFileStream() => new FileStream(this.filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        /// <summary>
        /// Gets this file as text.
        /// </summary>
        /// <param name="maxLength">The maximum length of text to retrieve.</param>
        /// <returns>The text content for this file.</returns>
        public string GetAsText(int maxLength = int.MaxValue)
        {
            var options = new ContentExtractionOptions()
            {
                MaxLength = maxLength,
            };
            return this.GetAsText(options);
        }

        public string GetAsText(ContentExtractionOptions options)
        {
            var textContent = this.TextContents.GetOrAdd(options, o =>
            {
                return new FileTextContentExtractor(o);
            });
            // The options passed here are the caller's own, not the cached key. They only matter
            // on the first extraction.
            return textContent.GetText(hostAccess, this.filePath, options);
        }

        #endregion IFileContentSource
    }

    internal class FileTextContentExtractor
    {
        private object extractedTextLock = new object();

        public FileTextContentExtractor(ContentExtractionOptions options)
        {
        }

        private string ExtractedText { get; set; }

        /// <summary>
        /// The first extraction is cached even when it is empty. An exception returns an empty
        /// string and is not cached, so the next call tries again.
        /// </summary>
        internal string GetText(IServerAccess hostAccess, string filePath, ContentExtractionOptions options)
        {
            try
            {
                lock (this.extractedTextLock)
                {
                    if (this.ExtractedText == null)
                    {
                        this.ExtractedText = hostAccess.IntelligenceServices.GetTextContent(filePath, options);
                    }
                    return this.ExtractedText;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
