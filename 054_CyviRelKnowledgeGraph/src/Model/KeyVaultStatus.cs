/*
 * Status values for key vault setup, kept in the shared state.
 */
namespace CyviRel.KnowledgeGraph.Model
{
	public enum KeyVaultStatus
	{
		Disabled,
		FailedVerification,
		Configured,
		NotConfigured,
	}
}
