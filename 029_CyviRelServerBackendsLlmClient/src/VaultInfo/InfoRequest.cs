namespace CyviRel.ServerBackends.Llm.Client.VaultInfo
{
	/// <summary>
	/// Request type for vault information
	/// </summary>
	public class InfoRequest
	{
		/// <summary>
		/// The number of users in the vault
		/// </summary>
		public int UserCount { get; set; }
	}
}
