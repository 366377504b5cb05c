/*
 * Keeps a capped queue of timestamped messages, plus warning and error text, for an instance
 * dashboard. Each public AddMsg call also resets the cap, to 50 when no cap is given.
 */
using System;
using System.Collections.Concurrent;

namespace CyviRel.BatchProcessor.Components
{
	public class InstanceDashboardData
	{
		public string WarningMessage { get; set; }

		public string ErrorMessage { get; set; }

		public void AddMsg(string msg, int queueLength = 50)
		{
			QueueLength = queueLength;
			AddMsg(msg);
		}

		internal void AddMsg(string msg)
		{
			MsgQueue.Enqueue(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss ") + msg);
			string temp;
			// Removes at most one entry per add, so after the cap is lowered the queue shrinks
			// only gradually.
			if (MsgQueue.Count > QueueLength)
				MsgQueue.TryDequeue(out temp);
		}

		public ConcurrentQueue<string> MsgQueue { get; private set; } = new ConcurrentQueue<string>();

		public int QueueLength { get; private set; } = 50;
	}
}
