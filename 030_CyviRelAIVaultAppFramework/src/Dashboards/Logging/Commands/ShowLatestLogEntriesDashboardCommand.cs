using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Domain;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.Domain.ClientDirective;

namespace CyviRel.AIVaultAppFramework.Dashboards.Logging.Commands
{
    /// <summary>
    /// Command that opens a modal dashboard of the newest log entries, or shows a message when no
    /// log files exist.
    /// </summary>
    public class ShowLatestLogEntriesDashboardCommand
        : AbstractLogDashboardCommand
    {
        /// <summary>
        /// Serves both as this command's ID and as the target of its own extension method call, so
        /// changing it changes both.
        /// </summary>
        public static readonly string CommandId = "__ShowLatestLogEntriesDashboard";
		
		/// <summary>
		/// The resource identifier for the dashboard HTML used in this command.
		/// </summary>
        private const string DashboardResourceId = "CyviRel.AIVaultAppFramework.Dashboards.Resources.DisplayLatestLogEntries.html";

		/// <summary>
		/// The method that is called when the user asks for the latest log entries.
		/// </summary>
        private MethodSourceDefinition DownloadMethod { get; set; }

		/// <summary>
		/// The logger instance for this class.
		/// </summary>
        private ILogger Logger { get; } = LogManager.GetLogger(typeof(ShowLatestLogEntriesDashboardCommand));

		/// <summary>
		/// Initializes a new instance of the <see cref="ShowLatestLogEntriesDashboardCommand" /> class
		/// </summary>
        private ShowLatestLogEntriesDashboardCommand() { }

		/// <summary>
		/// Constructs the command based on give configuration service and instance ID.
		/// </summary>
		/// <typeparam name="TConfig">The configuration type to be used in the application.</typeparam>
		/// <param name="service">The configuration service to use.</param>
		/// <param name="instanceId">The instance ID for the configuration service for pulling configuration options.</param>
		/// <returns>The created <see cref="ShowLatestLogEntriesDashboardCommand" />.</returns>
        public static ShowLatestLogEntriesDashboardCommand Create<TConfig>(ConfigurableService<TConfig> service, string instanceId = "") where TConfig : class, new()
        {
            // The constructor is private, so this is the only way to build the command. Both
            // method definitions are bound to the same instanceId.
            return new ShowLatestLogEntriesDashboardCommand
            {
                // Set the components of the user command.
                ID = ShowLatestLogEntriesDashboardCommand.CommandId,
                InstanceId = instanceId,

				// Process results in a modal dashboard window.
                DisplayName = "View latest",

				// We will show this as a shortcut from the utility menus so do not assign any locations.
                Locations = new List<ICommandLocation>(),

                // The main method to be executed.
                ExtensionMethod = new MethodSourceDefinition(new ExtendedVaultExtensionMethodSource
                {
                    Read = service.GetExtendedVaultExtensionMethodCall(instanceId, ShowLatestLogEntriesDashboardCommand.CommandId, null)
                }),

                // The method to be executed when the user wishes to display the latest log entries.
                DownloadMethod = new MethodSourceDefinition(new ExtendedVaultExtensionMethodSource
                {
                    Read = service.GetExtendedVaultExtensionMethodCall(instanceId, RetrieveLatestLogEntriesCommand.CommandId, null)
                })
            };
        }

		/// <summary>
		/// Executes the command, processes resulting directive.
		/// </summary>
		/// <param name="applicationContext">The application context.</param>
		/// <param name="operationContext">The operation context.</param>
		/// <param name="inputs">The inputs provided from client.</param>
		/// <returns></returns>
        public override IEnumerable<IClientDirective> ExecuteCommand(IApplicationContext applicationContext, IOperationContext operationContext, Dictionary<string, object> inputs)
        {
            // Resolve log files across the VAF app. If there are none, skip the UI.
            var logfiles = this.ResolveLogFiles(applicationContext);
            // With no log files, a message is shown instead of an empty dashboard.
            if (logfiles.Count == 0)
            {
                yield return new ShowMessage()
                {
                    Message = "There are no log files available for download.",
                };
                // Ends the iterator so no dashboard follows the message.
                yield break;
            }


            // Create an initial dashboard HTML for the UI, using the dashboard HTML resource and injecting the information
            // for the method to be called to read the latest log entries.
            string logDashboardHtml;
            // The HTML must be embedded in this assembly under DashboardResourceId. A missing
            // resource gives a null stream, and the StreamReader constructor then throws.
            using (var logDashboardResourceStr = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(DashboardResourceId))
            using (var logDashboardResourceReader = new System.IO.StreamReader(logDashboardResourceStr))
                logDashboardHtml = logDashboardResourceReader.ReadToEnd();
            // Serialized so the method definition can be embedded as JSON in place of the
            // placeholder in the HTML.
            var downloadMethodJson = Newtonsoft.Json.JsonConvert.SerializeObject(DownloadMethod);
            // Both placeholders must appear verbatim in the resource. Replace leaves the HTML
            // unchanged wherever one is missing.
            var html = logDashboardHtml.Replace("%RETRIEVELOGENTRIES_METHOD%", downloadMethodJson).Replace("%IMG_WARNING_DATAURI%", SolviVio.Configuration.Domain.Dashboards.DashboardHelper.ImageFileToDataUri(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ShowLatestLogEntriesDashboardCommand).Assembly.Location), "Resources/Images/circle-yellow.png")));

            yield return new ShowModalDashboard()
            {
                Content = html
            };
        }
    }
}
