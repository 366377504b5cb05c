namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
	/// <summary>
	/// Provides dashboard data in a common way
	/// </summary>
	public interface IDashboardDataProvider
	{
		ClassifierIndexerServiceDashboardData DashboardData { get; }
	}

}
