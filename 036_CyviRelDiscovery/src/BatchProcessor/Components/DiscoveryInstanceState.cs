/*
 * Builds the saved state of one batch processing instance. The instance state replaces its
 * evaluation and scenario states with its own types. The factory builds that state and then calls
 * RestartTriggered and InitiateCollections on it before handing it out. The scenario state empties
 * its collection of changed objects under the shared lock whenever the scenario is cleared or
 * reset.
 */
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using MFilesAPI;

namespace CyviRel.Discovery.BatchProcessor.Components
{
    [System.Serializable]
    public class DiscoveryInstanceState : CommonInstanceState
    {
        public DiscoveryInstanceState(Vault vault, string instanceId) : base(vault, instanceId)
        {
            this.EvaluationState = new EvaluationState(vault, instanceId);
            this.ScenarioState = new DiscoveryScenarioState(vault, instanceId);
        }
    }

    public class DiscoveryInstanceStateFactory : IInstanceStateFactory<DiscoveryInstanceState>
    {
        public DiscoveryInstanceState Create(Vault vault, string instanceId)
        {
            var ret = new DiscoveryInstanceState(vault, instanceId);

            // These calls run after the constructor has finished, so they act on the evaluation
            // and scenario states assigned there.
            ret.RestartTriggered();
            ret.InitiateCollections();

            return ret;
        }
    }

    public class DiscoveryScenarioState : ScenarioState
    {
        public DiscoveryScenarioState(Vault vault, string instanceId) : base(vault, instanceId)
        {
        }

        /// <summary>
        /// Clears the current scenario.
        /// </summary>
        public override void ClearScenario()
        {
            lock (lockObject)
            {
                this.ObjectsChangedCollection.Clear();
            }

            base.ClearScenario();
        }

        /// <summary>
        /// Reset scenario state.
        /// </summary>
        public override void Reset()
        {
            ClearScenario();
            base.Reset();
        }
    }
}
