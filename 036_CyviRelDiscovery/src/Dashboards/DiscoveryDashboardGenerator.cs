/*
 * Builds the status dashboards for the batch service: a summary listing one panel per configured
 * instance, and a detailed per-instance dashboard. Both start as a StatusDashboard with a refresh
 * interval of 10 and a "Refresh" action command, then append content to its Contents list, so the
 * order of the Add calls is the on-screen order. Instance data comes from instance models and
 * their state. Peer node status and metrics are read while holding a lock on the collection or
 * model that owns them.
 */
using CommandHelper = CyviRel.Discovery.Helpers.CommandHelper;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Models;
using CyviRel.BatchProcessor.PageRender.Models;
using CyviRel.Discovery.BatchProcessor;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.Helpers;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Core;
using SolviVio.MultiserverMode;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Discovery.Dashboards
{
	class DiscoveryDashboardGenerator
	{
		/// <summary>
		/// This method gets called to generate the user interface of the service when the user clicks on the link to the user interface
		/// of the assembly.
		/// </summary>
		internal static StatusDashboard CreateSummaryDashboard(IBatchProcessorApplication application, List<ConfiguredInstanceData<DiscoveryConfiguration>> configInstances, Guid serviceGuid, IInstanceModelManager instanceModelManager, IApplicationContext applicationContext)
		{
			Guid applicationId = applicationContext.Guid; //NOT: 'application.ApplicationContext.Guid' for VAF2 backwards compatibility.

			var ret = new StatusDashboard()
			{
				RefreshInterval = 10,
				UpdateCommand = CommandHelper.GetActionCommand("Refresh")
			};

			// With no instance list the dashboard keeps only its refresh settings, without the
			// warning, header or instance panels.
			if (configInstances == null)
			{
				return ret;
			}

			// Add warning if using .NET Framework version.
			BatchProcessorDashboardGeneratorHelper.AddDotNetFrameworkWarningIfNecessary(application, ret.Contents, "M-Files Discovery");

			// Add header
			ret.Contents.Add(CreateSummaryHeader());

			// Summarize each instance.
			foreach (var configurationInstance in configInstances.OrderBy(x => x.Configuration?.DisplayName))
			{
				// Select instance model for instance.
				var instanceModel = instanceModelManager.GetInstanceModel(configurationInstance.InstanceId);
				// Instances are ordered by display name, and those with a null configuration sort
				// first because LINQ puts null keys first. An instance without a model is skipped
				// without any placeholder, while the header above it still appears.
				if (instanceModel == null)
				{
					continue;
				}

				// Render.
				ret.Contents.Add(DiscoveryDashboardPanelSummary.CreateInstanceSummaryPanel(configurationInstance, instanceModel, applicationId, serviceGuid));
			}

			// All done.
			return ret;
		}

		/// <summary>
		/// Generates header for the summary dashboard.
		/// </summary>
		internal static DashboardList CreateSummaryHeader()
		{
			// The returned list carries the "AddConfiguration" domain command, which gives the
			// summary its "Add a new instance..." action.
			var ret = new DashboardList
			{
				// No container -> no rounded corners or padding.
				Title = "Instances",
			};

			// Add configuration command
			ret.Commands.Add
			(
				DashboardHelper
					.CreateDomainCommand
					(
						"Add a new instance...",
						"AddConfiguration",
						""
					)
			);

			return ret;
		}

		/// <summary>
		/// Checks if at least one repository is active, ignoring state.
		/// </summary>
		internal static bool IsAtLeastOneRepoActive(DiscoveryConfiguration configuration)
		{
			// A missing configuration counts as having no active repository.
			if
			(
				configuration == null
			)
			{
				return false;
			}

			var target = configuration.TargetConfiguration as TargetConfiguration;

			// An enabled vault index is enough on its own. Otherwise the result depends on the
			// external repository configurations, and an empty list of them gives false.
			if
			(
				!target.VaultIndexingConfiguration.Enabled
			)
			{
				return target.ExternalRepositoryIndexingConfigurations.Any(x => x.Enabled);
			}

			return true;
		}

		/// <summary>
		/// Builds the human-readable status line for an instance. For example, when Initializing
		/// with a recorded start time, 120 items found and 5 filtered, it yields "Identifying items
		/// for processing (Started at &lt;local time&gt;, found 120 [filtered 5] so far)".
		/// </summary>
		internal static string GetCurrentStateAsString(DiscoveryInstanceState state, bool idle, bool pendingMetadataUpdates)
		{
			string current = "";
			// Initializing is the evaluation phase, so its start time comes from EvaluationState.
			// Every other run state uses the scenario start time.
			var startTime = state.RunState == RunStateEnum.Initializing ? state.EvaluationState.StartTime : state.ScenarioState.StartTime;
			var startTimeStr = startTime.ToLocalTime().ToString();

			// A scheduled pause overrides the run state entirely, so no start time or counts are
			// shown.
			if (state.IsInScheduledPause)
			{
				current += "Scheduled Pause";
			}
			else
			{
				switch (state.RunState)
				{
					// Any run state without its own case, including ones added later, is reported
					// as "Stopped".
					default:
						current += "Stopped";
						break;
					case RunStateEnum.Paused:
						current = current ?? "";
						current += "Paused";
						if (startTime != DateTime.MinValue) // Don't show time if it doesn't exist for some reason.
						{
							current += $" (Started at {startTimeStr})";
						}
						break;
					case RunStateEnum.PausedDueToError:
						current += "Stopped (Error)";
						break;
					case RunStateEnum.Running:
						current = current ?? "";
						// Pending metadata updates take precedence over the idle flag, so an idle
						// instance with pending updates still reports that it is setting metadata.
						if (pendingMetadataUpdates)
						{
							current += $"Setting metadata of processed objects";
						}
						else
						{
							current += idle ? "Waiting for items" : "Analyzing";
						}
						if (startTime != DateTime.MinValue)
						{
							current += $" (Started at {startTimeStr})";
						}
						break;
					case RunStateEnum.Initializing:
						// Evaluating.
						current += $"Identifying items for processing";
						if (startTime != DateTime.MinValue)
						{
							// The trailing space here separates the count from the optional
							// filtered note or from " so far)".
							current += $" (Started at {startTimeStr}, found {state.EvaluationState.Count} ";
						}
						else
						{
							current += $" (Found {state.EvaluationState.Count} ";
						}
						current += state.EvaluationState.FilteredObjectCount > 0 ? $"[filtered {state.EvaluationState.FilteredObjectCount}]" : "";
						current += $" so far)";
						break;
				}
			}

			return current;
		}

		/// <summary>
		/// Assembles the per-instance dashboard. Early returns give an empty, refreshable dashboard
		/// when the configuration, model, state or application context is missing. The flag passed
		/// to the configuration, evaluation and scenario panels is true only when validating the
		/// model's configuration yields an error or a warning and the state reports the main node.
		/// Warnings are added before the header so that they appear at the top.
		/// </summary>
		internal static StatusDashboard CreateInstanceDashboard(DiscoveryService service, string instanceId, ConfiguredInstanceData<DiscoveryConfiguration> configuredInstanceData, DiscoveryInstanceModel instanceModel, List<string> serverAttachments, IOperationContext operationContext = null)
		{
			var ret = new StatusDashboard()
			{
				RefreshInterval = 10,
				UpdateCommand = CommandHelper.GetActionCommand("Refresh")
			};

			if (configuredInstanceData.Configuration == null
				||
				instanceModel == null)
			{
				return ret;
			}

			var state = instanceModel?.InstanceState;
			if (state == null)
			{
				return ret;
			}

			var application = service.VaultApplication as Application;
			if (application.ApplicationContext == null)
			{
				return ret;
			}

			// Add warning if using .NET Framework version.
			// But only for main node.
			BatchProcessorDashboardGeneratorHelper.AddDotNetFrameworkWarningIfNecessary(application, ret.Contents, "M-Files Discovery");

			// Add notifications for outdated applications.
			BatchProcessorDashboardGeneratorHelper
				.AddOutdatedApplicationsWarningsIfNecessary
				(
					ret.Contents,
					"M-Files Discovery",
					state.OutdatedApplications,
					application.ApplicationContext,
					state.SuccessfullyRetrievedInstalledVaultApps,
					CommandHelper.GetActionCommand("Refresh ")
				);

			// Add warning if instance needs recreating and the user has custom code.
			BatchProcessorDashboardGeneratorHelper
				.AddRecreateInstanceWarningIfNecessary
				(
					instanceId,
					application.ApplicationContext,
					ret.Contents,
					"M-Files Discovery"
				);

			// Determine whether the configuration has errors or warnings.
			var configCanBeEdited = service.GetValidationFindings(operationContext: operationContext, instanceId: instanceId, newConfiguration: instanceModel.ConfigCanBeNull as DiscoveryConfiguration)
				.Any(x => x.Type == ValidationFindingType.Error || x.Type == ValidationFindingType.Warning)
				&&
				state.IsMainNode;

			// Add descriptions and header.
			ret.Contents.Add
			(
				CreateInstanceHeader
				(
					configuredInstanceData.Configuration?.DisplayName,
					configuredInstanceData.InstanceId
				)
			);


			// The description panel follows the header and comes before the node status and
			// configuration panels.
			ret.Contents.Add(CreateDescriptionPanel());

			// Determine whether this is the main node.
			var thisNodeIsMain = application.NodeStatus.IsMainNode;
			// A main node counts as present if this node is main or any peer's status reports
			// main. Peers are checked only when this node is not main.
			var containsMainNode = thisNodeIsMain;
			if (!containsMainNode && application.OtherInstancesStatus != null)
			{
				// Locking on the peer status collection keeps the scan consistent with other code
				// that locks the same object.
				lock (application.OtherInstancesStatus)
				{
					containsMainNode = application.OtherInstancesStatus.Any(x => x.Value?.NodeStatus?.IsMainNode == true);
				}
			}


			// Show a warning if the instance will use the crawler but no node is main.
			var wouldCrawler = (configuredInstanceData.Configuration.TargetConfiguration as TargetConfiguration).WillUseCrawler();
			// When using crawler but no main node is present
			var showCrawlerWarning = wouldCrawler && !containsMainNode;
			// The warning is logged here and also passed to the three panels below so that they
			// can show it.
			if (showCrawlerWarning)
			{
				var isMain = application.NodeStatus?.IsMainNode ?? false;
				var peerCountWithMain = 0;
				var peerCountTotal = 0;

				// Lock for counts
				if (application.OtherInstancesStatus != null)
				{
					lock (application.OtherInstancesStatus)
					{
						// Both counts are taken under one lock so that they describe the same
						// snapshot. For example, with two peers and no main node anywhere, the log
						// reads "thisNode.IsMainNode=False, peersClaimingMain=0, peerCount=2."
						peerCountTotal = application.OtherInstancesStatus.Count;
						peerCountWithMain = application.OtherInstancesStatus.Count(x => x.Value?.NodeStatus?.IsMainNode == true);
					}
				}

				// Build a compact diagnostic line to identify the condition quickly at runtime.
				var diag = $"[CrawlerUnavailable] Dashboard reports no crawler node. " +
				   $"thisNode.IsMainNode={isMain}, " +
				   $"peersClaimingMain={peerCountWithMain}, peerCount={peerCountTotal}.";

				// This runs each time the dashboard is generated while the condition holds, so the
				// warning repeats on every refresh.
				instanceModel.Logger?.Warn($"{diag}");
			}

			// This is here to not confuse end-users.
			if (serverAttachments.Count > 1 && configuredInstanceData.Configuration.Enabled)
			{
				// Node status is shown only for enabled instances attached to more than one
				// server, because a single-server instance has no peers to report.
				ret.Contents.Add
				(
					DiscoveryDashboardPanelNodeStatus.CreateNodeStatusPanel
					(
						instanceId,
						application.NodeStatus,
						application.OtherInstancesStatus,
						state.RunState,
						serverAttachments
					)
				);
			}

			// Add configuration dashboard.
			ret.Contents.Add
			(
				DiscoveryDashboardPanelConfiguration.CreateConfigPanel(instanceModel, configuredInstanceData, configCanBeEdited, showCrawlerWarning)
			);

			// Add state evaluation section.
			ret.Contents.Add
			(
				DiscoveryDashboardPanelEvaluation.CreateEvaluationPanel(instanceModel, configuredInstanceData, configCanBeEdited, showCrawlerWarning)
			);

			// Add scenario evaluation section.
			ret.Contents.Add
			(
				DiscoveryDashboardPanelScenario.CreateScenarioPanel(instanceModel, configuredInstanceData, configCanBeEdited, showCrawlerWarning)
			);

			// Add the log panel.
			ret.Contents.Add(CreateLogPanel(instanceModel));

			// Create the Metrics Panel if enabled (defaults to false).
			if (
				configuredInstanceData.Configuration != null
				&& configuredInstanceData.Configuration.ShowMetricLogs
			)
			{
				// The metrics panel is optional and is added last, below the log panel.
				ret.Contents.Add(CreateMetricsPanel(instanceModel));
			}

			return ret;
		}

		/// <summary>
		/// Turns the model's local metrics into per-server text lines: for each metric name it
		/// gives the invocation count, the mean, and the 10th and 90th percentiles of
		/// ElapsedDuration, then passes the lines to the metrics renderer.
		/// </summary>
		private static IDashboardContent CreateMetricsPanel(DiscoveryInstanceModel instanceModel)
		{
			var ret = new DashboardPanel();

			// Missing model, metrics or configuration yields an empty panel rather than an error.
			if (instanceModel == null
				||
				instanceModel.State.Metrics == null
				||
				instanceModel.ConfigCanBeNull == null)
			{
				return ret;
			}

			// The whole computation runs under the model's lock, so the metrics list is copied and
			// grouped without changing underneath.
			lock (instanceModel.LockObject)
			{
				var title = $"Most Recent Metrics";

				var localMetrics = instanceModel.State.Metrics.MetricsLocal.ToList();

				var metrics = new Dictionary<string, List<string>>();

				// Metrics with no server name are grouped under the string form of Guid.Empty so
				// that the grouping key is never null.
				var serverMetrics = localMetrics.GroupBy(m => m.Server ?? Guid.Empty.ToString()).ToDictionary(g => g.Key, g => g.ToList());

				foreach (var server in serverMetrics)
				{
					var methodMetrics = server.Value
						.GroupBy(m => m.MetricName).ToDictionary(g => g.Key, g => g.ToList());

					foreach (var method in methodMetrics)
					{
						var supportingData = new List<string>();

						// Each percentile call gets its own freshly built list of durations.
						var nintieethPercentile = Metric.CalculatePercentile(method.Value.Select(x => x.ElapsedDuration).ToList(), 90);
						var tenthPercentile = Metric.CalculatePercentile(method.Value.Select(x => x.ElapsedDuration).ToList(), 10);

						// For a metric "Fetch" with durations 10, 20 and 30, the lines read "Fetch
						// total invokes: 3", "Fetch mean: 20", followed by both percentiles.
						supportingData.Add($"{method.Key} total invokes: {method.Value.Count}");
						supportingData.Add($"{method.Key} mean: {method.Value.Average(m => m.ElapsedDuration)}");
						supportingData.Add($"{method.Key} 10th percentile: {tenthPercentile}");
						supportingData.Add($"{method.Key} 90th percentile: {nintieethPercentile}");

						// A server's entry collects four lines per metric name, appended in the
						// order the names were grouped.
						if (metrics.ContainsKey(server.Key))
						{
							metrics[server.Key].AddRange(supportingData);
						}
						else
						{
							metrics.Add(server.Key, supportingData);
						}
					}
				}

				// Servers are sorted by key before rendering.
				var html = global::Discovery.PageRender.DashboardRender.RenderMetricsPanel
				(
					new MetricsPanelModel
					{
						FormattedMetrics = metrics
							.OrderBy(x => x.Key)
							.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
						Title = title
					}
				);

				ret.InnerContent = new DashboardCustomContent(html);
				return ret;
			}
		}

		/// <summary>
		/// Renders the instance name and ID as two HTML divs. WriteEncodedText HTML-encodes both
		/// values, so markup in a display name is shown as text.
		/// </summary>
		private static DashboardPanel CreateInstanceHeader(string displayName, string instanceId)
		{
			var ret = new DashboardPanel();

			var tw = new System.IO.StringWriter();
			using (var w = new System.Web.UI.HtmlTextWriter(tw))
			{
				// HtmlTextWriter applies pending style attributes only to the next begin tag, so
				// the bold, dark 16px style affects the name div and not the ID div.
				w.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.FontWeight, "500");
				w.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.Color, "#130e08");
				w.AddStyleAttribute(System.Web.UI.HtmlTextWriterStyle.FontSize, $"16px");
				w.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);
				w.WriteEncodedText("Instance: " + displayName);
				w.RenderEndTag();

				w.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);
				w.WriteEncodedText("ID: " + instanceId);
				w.RenderEndTag();
			}

			ret.InnerContent = new DashboardCustomContent(tw.ToString());
			return ret;
		}

		/// <summary>
		/// A fixed description with no title beyond "Description". It does not depend on the
		/// instance.
		/// </summary>
		private static DashboardPanel CreateDescriptionPanel()
		{
			var dashboardPanel = new DashboardPanel
			{
				Title = "Description",
			};

			var description = "M-Files Discovery finds business critical information within large document archives. M-Files Discovery can be used to automatically classify and categorize documents, as well as find Personally Identifiable Information (PII). It can automatically set metadata, as well as update document permissions and initiate workflows in your M-Files vault.";

			dashboardPanel.InnerContent =
				new DashboardCustomContent
				(
					description
				);
			return dashboardPanel;
		}

		/// <summary>
		/// Wraps the instance's dashboard logs in rendered HTML. A null log list is replaced with
		/// an empty one so that the renderer always receives a list.
		/// </summary>
		internal static DashboardPanel CreateLogPanel(IInstanceModel instanceModel)
		{
			var ret = new DashboardPanel();

			// Contained in render.
			var html = global::Discovery.PageRender.DashboardRender.RenderLogPanel
			(
				new LogPanelModel()
				{
					Logs = instanceModel.GetDashboardLogs() ?? new List<LogEntry>()
				}
			);
			ret.InnerContent = new DashboardCustomContent(html);

			return ret;
		}
	}
}
