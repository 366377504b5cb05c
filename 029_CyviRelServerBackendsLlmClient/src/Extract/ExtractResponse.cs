using Newtonsoft.Json;
using CyviRel.ServerBackends.Llm.Client.RateLimit;
using System.Collections.Generic;

namespace CyviRel.ServerBackends.Llm.Client.Extract
{
    /// <summary>
    /// Extract response
    /// </summary>
    public class ExtractResponse : OpenAiResponse
    {
        #region Common Attributes

        /// <summary>
        /// List of properties and their extracted values.
        /// </summary>
        [JsonProperty("extractions")]
        public override string Completion { get; set; }

        /// <summary>
        /// List of additional properties and their extracted values.
        /// </summary>
        public IEnumerable<PropertySuggestion> Suggestions { get; set; }

        /// <summary>
        /// The time taken to convert the files in milliseconds.
        /// <remarks>This is not covered in the costs/PromptHistorys.</remarks>
        /// </summary>
        public long FileConversionTimeMs { get; set; }

        /// <summary>
        /// The processing mode used for the extraction.
        /// </summary>
        public ProcessingMode ProcessingMode { get; set; }

        /// <summary>
        /// The reason why enhanced mode was skipped, if enhanced processing was requested but not performed.
        /// </summary>
        public EnhancedModeSkipReason EnhancedModeSkipReason { get; set; }

        /// <summary>
        /// The result of evaluating the extraction request's file (where a file was present).
        /// </summary>
        public RequestPreprocessingResult RequestPreprocessingResult { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The default response object
        /// </summary>
        public ExtractResponse() { }

        /// <summary>
        /// Response object which includes token stats
        /// </summary>
        /// <param name="prompts">List of prompts used</param>
        public ExtractResponse(IList<PromptMetrics> prompts) : base(prompts) { }

        #endregion

        #region Extract Specific Methods

        ///<summary>
        /// Build an extract specific error response to be sent back to the caller.
        ///</summary>
        ///<param name="defaultCompletion">The default completion to send along this response.</param>
        ///<param name="httpStatusCode">The status code returned with the response.</param>
        ///<param name="errorMessage">The error message returned by the request.</param>
        ///<param name="errorCode">The unique error code for the error.</param>
        ///<param name="preprocessingResult">File preprocessing processing applied to the request.</param>
        ///<param name="fileConversionTimeMs">Amount of time it takes to convert the file to text or image data.</param>
        ///<param name="processingMode">The processing mode used.  Default if not specified.</param>
        ///<param name="stats">The rate limit stats to send back in the case of a permission refresh.</param>
        ///<param name="enhancedModeSkipReason">The reason why enhanced processing was requested but not performed.</param>
        public static ExtractResponse CreateErrorResponse(
			string defaultCompletion,
			int httpStatusCode,
			string errorMessage,
			ErrorCode errorCode,
			RequestPreprocessingResult preprocessingResult = RequestPreprocessingResult.NotApplicable,
			long fileConversionTimeMs = 0,
			ProcessingMode processingMode = ProcessingMode.Default,
			StatsResponse stats = null,
			EnhancedModeSkipReason enhancedModeSkipReason = EnhancedModeSkipReason.None
		)
		{
			// The shared factory zeroes tokens, cost and time and attaches stats; only the extract
			// fields are set here.
			var error = CreateErrorResponse<ExtractResponse>(defaultCompletion, httpStatusCode, errorMessage, errorCode, stats);
            // Preprocessing defaults to NotApplicable, so errors raised before any file was
            // evaluated report no file result.
            error.RequestPreprocessingResult = preprocessingResult;
            // Conversion time is kept even on failure, since it is reported apart from prompt
            // costs and may already have been spent.
            error.FileConversionTimeMs = fileConversionTimeMs;
            // The processing mode falls back to Default unless the caller passes the mode actually
            // used.
            error.ProcessingMode = processingMode;
            // Skip reason defaults to None, so callers must pass it when enhanced mode was
            // requested but not run.
            error.EnhancedModeSkipReason = enhancedModeSkipReason;
            // Suggestions stay null on this path, so readers must handle a missing list.
            return error;
        }

        #endregion
    }
}
