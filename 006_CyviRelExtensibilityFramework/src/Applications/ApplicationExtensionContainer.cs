/*
 * Keeps application extension objects keyed by InstanceId, and every method locks the dictionary
 * itself before touching it. Replacing, removing or clearing entries happens inside the lock. Any
 * displaced object is decommissioned, and disposed if it implements IDisposable, only after the
 * lock is released. Lookup by id and listing by type both filter with IsAssignableToType, so a
 * type mismatch yields nothing rather than an error.
 */
using CyviRel.Extensibility.Applications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;

namespace CyviRel.Extensibility.Framework.Applications
{
	public class ApplicationExtensionContainer
    {
        protected Dictionary<string, ApplicationExtensionImpl> ApplicationExtensions { get; } = new Dictionary<string, ApplicationExtensionImpl>();

        /// <summary>
        /// Adds or replaces the entry under extensionObject.InstanceId. A different object
        /// previously stored under that id is torn down once the swap is done.
        /// </summary>
        public void UpdateExtension(ApplicationExtensionImpl extensionObject)
        {
            ApplicationExtensionImpl existingExtension = null;
            lock (ApplicationExtensions)
            {
                ApplicationExtensions.TryGetValue(extensionObject.InstanceId, out existingExtension);
                ApplicationExtensions[extensionObject.InstanceId] = extensionObject;
                // Re-registering the very same instance must not decommission it, so the displaced
                // reference is dropped here.
                if (ReferenceEquals(existingExtension, extensionObject))
                {
                    existingExtension = null;
                }
            }

            if (existingExtension != null)
            {
                existingExtension.Decommission();
            }

            if (existingExtension is IDisposable)
            {
                ((IDisposable)existingExtension).Dispose();
            }
        }

        /// <summary>
        /// Removing an unknown id does nothing: TryGetValue leaves theExtension null and Remove
        /// returns false.
        /// </summary>
        public void DecommissionExtension(string instanceId)
        {
            ApplicationExtensionImpl theExtension = null;
            lock (ApplicationExtensions)
            {
                ApplicationExtensions.TryGetValue(instanceId, out theExtension);
                ApplicationExtensions.Remove(instanceId);
            }

            if (theExtension != null)
            {
                theExtension.Decommission();
            }

            if (theExtension is IDisposable)
            {
                ((IDisposable)theExtension).Dispose();
            }
        }

        public void DecommissionAllExtensions()
        {
            // Make sure we are not holding this lock and blocking other calls (deadlock) while 
            //  decommissioning. We can clear these references from the container by making a copy
            //  of the list of all extensions, and then clearing the container.
            List<ApplicationExtensionImpl> applicationExtensionsCopy = null;
            lock (ApplicationExtensions)
            {
                applicationExtensionsCopy = ApplicationExtensions.Values.ToList();
                ApplicationExtensions.Clear();
            }

            // Now we can decommission the extensions without blocking other incomming calls.
            foreach (var theExtension in applicationExtensionsCopy)
            {
                theExtension.Decommission();
                if (theExtension is IDisposable)
                {
                    ((IDisposable)theExtension).Dispose();
                }
            }
        }

        /// <summary>
        /// Matches are copied into a new list inside the lock, so callers can enumerate the result
        /// without holding it. An unmatched type gives an empty list.
        /// </summary>
        public IEnumerable<ExtensionInfo> GetExtensionInfos(string extensionType)
        {
            List<ExtensionInfo> extensionInfos = new List<ExtensionInfo>();
            lock (ApplicationExtensions)
            {
                foreach (var applicationExtension in ApplicationExtensions.Values)
                {
                    if (applicationExtension.IsAssignableToType(extensionType))
                    {
                        extensionInfos.Add(applicationExtension.GetExtensionInfo());
                    }
                }
            }

            return extensionInfos;
        }

        /// <summary>
        /// Returns null for an unknown id and for an extension not assignable to extensionType.
        /// Only a match is asked for an instance built from configuration, still inside the lock.
        /// </summary>
        public ApplicationExtensionImpl GetExtension(string extensionType, string instanceId, Object configuration)
        {
            lock (ApplicationExtensions)
            {
                ApplicationExtensionImpl theExtension = null;
                ApplicationExtensions.TryGetValue(instanceId, out theExtension);
                if (theExtension == null)
                {
                    return null;
                }

                if (!theExtension.IsAssignableToType(extensionType))
                {
                    return null;
                }

                return theExtension.GetExtension(configuration);
            }
        }

        /// <summary>
        /// The action runs while the lock is held, and the lock is re-entrant on the same thread.
        /// An action that adds or removes extensions would therefore change the dictionary
        /// mid-enumeration and make it throw InvalidOperationException.
        /// </summary>
        public void ForEach(Action<ApplicationExtensionImpl> action)
        {
            lock (ApplicationExtensions)
            {
                foreach (var extension in ApplicationExtensions.Values)
                {
                    action(extension);
                }
            }
        }
    }
}
