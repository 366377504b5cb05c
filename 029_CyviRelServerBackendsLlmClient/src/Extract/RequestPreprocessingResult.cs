namespace CyviRel.ServerBackends.Llm.Client.Extract
{
    /// <summary>
    /// Describes the result of request pre-processing (mainly in the context of image extraction from pdf).
    /// </summary>
    public enum RequestPreprocessingResult
    {
        /// <summary>
        /// Pre-processing was not applicable for the input.
        /// </summary>
        NotApplicable,

        /// <summary>
        /// Successfully pre-processed input e.g. by extracting images from a PDF left no errors nor warnings.
        /// </summary>
        Success,

        /// <summary>
        /// The input had too many files.
        /// </summary>
        TooManyFiles,

        /// <summary>
        /// The input file/s had too many pages.
        /// </summary>
        TooManyPages,

        /// <summary>
        /// The input file/s have unsupported file format/s.
        /// </summary>
        UnsupportedFileType,

        /// <summary>
        /// There were no images found from the input file/s.
        /// </summary>
        NoImages,

        /// <summary>
        /// There was an unidentified exception and the pre-processing could not e.g. extract images.
        /// </summary>
        Exception,

        /// <summary>
        /// Pre-processing was not used because given model does not support it and therefore there is no use for it (e.g. Azure OCR Text/Image models).
        /// </summary>
        ModelNotAvailable,

        /// <summary>
        /// Pre-processing was not used because multimodal is disabled.
        /// </summary>
        MultiModalDisabled
    }
}
