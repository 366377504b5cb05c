namespace CyviRel.Extensibility.IntelligenceServices
{
    using System;

    /// <summary>
    /// Options for the content extraction.
    /// </summary>
    [Serializable]
    public class ContentExtractionOptions
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ContentExtractionOptions()
        {
        }

        /// <summary>
        /// If set to true then each container file object is unpacked through a special container extractor and the contents taken thence.
        /// </summary>
        public bool UnpackContainerFiles { get; set; }

		/// <summary>
		/// Max accepted length for the target text.
		/// </summary>
		public int MaxLength { get; set; } = Int32.MaxValue;
	}
}
