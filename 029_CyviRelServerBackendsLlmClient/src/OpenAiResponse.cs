using CyviRel.ServerBackends.Llm.Client.RateLimit;
using CyviRel.ServerBackends.Client.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace CyviRel.ServerBackends.Llm.Client
{
	/// <summary>
	/// Base abstract class for model responses.
	/// </summary>
	public abstract class OpenAiResponse
	{
		#region Common Properties

		/// <summary>
		/// Whether responses include token and call stats
		/// </summary>
		public static bool includeStats = false;

		/// <summary>
		/// The model's completion (the string it generates when prompted)
		/// </summary>
		public abstract string Completion { get; set; }

		/// <summary>
		/// Culture of the completion (OS specific culture)
		/// </summary>
		public string CompletionCulture { get; set; }

		/// <summary>
		/// The number of tokens in the prompt that is created to match the request.
		/// </summary>
		public int PromptTokens { get; set; }

		/// <summary>
		/// The number of tokens in the model's completion (the string it generates when prompted)
		/// </summary>
		public int? CompletionTokens { get; set; }
		
		/// <summary>
		/// Number of chunks
		/// </summary>
		public int ChunkCount { get; set; }

		/// <summary>
		/// The total cost of the request
		/// </summary>
		public double Cost { get; set; }

		/// <summary>
		/// The total time ms of the request
		/// </summary>
		public long RequestTimeMillis { get; set; }

		/// <summary>
		/// The id of the prompt history
		/// </summary>
		public string PromptHistoryId { get; set; }

		#endregion

		#region Error Properties

		/// <summary>
		/// Error message describing the request failure (if any)
		/// </summary>
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Provides additional error information in the case of recognized error conditions.
		/// </summary>
		public ErrorCode ErrorCode { get; set; }

		/// <summary>
		/// HTTP status code for the response (for internal use)
		/// </summary>
		public int HttpStatusCode { get; set; } = (int)System.Net.HttpStatusCode.OK;

		/// <summary>
		/// The state of the rate limit, any time this changes and the caller i not an administrator, the vault will recalculate permissions.
		/// </summary>
		public StatsResponse RateLimitStats { get; set; }

		#endregion

		#region Metrics Properties

		/// <summary>
		/// List of prompts used to create the response
		/// </summary>
		public IList<PromptMetrics> Prompts { get; set; } = new List<PromptMetrics>();

		/// <summary>
		/// List of prompts usage information
		/// </summary>
		public IList<PromptUsage> Usage { get; set; } = new List<PromptUsage>();

		/// <summary>
		/// List of chunk sizes
		/// </summary>
		public IList<int> ChunkSizes { get; set; } = new List<int>();

		#endregion

		#region Constructors

		/// <summary>
		/// A base constructor
		/// </summary>
		public OpenAiResponse() { }

		/// <summary>
		/// A base constructor for openai responses
		/// </summary>
		/// <param name="prompts">List of prompts used to create the response</param>
		public OpenAiResponse(IList<PromptMetrics> prompts)
		{
			// The list is kept by reference rather than copied, so later changes by the caller
			// show up in this response. A null list throws on the Sum calls below.
			Prompts = prompts;

			//Create stats
			PromptTokens = prompts.Sum(x => x.PromptTokens);
			// Sum over int? skips nulls, so prompts with no completion count add nothing, and the
			// total is 0 rather than null when none report one.
			CompletionTokens = prompts.Sum(x => x.CompletionTokens);
			Cost = prompts.Sum(x => x.Cost);
			RequestTimeMillis = prompts.Sum(x => x.RequestTimeMillis);
			// Version and deployment are only filled for prompts that are PromptUsageMetrics;
			// plain PromptMetrics leave both null.
			Usage = prompts.Select(x => new PromptUsage
				{
					ModelName = x.Model,
					ModelVersion = (x as PromptUsageMetrics)?.ModelVersion,
					DeploymentName = (x as PromptUsageMetrics)?.DeploymentName,
					PromptTokens = x.PromptTokens,
					CompletionTokens = x.CompletionTokens,
					Cost = x.Cost
				}
			).ToList();
		}

		/// <summary>
		/// A base constructor for openai responses
		/// </summary>
		/// <param name="prompts">List of prompts used to create the response</param>
		/// <param name="usage">List of prompt usage information</param>
		protected OpenAiResponse(IList<PromptMetrics> prompts, IList<PromptUsage> usage)
			: this(prompts)
		{
			// A null usage list keeps the per-prompt usage built by the chained constructor
			// instead of clearing it.
			if (usage != null)
				Usage = usage;
		}

		#endregion

		/// <summary>
		/// Create error response for a generic exception
		/// </summary>
		/// <typeparam name="T">The inherited class</typeparam>
		/// <param name="defaultCompletion">The completion overriding the default</param>
		/// <param name="errorCode">The error code</param>
		/// <param name="e">The error message</param>
		internal static T CreateErrorResponse<T>(string defaultCompletion, ErrorCode errorCode, Exception e)
			where T : OpenAiResponse, new()
		{
			System.Net.HttpStatusCode statusCode = (e is HttpClientException httpException)
				? httpException.StatusCode
				: System.Net.HttpStatusCode.InternalServerError;
			return CreateErrorResponse<T>(defaultCompletion, (int)statusCode, e.Message, errorCode);
		}

		/// <summary>
		/// Create error response for a request that failed
		/// </summary>
		/// <typeparam name="T">The inherited class</typeparam>
		/// <param name="defaultCompletion">The completion overriding the default</param>
		/// <param name="httpStatusCode">The http status code of the request</param>
		/// <param name="errorMessage">The error message</param>
		/// <param name="errorCode">The error code</param>
		/// <param name="stats">The rate limit for the user, only included if a permission update is needed.</param>
		public static T CreateErrorResponse<T>(string defaultCompletion, int httpStatusCode, string errorMessage, ErrorCode errorCode, StatsResponse stats = null)
			where T : OpenAiResponse, new()
		{
			//Response to return
			T error = new T();

			//Add completion
			error.Completion = defaultCompletion;

			//Create stats
			error.Prompts = new List<PromptMetrics>();
			error.PromptTokens = 0;
			error.CompletionTokens = 0;
			error.Cost = 0;
			error.RequestTimeMillis = 0;

			//Add error messages
			error.ErrorMessage = errorMessage;
			error.ErrorCode = errorCode;
			error.HttpStatusCode = httpStatusCode;
			error.RateLimitStats = stats;

			//Return
			return error;
		}

		/// <summary>
		/// Should this response be stripped of metrics? This is the default behavior when the request is private.
		/// </summary>
		/// <param name="isPrivate"></param>
		/// <param name="callerAskedForStats"></param>
		/// <returns></returns>
		public static bool ShouldStripStats(bool isPrivate, bool callerAskedForStats)
		{
			// A private request is always stripped, even when the caller asked for stats.
			// Otherwise stats stay only if the caller asked or the static includeStats switch is
			// on.
			return isPrivate || (!callerAskedForStats && !includeStats);
		}

		/// <summary>
		/// Sets the stats to emptiness
		/// </summary>
		public void StripStats()
		{
			// Only prompts, chunk data and cost are reset; token counts, request time and Usage
			// are kept, so those still reach the caller after stripping.
			Prompts = new List<PromptMetrics>();
			ChunkCount = 0;
			ChunkSizes = new List<int>();
			Cost = 0;
		}
	}
}
