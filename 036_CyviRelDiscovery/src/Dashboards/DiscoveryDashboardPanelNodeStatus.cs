using System.Collections.Generic;
using System.Linq;
using Discovery.PageRender;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.BatchProcessor.Models;
using CyviRel.BatchProcessor.PageRender.Models;
using CyviRel.Discovery.BatchProcessor.Components;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.BatchProcessor.Components.State;

namespace CyviRel.Discovery.Dashboards
{
	/// <summary>
	/// Builds the cluster panel showing which instance queues each node has registered.
	/// </summary>
	public class DiscoveryDashboardPanelNodeStatus
	{
		public static string ConcurrentQueueRegistered { get; } = "Concurrent Queue Registered";
		public static string ExecutionQueueRegistered { get; } = "Execution Queue Registered";

		/// <summary>
		/// The nodeStatus, otherNodeStatuses and serverAttachments arguments are enumerated without
		/// null checks.
		/// </summary>
		internal static DashboardPanel CreateNodeStatusPanel(string instanceId, NodeStatus nodeStatus, Dictionary<string, StatusBroadcastDirective> otherNodeStatuses, RunStateEnum runState, List<string> serverAttachments)
        {
			// create a base panel
			DashboardPanel dashboardPanel = new DashboardPanel();

			var circleClass = "ui-icon ";
			var composite = false;
			// Red is chosen only when every queue on this node and on every other node is
			// unregistered. All() is true for empty sets, so no queues at all also gives red.
			if (nodeStatus.InstanceQueueState.All(x => !x.Value))
			{
				if (otherNodeStatuses.All(x => x.Value.NodeStatus.InstanceQueueState.All(y => !y.Value)))
				{
					circleClass += "circle-red";
					composite = true;
				}
			}
			// This first colour is replaced by the final colour further down, so the class
			// ends up holding one colour name.
			if (!composite)
				{
					if (nodeStatus.InstanceQueueState.Any(x => !x.Value) ||
						otherNodeStatuses.All(x => x.Value.NodeStatus.InstanceQueueState.Any(y => !y.Value)))
						circleClass += "circle-yellow";
					else
						circleClass += "circle-green";
				}

			List<bool> allQueueStatuses = new List<bool>();
			List<string> clusterNodes = new List<string>();

			// create queue checkboxes for node status
			var currentNodeStatus = new Dictionary<string, bool>();
			var currentNodeMessages = new Dictionary<string, string>();
			foreach (var queue in nodeStatus.InstanceQueueState)
			{
				// A queue belongs to this instance when its last dot-separated segment equals
				// instanceId. For example "prefix.abc" matches instanceId "abc".
				var queueName = queue.Key.Split('.');
                if (queueName[queueName.Length - 1] == instanceId)
				{
					allQueueStatuses.Add(queue.Value);
					// Exec and concurrent prefixes are matched by StartsWith. A second key with
					// the same prefix for this instance would throw on the duplicate Add.
					if (queue.Key.StartsWith(DiscoveryInstanceModel.ExecQueuePrefix))
						currentNodeStatus.Add(ExecutionQueueRegistered, queue.Value);
					else if (queue.Key.StartsWith(DiscoveryInstanceModel.ConcurrentQueuePrefix))
						currentNodeStatus.Add(ConcurrentQueueRegistered, queue.Value);
				}
			}

			// if no execution status add one
			if (!currentNodeStatus.ContainsKey(ExecutionQueueRegistered))
				currentNodeStatus.Add(ExecutionQueueRegistered, false);

			// if running and no concurrent status then add one
			if (runState == RunStateEnum.Running)
			{
				// Concurrent queues are expected only while running, so a missing one is reported
				// as unregistered just in that state.
				if (!currentNodeStatus.ContainsKey(ConcurrentQueueRegistered))
					currentNodeStatus.Add(ConcurrentQueueRegistered, false);
			}

			// save node server guid to check the server attachments later
			clusterNodes.Add(nodeStatus.ServerGuid);

			var externalNodeStatus = new Dictionary<string, Dictionary<string, bool>>();
			// create information about other nodes
			foreach (var node in otherNodeStatuses)
			{
				var status = node.Value;
				if (status != null)
				{
					// create queue checkboxes for each node status
					var currentExternalNodeStatus = new Dictionary<string, bool>();
					// The null-conditional operators do not guard this loop, because foreach over
					// a null collection still throws.
					foreach (var queue in status?.NodeStatus?.InstanceQueueState)
					{
						var queueName = queue.Key.Split('.');
						// Unlike the local node, keys without a dot are skipped here.
						if (queueName.Length > 1 && queueName[queueName.Length - 1] == instanceId)
						{
							allQueueStatuses.Add(queue.Value);
							if (queue.Key.StartsWith(DiscoveryInstanceModel.ExecQueuePrefix))
								currentExternalNodeStatus.Add(ExecutionQueueRegistered, queue.Value);
							else if (queue.Key.StartsWith(DiscoveryInstanceModel.ConcurrentQueuePrefix))
								currentExternalNodeStatus.Add(ConcurrentQueueRegistered, queue.Value);
						}
					}

					// if no execution status add one
					if (!currentExternalNodeStatus.ContainsKey(ExecutionQueueRegistered))
						currentExternalNodeStatus.Add(ExecutionQueueRegistered, false);

					// if running and no concurrent status then add one
					if (runState == RunStateEnum.Running)
					{
						if (!currentExternalNodeStatus.ContainsKey(ConcurrentQueueRegistered))
							currentExternalNodeStatus.Add(ConcurrentQueueRegistered, false);
					}

					// save node information
					externalNodeStatus.Add(status.NodeStatus.ServerGuid, currentExternalNodeStatus);

					// save node server guid to check the server attachments later
					clusterNodes.Add(status.NodeStatus.ServerGuid);
				}
			}

			// make sure all nodes are accounted for
			foreach (var item in serverAttachments)
			{
				// Servers attached but not reporting status are listed with both queues
				// unregistered, so missing nodes stay visible.
				if (!clusterNodes.Contains(item))
					externalNodeStatus.Add(item, new Dictionary<string, bool> { { ExecutionQueueRegistered, false }, { ConcurrentQueueRegistered, false } });
			}

			// which type of circle based on all queues status
			circleClass = "ui-icon ";
			if (allQueueStatuses.All(x => !x))
				circleClass += "circle-red";
			else if (allQueueStatuses.Any(x => !x))
				circleClass += "circle-yellow";
			else
				circleClass += "circle-green";

			// render the node status
			var renderedNodeStatusPanel = DashboardRender.RenderClusterStatusPanel(new ClusterStatusModel
			{
				CircleClass = circleClass,
				CurrentServerGuid = nodeStatus.ServerGuid,
				CurrentNodeStatuses = currentNodeStatus,
				OtherNodesStatuses = externalNodeStatus
			});

			// add the rendered info to the dashboard
			dashboardPanel.InnerContent = new DashboardCustomContent(renderedNodeStatusPanel);
			
			return dashboardPanel;
		}
	}
}
