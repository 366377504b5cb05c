/*
 * Adapts a delegate to IApplicationExtensionTracker: each OnDecommissioning notification goes
 * straight to the action given at construction.
 */
using CyviRel.Extensibility.Applications;
using System;

namespace CyviRel.Extensibility.Framework.Common
{
	/// <summary>
	/// As a MarshalByRefObject, it is reached by reference from other application domains, so the
	/// action runs where the tracker lives.
	/// </summary>
	public class ApplicationExtensionDecommissionTracker
        : MarshalByRefObject, IApplicationExtensionTracker
	{
		private readonly Action<ApplicationExtension> onDecommissioningAction;

		public ApplicationExtensionDecommissionTracker(Action<ApplicationExtension> onDecommissioningAction)
		{
			this.onDecommissioningAction = onDecommissioningAction;
		}

		public void OnDecommissioning(ApplicationExtension applicationExtension)
		{
			onDecommissioningAction.Invoke(applicationExtension);
		}
	}
}
