/*
 * Unknown is value 0, the default, which DashboardModelStatus treats as "not set" after
 * deserialization.
 */
namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
	public enum LocalStatusType
	{
		Unknown,
		Training,
		NotEnoughClasses,
		Failed,
		Successful
	}
}
