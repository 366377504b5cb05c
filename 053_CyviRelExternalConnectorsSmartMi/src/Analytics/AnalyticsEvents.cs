/*
 * Defines fixed event name strings for finished evaluation and for the start and finish of a
 * migration.
 */
namespace CyviRel.ExternalConnectors.SmartMigration.Analytics
{
	public static class AnalyticsEvents
	{
		public static readonly string EvaluationComplete = "EVAL-COMPLETE";
		public static readonly string MigrationComplete = "MIGRATION-COMPLETE";
		public static readonly string MigrationStart = "MIGRATION-START";
	}
}
