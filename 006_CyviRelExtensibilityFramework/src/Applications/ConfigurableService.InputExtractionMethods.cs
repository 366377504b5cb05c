using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using Newtonsoft.Json;
using MFilesAPI;
using static SolviVio.Configuration.SecurityAttribute;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration.AdminConfigurations;
using CyviRel.Extensibility.Terminologies;

namespace CyviRel.Extensibility.Framework.Applications
{
    public partial class ConfigurableService<TConfig>
    {
        #region Extension method constants
        /// <summary>
        /// These IDs are matched by the switch statements in ExecuteExtensionMethod and
        /// ExecuteCustomExtensionMethod, and also embedded into the method calls sent to the
        /// editor, so renaming one breaks both sides.
        /// </summary>
        public static class ConfigurationMethods
        {
            /// <summary>
            /// ID for the extension method for getting commands the service supports
            /// </summary>
            public const string GetCommands = nameof(GetCommands);

            /// <summary>
            /// ID for the extension method for getting available configurations this service has
            /// </summary>
            public const string GetAvailableConfigurations = nameof(GetAvailableConfigurations);

            /// <summary>
            /// ID for the extension method for getting schema for configurations this service has
            /// </summary>
            public const string GetSchema = nameof(GetSchema);

            /// <summary>
            /// ID for the extension method for getting configuration this service has
            /// </summary>
            public const string GetConfiguration = nameof(GetConfiguration);

            /// <summary>
            /// ID for the extension method for validating configuration syntax
            /// </summary>
            public const string ValidateConfigurationSyntax = "ValidateConfigurationSyntax";

            /// <summary>
            /// ID for the extension method for validating configuration content
            /// </summary>
            public const string ValidateConfiguration = nameof(ValidateConfiguration);

            /// <summary>
            /// ID for the extension method for saving given configuration to server memory, runtime. Does not yet write to file or database.
            /// </summary>
            public const string SaveConfiguration = nameof(SaveConfiguration);

            /// <summary>
            /// ID for the extension method for notifiying the service when configuration saving has been done, so async operations can be executed.
            /// </summary>
            public const string OnSaveConfigurationExecuted = nameof(OnSaveConfigurationExecuted);
            
            /// <summary>
            /// ID for the extension method for getting dashboard content.
            /// </summary>
            public const string GetDashboard = nameof(GetDashboard);

            /// <summary>
            /// ID for the extension method for loading the default configuration.
            /// </summary>
            public const string LoadDefaultConfiguration = nameof(LoadDefaultConfiguration);

            /// <summary>
            /// ID for the extension method for gettting terms.
            /// </summary>
            public const string GetTerms = nameof(GetTerms);

            /// <summary>
            /// ID for the extension method that opens application diagnostics
            /// </summary>
            public const string ShowDiagnostics = nameof(ShowDiagnostics);

            /// <summary>
            /// ID for the extension method for the summary of the current status
            /// </summary>
            public const string GetStatusSummary = nameof(GetStatusSummary);

            /// <summary>
            /// ID for the extension method for loading a specific domain
            /// </summary>
            public const string GetDomain = nameof(GetDomain);
        }

        /// <summary>
        /// Returned only when a handled method produces no output of its own, currently just syntax
        /// validation.
        /// </summary>
        public const string Success = "ok";

        /// <summary>
        /// Keys of the deserialized input dictionary; the editor sends the configuration text under
        /// "text" when saving.
        /// </summary>
        public static class InputArrayKeys
        {
            public const string Configuration = "text";
            public const string BaseTerm = "baseTerm";
            public const string TermRelationFlags = "termRelationFlags";
        }
        #endregion Extension method constants
    }
}
