/*
 * Holds the fixed string identifiers for the migration dashboard's commands, so every place that
 * names a command can share one constant instead of repeating a literal.
 */
using SolviVio;
using SolviVio.Common;
using SolviVio.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.Dashboard
{
    public static class InstanceConfigurationMethods
    {
        /// <summary>
        /// nameof makes the value equal the constant's own name, here "EvaluateNowCommandId", so
        /// renaming such a constant also changes the identifier it carries.
        /// </summary>
        public const string EvaluateNowCommandId = nameof(EvaluateNowCommandId);
        public const string PauseMigrationCommandId = nameof(PauseMigrationCommandId);
        public const string ResumeMigrationCommandId = nameof(ResumeMigrationCommandId);
        public const string StopMigrationCommandId = nameof(StopMigrationCommandId);
        public const string CancelEvaluationCommandId = nameof(CancelEvaluationCommandId);
        /// <summary>
        /// Unlike its neighbours, this value is a literal without the "Id" suffix, so renaming this
        /// constant leaves its value unchanged.
        /// </summary>
        public const string RefreshDashboardAndCommandsId = "RefreshDashboardAndCommands";
        public const string MigrateNowCommandId = nameof(MigrateNowCommandId);
        public const string MigrateOldEvaluationCommandId = nameof(MigrateOldEvaluationCommandId);
        public const string MigrateWithChangedConfigCommandId = nameof(MigrateWithChangedConfigCommandId);
    }
}
