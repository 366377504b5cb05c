namespace CyviRel.ServerBackends.Llm.Client
{
	/// <summary>
	/// Object containing the inforamtion about usage of a single skill
	/// </summary>
	public class PromptUsage
	{
		/// <summary>
		///The name of the model to use for the prompt
		/// </summary>
		public string ModelName { get; set; }

		/// <summary>
		/// The version of the model to use for the prompt
		/// </summary>
		public string ModelVersion { get; set; }

		/// <summary>
		/// The deployment to use for the prompt
		/// </summary>
		public string DeploymentName { get; set; }

		/// <summary>
		/// The number of tokens in the prompt that is created to match the request.
		/// </summary>
		public int PromptTokens { get; set; }

		/// <summary>
		/// The number of tokens in the model's completion (the string it generates when prompted)
		/// </summary>
		public int? CompletionTokens { get; set; }

		/// <summary>
		/// The total cost of the request
		/// </summary>
		public double Cost { get; set; }
	}
}
