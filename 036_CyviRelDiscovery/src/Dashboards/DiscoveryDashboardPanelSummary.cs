/*
 * Builds the summary card for one discovery instance on the dashboard. It derives a status circle
 * and an enabled flag from the domain status. It also works out whether the card may be removed,
 * the current state text, and formatted processed and modification counts. A progress-rate line is
 * added while a scenario is active. The values are passed to
 * DashboardRender.RenderSummaryInstance. The private helper formats the processed line, and
 * GetDomainId joins the application, service and instance GUIDs into one identifier.
 */
using FormatHelper = CyviRel.Discovery.Helpers.FormatHelper;
using CommandHelper = CyviRel.Discovery.Helpers.CommandHelper;
using Discovery.PageRender;
using Discovery.PageRender.Models;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.Helpers;
using CyviRel.Extensibility.Common;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using System;

namespace CyviRel.Discovery.Dashboards
{
    internal class DiscoveryDashboardPanelSummary
    {

        // create the instance summary as a dashboard panel
        internal static DashboardPanel CreateInstanceSummaryPanel(ConfiguredInstanceData<DiscoveryConfiguration> instanceData, IInstanceModel instanceModel, Guid applicationGuid, Guid serviceGuid)
        {
            bool isEvaluation = false;
            bool postEvaluation = false;
            var discoveryInstanceModel = instanceModel as DiscoveryInstanceModel;
            var dState = discoveryInstanceModel.InstanceState;
            var scState = dState.ScenarioState as DiscoveryScenarioState;
            if (instanceModel != null)
            {
                // Working marks an evaluation in progress. It hides the progress rate and drives
                // the evaluation spinner.
                isEvaluation = dState.RunState == RunStateEnum.Working ? true : false;
                // Any completed evaluation, even one counting zero items, lets the processed line
                // show a fraction of the evaluated total.
                postEvaluation = dState.EvaluationState.CompletionTime != DateTime.MinValue ? true : false;
            }

            bool enabled = false;

            // which type of circle
            var circleClass = "ui-icon ";
            string error = null;
            // Warning falls through to the default branch, so only Disabled and Error leave the
            // card disabled. Only Error carries a description.
            switch (instanceData.DomainStatusSummary.Status)
            {
                case DomainStatus.Disabled:
                    circleClass += "circle-grey";
                    break;
                case DomainStatus.Error:
                    circleClass += "circle-red";
                    error = instanceData.DomainStatusSummary.Description;
                    break;
                case DomainStatus.Warning:
                default:
                    circleClass += "circle-green";
                    enabled = true;
                    break;
            }

            // True while an evaluation is Working, a run is Running and not complete, or a run is
            // Paused. The card is removable only outside these states.
            bool runIndefinitely = dState.RunState == RunStateEnum.Working ||
                                   (dState.RunState == RunStateEnum.Running && !dState.JobComplete) ||
                                   dState.RunState == RunStateEnum.Paused;

            var scenarioDescription = instanceData.Configuration.BatchScenarioType.GetScenarioTypeDescription();

            // Unlike the name above, this value comes straight from the configured execution mode.
            bool runForever = instanceData.Configuration.ExecutionMode == ExecutionModeType.RunIndefinitely ? true : false;
            // The threshold is 0.5 minutes. For example, 20 seconds since the last analysed object
            // gives 0.33 < 0.5, so the instance is not idle.
            bool idle = (DateTime.UtcNow - scState.ObjectAnalyzedLastTime).TotalMinutes >= 30.0 / 60;
            bool scenarioIsRunning = dState.RunState == RunStateEnum.Running;
            bool scenarioIsPaused = dState.RunState == RunStateEnum.Paused;
            // Unlike the scenario panel, active here ignores idleness. This flag also drives the
            // scenario spinner.
            bool scenarioIsActive = !dState.JobComplete && (scenarioIsRunning || scenarioIsPaused);

            bool showEvaluationSpinner = instanceModel.State.RunState == RunStateEnum.Working ? true : false;

            bool tasksBeingWorked = dState.TasksRemaining != 0 ? true : false;

            var atLeastOneRepoIsActive = DiscoveryDashboardGenerator.IsAtLeastOneRepoActive(instanceData.Configuration);

            // The state text is the same one the scenario panel uses, unless no repository is
            // active.
            string evaluationState = "";
            if (atLeastOneRepoIsActive)
                evaluationState = DiscoveryDashboardGenerator.GetCurrentStateAsString(dState, idle, tasksBeingWorked);
            else
                evaluationState = "No target repository to use for analysis.";

            var processedCount = GetProcessedCount(discoveryInstanceModel, postEvaluation);

            // Despite its name, this line shows the scenario's retrieved count, with "item" only
            // when the count is exactly 1.
            string modificationCount = $"{FormatHelper.ToSimpleLocalNumberFormat(scState.Count)}{(scState.Count == 1 ? " item" : " items")}";

            // rate of progress for scenario
            var itemsPer = discoveryInstanceModel.BatchProcessingObjectRetrieved(out string perIdentifier);

            string progressRate = null;
            // The rate is shown whenever a scenario is active and no evaluation runs, even when
            // the rate is still zero.
            if (scenarioIsActive && !dState.JobComplete && !isEvaluation)
                progressRate = $"Rate of progress: {itemsPer} items per {perIdentifier}";
            
            // create a base panel
            DashboardPanel dashboardPanel = new DashboardPanel();

            var renderedInstanceSummary = global::Discovery.PageRender.DashboardRender.RenderSummaryInstance(new SummaryInstanceModel
            {
                Enabled = enabled,
                CircleClass = circleClass,
                DomainId = GetDomainId(applicationGuid, serviceGuid, instanceData.InstanceId),
                InstanceId = instanceData.InstanceId,
                InstanceName = instanceData.Configuration?.DisplayName,
                Removable = !runIndefinitely,
                ScenarioDescription = scenarioDescription,
                RunIndefinitely = runForever,
                Idle = idle,
                ActiveScenario = scenarioIsActive,
                IsEvaluation = isEvaluation,
                EvaluationStatus = evaluationState,
                ShowEvaluationSpinner = showEvaluationSpinner,
                ProcessedCount = processedCount,
                ModificationsCount = modificationCount,
                ProgressRate = progressRate,
                ShowScenarioSpinner = scenarioIsActive,
                Error = error
            });

            dashboardPanel.InnerContent = new DashboardCustomContent(renderedInstanceSummary);
            
            return dashboardPanel;
        }

