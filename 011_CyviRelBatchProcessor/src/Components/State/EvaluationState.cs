/*
 * Scenario state for evaluation runs, kept under its own ".Evaluation" namespace.
 */
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.State
{
    public class EvaluationState : CommonScenarioState
    {
        public EvaluationState(Vault vault, string instanceId) : base(vault, instanceId + ".Evaluation"){}
    }
}
