/*
 * Builds the dashboard panel for a discovery instance's scenario run. It sets the action buttons
 * for the current run state and a status circle. It also sets either a domain error or a set of
 * labelled lines: Status, Retrieved, Tasks remaining and Modifications. Values come from the
 * instance model's run state, its scenario and evaluation states, and the domain status summary.
 * They are collected into a ScenarioPanelModel and passed to DashboardRender.RenderScenarioPanel.
 * The rendered output becomes the panel's custom content.
 */
using FormatHelper = CyviRel.Discovery.Helpers.FormatHelper;
using CommandHelper = CyviRel.Discovery.Helpers.CommandHelper;
using System.Collections.Generic;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.Helpers;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.PageRender.Models;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Configuration;
using SolviVio.Configuration.Domain;
using global::Discovery.PageRender.Models;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Extensibility.Framework.Applications;

namespace CyviRel.Discovery.Dashboards
{
    internal class DiscoveryDashboardPanelScenario
    {
        internal static DashboardPanel CreateScenarioPanel(DiscoveryInstanceModel instanceModel, ConfiguredInstanceData<DiscoveryConfiguration> instanceData, bool configHasErrors, bool crawlerCantRun)
        {
            // create a base panel
            DashboardPanel dashboardPanel = new DashboardPanel();

            // A missing configuration yields a bare panel with no rendered content.
            if (instanceData == null || instanceData.Configuration == null)
                return dashboardPanel;

            var atLeastOneRepoIsActive = DiscoveryDashboardGenerator.IsAtLeastOneRepoActive(instanceData.Configuration);

            // get info from the model state
            var discoveryConfiguration = instanceData.Configuration;
            var dState = instanceModel.InstanceState;
            var scState = dState.ScenarioState as DiscoveryScenarioState;
            DomainStatusSummary domainStatus = instanceData.DomainStatusSummary;

            var complete = instanceModel.IsFinished(false);
            var appsAreOutdatedOrNotInstalled = dState.OutdatedApplications.Count > 0;
            var processedObjectCount = dState.EvaluationState.Count;
            var filteredObjectCount = dState.ScenarioState.FilteredObjectCount;
            // True only when an evaluation has completed and counted at least one item. Only then
            // is the Retrieved line shown as a fraction of the evaluated total.
            bool postEvaluation = dState.EvaluationState.CompletionTime != System.DateTime.MinValue && processedObjectCount > 0;
            // Working is the run state used while an evaluation is in progress. It greys the
            // circle and suppresses the Status line below.
            bool isEvaluation = instanceModel.State.RunState == RunStateEnum.Working ? true : false;

            // A null config counts as running indefinitely, so the rate of progress is shown only
            // for a configured, finite execution mode.
            bool runForever = instanceModel.ConfigCanBeNull == null || instanceModel.ConfigCanBeNull.ExecutionMode == ExecutionModeType.RunIndefinitely ? true : false;
            // The threshold is 30.0 / 60 = 0.5 minutes. For example, a last object 45 seconds ago
            // gives 0.75 >= 0.5, so the run counts as idle.
            bool idle = (System.DateTime.UtcNow - scState.ObjectAnalyzedLastTime).TotalMinutes >= 30.0 / 60;
            // Active means objects arrived within the idle window, the job is not complete, and
            // the run state is Running or Paused.
            bool scenarioIsActive = !idle && !instanceModel.State.JobComplete && (instanceModel.InstanceState.RunState == RunStateEnum.Running || instanceModel.InstanceState.RunState == RunStateEnum.Paused);

            var scenarioIsRunning = dState.RunState == RunStateEnum.Running ? true : false;

            bool tasksBeingWorked = dState.TasksRemaining != 0 ? true : false;

            // which buttons, with which actions
            var buttons = new List<ActionButtonModel>();
            // Any blocking condition replaces every state-specific button with a single Start
            // button that has an empty class and a null command, so it does nothing.
            if (domainStatus.Status == DomainStatus.Error            ||
                domainStatus.Status == DomainStatus.Disabled           ||
                domainStatus.Status == DomainStatus.Warning     ||
                configHasErrors					                       ||
				!atLeastOneRepoIsActive                                ||
                crawlerCantRun)
                buttons.Add(new ActionButtonModel { Class = "", Command = null, Label = "Start" });
            else
            {
                switch (dState.RunState)
                {
                    // Resume sends the same "Start" command as a fresh start. Outdated or
                    // uninstalled applications leave Stop usable but disable Resume and Restart.
                    case RunStateEnum.Paused:
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("StopScenario"), Label = "Stop" });
                        if (appsAreOutdatedOrNotInstalled)
                        {
                            buttons.Add(new ActionButtonModel { Class = "", Command = null, Label = "Resume" });
                            buttons.Add(new ActionButtonModel { Class = "", Command = null, Label = "Restart" });
                        }
                        else
                        {
                            buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Start"), Label = "Resume" });
                            buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Restart"), Label = "Restart" });
                        }
                        break;
                    // A stopped run may start again unless applications are outdated or the
                    // crawler cannot run.
                    case RunStateEnum.Stopped:
                        if (appsAreOutdatedOrNotInstalled ||
                            crawlerCantRun)
                            buttons.Add(new ActionButtonModel { Class = "", Command = null, Label = "Start" });
                        else
                            buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Start"), Label = "Start" });
                        break;
                    case RunStateEnum.Running:
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("StopScenario"), Label = "Stop" });
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Pause"), Label = "Pause" });
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Restart"), Label = "Restart" });
                        break;
                    // Unlike Paused, the Interrupted buttons are not gated on outdated
                    // applications.
                    case RunStateEnum.Interrupted:
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("StopScenario"), Label = "Stop" });
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Start"), Label = "Resume" });
                        buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Restart"), Label = "Restart" });
                        break;
                    // While an evaluation runs, scenario start is offered only as a disabled
                    // button.
                    case RunStateEnum.Working:
                        buttons.Add(new ActionButtonModel { Class = "", Command = null, Label = "Start" });
                        break;
                    default:
                        // do nothing - no buttons
                        break;
                }
            }

            var circleClass = "ui-icon ";
            // Colour order is grey (disabled or evaluating), then blue (running, not finished),
            // yellow (paused), and green (stopped, or running and finished). Interrupted matches
            // none of these and keeps only the base class.
            if (!discoveryConfiguration.Enabled || isEvaluation)
                circleClass += "circle-grey";
            else
            {
                if (dState.RunState == RunStateEnum.Running && !complete)
                    circleClass += "circle-blue";
                else if (dState.RunState == RunStateEnum.Paused)
                    circleClass += "circle-yellow";
                else if (dState.RunState == RunStateEnum.Stopped || (dState.RunState == RunStateEnum.Running && complete))
                    circleClass += "circle-green";
            }

            // create info for the main status
            string error = null;
            var scenarioStateMessages = new Dictionary<string, string>();
            // With an error status only the Error field is set, and the message dictionary stays
            // empty.
            if (instanceData.DomainStatusSummary.Status == DomainStatus.Error)
                error = instanceData.DomainStatusSummary.Description;
            else
            {
                string drivenByEvaluation;
                if (DiscoveryDashboardGenerator.IsAtLeastOneRepoActive(instanceData.Configuration))
                    drivenByEvaluation = DiscoveryDashboardGenerator.GetCurrentStateAsString(dState, idle, tasksBeingWorked);
                else
                    drivenByEvaluation = "No target repository to use for analysis.";

                // During an evaluation the Status line is left out, and EvaluationActive tells the
                // renderer instead.
                if (!isEvaluation)
                    scenarioStateMessages.Add("Status", drivenByEvaluation);

                // create info for the retreived line
                long count = scState.Count;
                string retrievedCountStr = FormatHelper.ToSimpleLocalNumberFormat(count);
                string retreivedLinePrefix;
                string filteredStr;
                // Example: 120 retrieved of 500 evaluated gives "120 / 500 items ". If retrieval
                // has overtaken the evaluated total, or no evaluation finished, the plain count is
                // shown. The plural follows the total in the fraction form.
                if (postEvaluation && count <= processedObjectCount && processedObjectCount != 0)
                {
                    string processedObjectCountStr = FormatHelper.ToSimpleLocalNumberFormat(processedObjectCount);
                    retreivedLinePrefix = $"{retrievedCountStr} / {processedObjectCountStr}{(processedObjectCount == 1 ? " item " : " items ")}";
                }
                else
                {
                    retreivedLinePrefix = $"{retrievedCountStr}{(count == 1 ? " item " : " items ")}";
                }

                filteredStr = FormatHelper.ToSimpleLocalNumberFormat(filteredObjectCount);
                // Filtered objects are appended only when there is at least one.
                retreivedLinePrefix += filteredObjectCount > 0 ? $" ({filteredStr} filtered)" : "";

                // rate of progress for scenario
                if (scenarioIsRunning && runForever == false)
                {
                    // Returns the rate and fills in its time unit. A zero or negative rate means
                    // not enough data yet, so nothing is appended.
                    var itemsPer = instanceModel.BatchProcessingObjectRetrieved(out string perIdentifier);
                    if (itemsPer > 0) // dont show this until a rate can be calculated
                        retreivedLinePrefix += $" - {itemsPer} items per {perIdentifier}";
                }

                scenarioStateMessages.Add("Retrieved", retreivedLinePrefix);

                // check task queue if required
                if (dState.TotalQueuedOperations > 0)
                {
                    // The line appears only once any operations were queued, even if none remain.
                    scenarioStateMessages.Add("Tasks remaining", $"{dState.TasksRemaining}");
                }

                // create info for the modifications line
                string modificationsCountStr = FormatHelper.ToSimpleLocalNumberFormat(scState.ObjectsMetadataChangedInCurrentBatch);
                // Counts metadata changes in the current batch. Errors are appended only when the
                // state's error list is non-empty.
                string modificationsLinePrefix = $"{modificationsCountStr}{(scState.ObjectsMetadataChangedInCurrentBatch == 1 ? " item" : " items")}";
                var errorCount = scState.Errors.Count;
                if (errorCount > 0)
                    modificationsLinePrefix += $" ({errorCount} errors)";

                scenarioStateMessages.Add("Modifications", modificationsLinePrefix);
            }

            // render the scenario panel
            bool showScenarioSpinner = false;
            // This flag and the empty ProgressBarModel are passed unchanged, so the progress bar
            // flag given to the renderer is always false.
            bool doNotShowProgressBar = false;
            ProgressBarModel progressBarModel = new ProgressBarModel();
            // The spinner requires Running plus either an active scenario or remaining tasks. A
            // paused active run therefore shows no spinner.
            if (scenarioIsActive || tasksBeingWorked)
            {
                // only show these if its an active scenario or if queued operations are being worked
                if (scenarioIsRunning)
                {
                    showScenarioSpinner = true;
                }
            }
            
            var renderedScenarioPanel = global::Discovery.PageRender.DashboardRender.RenderScenarioPanel(new ScenarioPanelModel
            {
                CircleClass = circleClass,
                ActionButtons = buttons,
                Description = discoveryConfiguration.BatchScenarioType.GetScenarioTypeDescription(),
                DiscoveryMessages = scenarioStateMessages,
                ShowProgressBar = doNotShowProgressBar,
                ShowSpinner = showScenarioSpinner,
                ProgressBarModel = progressBarModel,
                Error = error,
                EvaluationActive = isEvaluation
            });

            // add the rendered info to the dashboard
            dashboardPanel.InnerContent = new DashboardCustomContent(renderedScenarioPanel);

            return dashboardPanel;
        }
    }
}