        // helper to get the processed count line
        private static string GetProcessedCount(DiscoveryInstanceModel discoveryInstanceModel, bool postEvaluation)
        {
            // Evaluated total and retrieved count are read from the model state. The byte total is
            // formatted for display in parentheses.
            long evalCount = discoveryInstanceModel.State.EvaluationState.Count;
            long count = discoveryInstanceModel.State.ScenarioState.Count;
            string dataCount = ByteStringHelper.ConvertBytesToFormattedString(discoveryInstanceModel.State.ScenarioState.BytesOfFilesProcessed);

            string itemCount = FormatHelper.ToSimpleLocalNumberFormat(count);
            string processedCount;
            // Example: 40 retrieved of 100 evaluated gives "40 / 100 items (size)". With no
            // evaluation, or once the count exceeds the total, the result is "40 items (size)".
            if (postEvaluation && count <= evalCount)
            {
                string evalCountStr = FormatHelper.ToSimpleLocalNumberFormat(evalCount);
                processedCount = $"{itemCount} / {evalCountStr}{(evalCount == 1 ? " item " : " items ")}({dataCount})";
            }
            else
                processedCount = $"{itemCount}{(count == 1 ? " item " : " items ")}({dataCount})";

            return processedCount;
        }

        internal static string GetDomainId(Guid applicationGuid, Guid serviceGuid, string instanceId)
        {
            // Format "N" writes each GUID as 32 hex digits without hyphens, giving three such
            // segments joined by dots. Guid.Parse throws when instanceId is not a valid GUID.
            return $"{applicationGuid.ToString("N")}.{serviceGuid.ToString("N")}.{Guid.Parse(instanceId).ToString("N")}";
        }
    }
}
