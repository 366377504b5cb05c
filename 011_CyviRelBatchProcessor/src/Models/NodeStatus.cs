/*
 * Plain data holder: a server GUID, an online-since time, a main-node flag, and a string-keyed
 * flag map that starts empty.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Models
{
	public class NodeStatus
	{
		public string ServerGuid { get; set; }
		public DateTime OnlineSince { get; set; }
		public Dictionary<string, bool> InstanceQueueState { get; set; } = new Dictionary<string, bool>();
		public bool IsMainNode { get; set; }
	}
}
