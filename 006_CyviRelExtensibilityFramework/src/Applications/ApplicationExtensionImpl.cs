using CyviRel.Extensibility.Framework.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Applications
{
	/// <summary>
	/// Base class for implementing a single application extension (IL Skills provider).
	/// </summary>
	/// <remarks>
	/// This base class is public primarily for documentation purposes.
	/// </remarks>
	public abstract class ApplicationExtensionImpl
		: CyviRel.Extensibility.Applications.ApplicationExtension
	{
		/// <summary>
		/// Can be used to identify this extension for different reasons.
		/// </summary>
		public abstract string InstanceId { get; }
		/// <summary>
		/// Relatively short name that describes this extension.
		/// </summary>
		public abstract string DisplayName { get; }
		/// <summary>
		/// Lengthier user-visible description of this extension.
		/// </summary>
		public abstract string Description { get; }
		/// <summary>
		/// Alias that can be used to identify this extension (and its instances or modes) in user defined code, e.g. in Skill flows.
		/// </summary>
		public abstract string Alias { get; }

		/// <summary>
		/// Provide info about this extension to the engine.
		/// </summary>
		/// <returns></returns>
		public CyviRel.Extensibility.Applications.ExtensionInfo GetExtensionInfo()
		{
			// The runtime type's full name is reported, not this base class, so each derived
			// extension is identified as itself.
			return new CyviRel.Extensibility.Applications.ExtensionInfo(
				this.GetType().FullName,
				InstanceId,
				DisplayName,
				Description,
				Alias);
		}

		/// <summary>
		/// Check if this class is assignable to the given fully qualified type name.
		/// </summary>
		/// <param name="extensionType">The fully qualified type name.</param>
		public bool IsAssignableToType(string extensionType)
		{
			return IsAssignableWithType(extensionType, this.GetType());
		}

		/// <summary>
		/// Check recursively if the given type with just it's name is assignable.
		/// </summary>
		private static bool IsAssignableWithType(string fullyQualifiedTypeName, Type type)
		{
			// Matching is by full name only, so a type from another assembly with the same full
			// name also matches.
			if (type.FullName == fullyQualifiedTypeName)
				return true;

			// Interfaces are searched recursively, so an interface inherited by another interface
			// also counts.
			if (type.GetInterfaces().Any(p => IsAssignableWithType(fullyQualifiedTypeName, p)))
				return true;

			// Walks the base class chain until object, whose BaseType is null.
			if (type.BaseType != null && IsAssignableWithType(fullyQualifiedTypeName, type.BaseType))
				return true;

			return false;
		}

		/// <summary>
		/// List of trackers.
		/// </summary>
		private readonly List<RemoteRef<CyviRel.Extensibility.Applications.IApplicationExtensionTracker>> trackers = new List<RemoteRef<CyviRel.Extensibility.Applications.IApplicationExtensionTracker>>();

		/// <summary>
		/// Registers an observer for all content extraction operations.
		/// </summary>
		/// <param name="tracker">The content extraction observer.</param>
		public override void RegisterTracker(CyviRel.Extensibility.Applications.IApplicationExtensionTracker tracker)
		{
			trackers.Add(tracker.Wrap());
		}

		/// <summary>
		/// Unregisters an observer for all content extraction operations.
		/// </summary>
		/// <param name="tracker">The content extraction observer.</param>
		public override void UnregisterTracker(CyviRel.Extensibility.Applications.IApplicationExtensionTracker tracker)
		{
			// Matches on reference identity of the wrapped target, so only the same tracker object
			// that was registered is removed; if it was registered twice, only the first entry
			// goes.
			int result = trackers.FindIndex(0, p => object.ReferenceEquals(p.Target, tracker));
			// Unregistering a tracker that was never registered throws rather than being ignored.
			if (result >= 0)
				trackers.RemoveAt(result);
			else
				throw new KeyNotFoundException();
		}

		/// <summary>
		/// Gets the real extension for this object..
		/// </summary>
		/// <param name="configuration">Configuration for this specific instance.</param>
		/// <returns>The requested extension, or null if no such extension exists.</returns>
		protected internal virtual ApplicationExtensionImpl GetExtension(object configuration)
		{
			return this;
		}

		/// <summary>
		/// Decommissions (stops) this extension.
		/// </summary>
		protected internal virtual void Decommission()
		{
			// Iterates over a copy so a tracker that unregisters itself from OnDecommissioning
			// does not break the loop.
			foreach (RemoteRef<CyviRel.Extensibility.Applications.IApplicationExtensionTracker> tracker in trackers.ToArray())
				tracker.Target.OnDecommissioning(this);
			// Trackers are not notified again after decommissioning; a new registration starts
			// from an empty list.
			trackers.Clear();
		}
	}
}
