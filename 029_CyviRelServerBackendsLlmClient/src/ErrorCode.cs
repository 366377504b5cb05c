namespace CyviRel.ServerBackends.Llm.Client
{
	///<summary>
	/// Specific error code to provide realtime feedback to the user about what has failed to the User.
	///</summary>
	public enum ErrorCode
	{
		/// <summary>
		/// No error response used for many situations where the HTTP code indicates a specific error, and no additional context is needed.
		/// </summary>
		None,
		/// <summary>
		/// A generic error response for cases where not data at all can be extracted from the file or other situations with unknown conditions.
		/// </summary>
		Generic,
		/// <summary>
		/// The conversion process may or may not have succeeded, but there is no extractable text from the source data.
		/// </summary>
		NoText,
		/// <summary>
		/// The file was too large for conversion by the file type and the extraction process and cannot be processed, retry and select a smaller file.
		/// </summary>
		TextTooLarge,
		/// <summary>
		/// Unable to determine the language of the text, suggest option on resting language used.
		/// </summary>
		NoLanguage,
		/// <summary>
		/// There are no properties to extract into, in the prompt request.
		/// </summary>
		NoProperties,
		/// <summary>
		/// There is no context to extract into in the prompt request. Typically the name/title of the item when looking at metadata.
		/// </summary>
		NoContext,
		/// <summary>
		/// There was no question to extract data fromm.
		/// </summary>
		NoQuestion,
		/// <summary>
		/// The conversion inside the underlying extraction mechanism failed to extract data, due to security or other reasons.
		/// </summary>
		ContentFilter,
		/// <summary>
		/// An underlying AI service failed to extract data.
		/// </summary>
		FailedAzure,
		/// <summary>
		/// An answer to question was not found within the text body
		/// </summary>
		AnswerNotFound,
		/// <summary>
		/// The ask agent needs to narrow the scope of the questions. They're too vague or too many similar answers exist.
		/// </summary>
		PleaseRefine,
		/// <summary>
		/// The requests are rejected due to too many requests hitting the service in a specific time period.
		/// </summary>
		RateLimit,
		/// <summary>
		/// The question can not be too long to fit with content and historical context.
		/// </summary>
		QuestionTooLong,
		/// <summary>
		/// The summary was not generated successfully by the M-Files RAG service. 
		/// </summary>
		NoSummary,
        /// <summary>
        /// No files to perfom the action on. LLM Service Request error. 
        /// </summary>
        NoFiles
    }
}
