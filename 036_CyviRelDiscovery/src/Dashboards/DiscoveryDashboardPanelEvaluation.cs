/*
 * Builds the dashboard panel for a discovery instance's evaluation step. It works out the Start or
 * Cancel button, a coloured status circle, and either a status line or a spinner message. These
 * come from the instance's run state, its evaluation state and the domain status summary. The
 * single static method makes each decision in turn and hands the results to
 * DashboardRender.RenderEvaluationPanel. The rendered output is wrapped as the panel's custom
 * content.
 */
using System;
using System.Collections.Generic;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.Helpers;
using CyviRel.BatchProcessor.PageRender.Models;
using SolviVio.Configuration.Domain;
using global::Discovery.PageRender;
using global::Discovery.PageRender.Models;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Discovery.BatchProcessor.Configuration;

namespace CyviRel.Discovery.Dashboards
{
    // dynamic panel with info on evaluation
    internal class DiscoveryDashboardPanelEvaluation
    {
        internal static DashboardPanel CreateEvaluationPanel(DiscoveryInstanceModel instanceModel, ConfiguredInstanceData<DiscoveryConfiguration> instanceData, bool configHasErrors, bool crawlerCantRun)
        {
            // create a base panel
            DashboardPanel dashboardPanel = new DashboardPanel();

            // Without configuration the caller gets a bare panel with no inner content, so nothing
            // below has to deal with a missing configuration.
            if (instanceData == null || instanceData.Configuration == null)
                return dashboardPanel;

            // Feeds both the Start-button gate and the text used while an evaluation is in
            // progress.
            var atLeastOneRepoIsActive = DiscoveryDashboardGenerator.IsAtLeastOneRepoActive(instanceData.Configuration);

            // get info from the model state
            var dState = instanceModel.InstanceState;
            var eState = dState.EvaluationState as EvaluationState;

            var discoveryConfiguration = instanceData.Configuration;
            DomainStatusSummary domainStatus = instanceData.DomainStatusSummary;

            // which type of circle, with which actions
            bool enabled = discoveryConfiguration.Enabled;

            var buttons = new List<ActionButtonModel>();
            // Working is the run state used while an evaluation is in progress, so the only action
            // offered then is Cancel, which sends StopEvaluation.
            if (dState.RunState == RunStateEnum.Working)
                buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("StopEvaluation"), Label = "Cancel" });
            else
            {
                // Any of these conditions gives a Start button with an empty class and a null
                // command, so it does nothing. An active scenario run (Running, Paused or
                // Interrupted), a domain problem, config errors, no active repository or a crawler
                // that cannot run all block a new evaluation.
                if ((dState.RunState == RunStateEnum.Running              ||
                    dState.RunState == RunStateEnum.Paused                ||
                    dState.RunState == RunStateEnum.Interrupted           ||
                    domainStatus.Status == DomainStatus.Error           ||
                    domainStatus.Status == DomainStatus.Disabled          ||
                    domainStatus.Status == DomainStatus.Warning)   ||
                    configHasErrors                                       ||
                    !atLeastOneRepoIsActive                               ||
                    crawlerCantRun)
                    buttons.Add(new ActionButtonModel { Class = "", Command = null, Label = "Start" });
                else
                    buttons.Add(new ActionButtonModel { Class = "command", Command = CommandHelper.GetActionCommand("Evaluate"), Label = "Start" });
            }

            var circleClass = "ui-icon ";
            // Grey wins over every other colour: the instance is disabled, or a scenario run is
            // Running or Paused.
            if (!enabled || dState.RunState == RunStateEnum.Running || dState.RunState == RunStateEnum.Paused)
                circleClass += "circle-grey";
            else if (dState.RunState == RunStateEnum.Working)
                circleClass += "circle-blue";
            else
            {
                // DateTime.MinValue marks an evaluation that has never completed, so only a real
                // completion time can turn the circle yellow.
                bool timeIsGood = eState.CompletionTime != DateTime.MinValue ? true : false;
                // Example: completed 30 hours ago gives 30h <= 24h false, so the evaluation is
                // stale and the circle is yellow. If it completed 2 hours ago, the branch falls
                // through to the green check.
                bool ageIsGood = DateTime.UtcNow - eState.CompletionTime <= TimeSpan.FromHours(24);
                // A state matching none of these branches, such as Interrupted with a fresh
                // result, appends no colour and leaves only the base icon class.
                if (timeIsGood && !ageIsGood)
                    circleClass += "circle-yellow";
                else if (dState.RunState == RunStateEnum.Stopped || (dState.RunState == RunStateEnum.Running && dState.JobComplete))
                    circleClass += "circle-green";
            }

            var showEvaluationSpinner = false;
            string evaluationSpinnerMessage = null;

            var evaluationStateMessages = new Dictionary<string, string>();
            // An error status takes priority over every progress message and shows the reported
            // description.
            if (domainStatus.Status == DomainStatus.Error)
                evaluationStateMessages.Add("Status", "Check configuration and/or log messages for errors. Reported error: " + domainStatus.Description);
            else if (eState.StartTime == DateTime.MinValue)
                evaluationStateMessages.Add("Status", "Click Start to create a preliminary evaluation of the source files.");
            else
            {
                // A finished evaluation reports totals. For example, 120 found and 15 filtered
                // gives "Evaluation completed (120 found, 15 skipped based on filters)".
                if (dState.RunState != RunStateEnum.Working && eState.CompletionTime != DateTime.MinValue)
                {
                    var startOverMessage = "Evaluation completed";
                    startOverMessage += $" ({eState.Count} found, ";
                    startOverMessage += $"{eState.FilteredObjectCount} skipped based on filters)";
                    evaluationStateMessages.Add("Status", startOverMessage ?? "");
                }
                else
                {
                    var drivenByEvaluation = "";
                    if (atLeastOneRepoIsActive)
                        drivenByEvaluation = DiscoveryDashboardGenerator.GetCurrentStateAsString(dState, false, false);
                    else
                        drivenByEvaluation = "No target repository to use for analysis.";

                    // An evaluation that has started but is neither completed nor Working gets a
                    // fixed starting message. While Working, no Status entry is added and the
                    // spinner carries the state text instead.
                    if (dState.RunState != RunStateEnum.Working)
                        evaluationStateMessages.Add("Status", "Starting the evaluation..." ?? "");
                    else
                    {
                        showEvaluationSpinner = true;
                        evaluationSpinnerMessage = drivenByEvaluation;
                    }
                }
            }

            var renderedEvaluationPanel = DashboardRender.RenderEvaluationPanel(new EvaluationPanelModel
            {
                CircleClass = circleClass,
                ActionButtons = buttons,
                EvaluationMessages = evaluationStateMessages,
                ShowSpinner = showEvaluationSpinner,
                SpinnerMessage = evaluationSpinnerMessage
            });

            dashboardPanel.InnerContent = new DashboardCustomContent(renderedEvaluationPanel);

            return dashboardPanel;
        }
    }
}
