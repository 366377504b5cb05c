
namespace CyviRel.ServerBackends.Llm.Client
{
	/// <summary>
	/// Prompt metrics including the model version and deployment used
	/// </summary>
	public class PromptUsageMetrics : PromptMetrics
	{
		/// <summary>
		/// The version of the model used for the prompt
		/// </summary>
		public string ModelVersion { get; set; }

		/// <summary>
		/// The deployment used for the prompt
		/// </summary>
		public string DeploymentName { get; set; }
	}
}
