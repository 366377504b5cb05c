using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFilesAPI;
using SolviVio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using EventHandler = MFilesAPI.EventHandler;

namespace SolviVio.Core
{
    /// <summary>
    /// Preserves event handler execution order in hidden named vault values.
    /// </summary>
    /// <remarks>
    /// <para>Primarily used to preserve event handler ordering when event handlers are unattached and re-attached.</para>
    /// </remarks>
    public class EventHandlerExecutionOrderPreserver
    {
        public MFNamedValueType NvsType { get; }
        public string NvsNamespace { get; }

        /// <summary>
        /// The default namespace is shared by all applications, and each one's entry is separated
        /// by its own GUID key.
        /// </summary>
        public EventHandlerExecutionOrderPreserver(MFNamedValueType nvsType = (MFNamedValueType)8, string nvsNamespace = "Applications.UninstalledEventHandlerExecutionOrder")
        {
            NvsType = nvsType;
            NvsNamespace = nvsNamespace;
        }

        /// <summary>
        /// A wrapper to class storing the execution order by application guid.
        /// </summary>
        [DataContract]
        protected class AppEventHandlerPriorities
        {
            [DataMember]
            public Guid Guid { get; set; }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public List<EventHandlerPriority> Priorities { get; set; }
        }

        /// <summary>
        /// Describe a priority of a specific event handler.
        /// </summary>
        [DataContract]
        public class EventHandlerPriority
        {
            [DataMember]
            [JsonConverter(typeof(StringEnumConverter))]
            public MFEventHandlerType Type { get; set; }

            /// <summary>
            /// Flags that we found the event handler we are backing up or restoring.
            /// </summary>
            [IgnoreDataMember]
            public bool Found { get; set; }

            /// <summary>
            /// Descriptions of higher priority event handlers.
            /// </summary>
            [DataMember(EmitDefaultValue = false)]
            public List<string> HigherPriority { get; set; }

            /// <summary>
            /// Descriptions of lower priority event handlers.
            /// </summary>
            [DataMember(EmitDefaultValue = false)]
            public List<string> LowerPriority { get; set; }
        }

        /// <summary>
        /// Pairs event handler with its weight (for sorting using LINQ).
        /// </summary>
        protected class SortWeightedHandler
        {
            public EventHandler Handler { get; set; }
            public int Weight { get; set; }
        }

        /// <summary>
        /// Save event handler execution order information to named values.
        /// </summary>
        /// <param name="vault">The local vault instance.</param>
        /// <param name="priorities">Priority information to store.</param>
        /// <param name="appGuid">The application's guid or null to use <see cref="ApplicationDefinition.Guid"/>.</param>
        /// <param name="appName">The application's name or null to use <see cref="ApplicationDefinition.Name"/>.</param>
        /// <remarks>Will override previously saved priorities for the application.</remarks>
        public virtual void StorePriorities(Vault vault, List<EventHandlerPriority> priorities, Guid? appGuid = null, string appName = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (priorities == null)
                throw new ArgumentNullException(nameof(priorities));

            AppEventHandlerPriorities appEhps = new AppEventHandlerPriorities()
            {
                Guid = appGuid ?? ApplicationDefinition.Guid,
                Name = appName ?? ApplicationDefinition.Name,
                Priorities = priorities
            };

            NamedValues nvs = new NamedValues();
            // Each application writes one value keyed by its GUID string, so a later store
            // replaces the earlier one.
            nvs[appEhps.Guid.ToString()] = JsonConvert.SerializeObject(appEhps);
            
            vault.NamedValueStorageOperations.SetNamedValues(NvsType,
                                                             NvsNamespace,
                                                             nvs);
        }

        /// <summary>
        /// Load event handler execution order information from named values.
        /// </summary>
        /// <param name="vault">The local vault instance.</param>
        /// <param name="appGuid">The application's guid or null to use <see cref="ApplicationDefinition.Guid"/>.</param>
        /// <remarks>Note that this function should not be cached and is to be called every time.</remarks>
        public virtual List<EventHandlerPriority> LoadPriorities(Vault vault, Guid? appGuid = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            var nvs = vault.NamedValueStorageOperations.GetNamedValues(NvsType, NvsNamespace);

            var appGuidStr = (appGuid ?? ApplicationDefinition.Guid).ToString();
            // Null means there is nothing stored, which is different from an empty list.
            if (!nvs.Contains(appGuidStr))
                return null; // Probably never installed.
            
            var appEhps = JsonConvert.DeserializeObject<AppEventHandlerPriorities>((string)nvs[appGuidStr]);
            return appEhps.Priorities;
        }

        /// <summary>
        /// Clear all priorities stored by this preserver for the application.
        /// </summary>
        /// <param name="vault">The local vault instance.</param>
        /// <param name="appGuid">The application's guid or null to use <see cref="ApplicationDefinition.Guid"/>.</param>
        /// <remarks>Use in upgrades when ordering data needs to be modified.</remarks>
        public virtual void ClearPriorities(Vault vault, Guid? appGuid = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            var nvsToRemove = new Strings();
            // An index of -1 appends the GUID to the end of the string collection.
            nvsToRemove.Add(-1, (appGuid ?? ApplicationDefinition.Guid).ToString());
            vault.NamedValueStorageOperations.RemoveNamedValues(NvsType,
                                                                NvsNamespace,
                                                                nvsToRemove);
        }

        /// <summary>
        /// Resolves current execution order for event handlers of given prefix.
        /// </summary>
        /// <param name="eventHandlers">The event handlers to resolve priorities from.</param>
        /// <param name="eventHandlerPrefix">Prefix of the event handlers in the application.</param>
        /// <returns>A list of priorities. Event types not included in it have no priority.</returns>
        /// <remarks>Event types where only our event handlers exist are also not included.</remarks>
        public virtual List<EventHandlerPriority> ResolvePriorities(EventHandlers eventHandlers, string eventHandlerPrefix)
        {
            if (eventHandlers == null)
                throw new ArgumentNullException(nameof(eventHandlers));

            if (string.IsNullOrEmpty(eventHandlerPrefix))
                throw new ArgumentNullException(nameof(eventHandlerPrefix));

            var qualifyingPriorityTypes = new Dictionary<MFEventHandlerType, EventHandlerPriority>();

            // Pass 1: Fetch information - collect the handlers placed before and after ours per event type.
            foreach (EventHandler eventHandler in eventHandlers)
            {
                // Two event types are left out of the backup entirely, so their ordering is never
                // stored or restored.
                if (eventHandler.EventType != (MFEventHandlerType)35 &&
                    eventHandler.EventType != (MFEventHandlerType)78)
                {
                    EventHandlerPriority ep;
                    if (!qualifyingPriorityTypes.TryGetValue(eventHandler.EventType, out ep))
                    {
                        ep = new EventHandlerPriority
                        {
                            Type = eventHandler.EventType
                        };

                        qualifyingPriorityTypes[eventHandler.EventType] = ep;
                    }

                    // Handlers seen before our first one count as higher priority and handlers
                    // seen after it as lower; this relies on the collection being enumerated in
                    // execution order.
                    if (eventHandler.Description.StartsWith(eventHandlerPrefix))
                    {
                        // Further handlers that match the prefix set Found again but are never
                        // added to either list.
                        ep.Found = true;
                    }
                    else if (ep.Found)
                    {
                        if (ep.LowerPriority == null)
                            ep.LowerPriority = new List<string>();

                        ep.LowerPriority.Add(eventHandler.Description);
                    }
                    else
                    {
                        if (ep.HigherPriority == null)
                            ep.HigherPriority = new List<string>();

                        ep.HigherPriority.Add(eventHandler.Description);
                    }
                }
            }

            // Pass 2: Generate actual backup (we do not need to backup ordering if the event type has only our event handlers).
            var priorities = new List<EventHandlerPriority>();
            foreach (var ep in qualifyingPriorityTypes.Values)
            {
                // Event types with no handler of ours carry nothing to restore.
                if (!ep.Found)
                    continue;

                // Both lists are null only when our handlers are alone for the event type, because
                // they are created lazily on the first foreign handler.
                if (ep.HigherPriority == null && ep.LowerPriority == null)
                    continue;

                priorities.Add(ep);
            }

            return priorities;
        }

        /// <summary>
        /// Resolves current priorities and saves them.
        /// </summary>
        /// <param name="eventHandlers">The event handler collection to resolve the priorities from.</param>
        /// <param name="eventHandlerPrefix">The prefix for application's event handlers.</param>
        /// <exception cref="ArgumentNullException">Requires <paramref name="vault"/> and <paramref name="eventHandlerPrefix"/>.</exception>
        /// <remarks>Can replace all previous priorities.</remarks>
        public virtual void SaveExecutionOrder(Vault vault, string eventHandlerPrefix, EventHandlers eventHandlers = null, Guid? appGuid = null, string appName = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (string.IsNullOrEmpty(eventHandlerPrefix))
                throw new ArgumentNullException(nameof(eventHandlerPrefix));

            if (eventHandlers == null)
                eventHandlers = vault.ManagementOperations.GetEventHandlers();

            var priorities = ResolvePriorities(eventHandlers, eventHandlerPrefix);
            // When nothing qualifies nothing is written, so any previously stored priorities stay
            // in place.
            if (priorities != null && priorities.Count > 0)
                StorePriorities(vault, priorities, appGuid, appName);
        }

        /// <summary>
        /// Restores execution order from the stored priorities and clears them afterwards.
        /// </summary>
        /// <param name="vault">The vault to use (local).</param>
        /// <param name="eventHandlerPrefix">The prefix which identifies our event handlers.</param>
        /// <param name="sortedEventHandlers">IMPORTANT: Event handlers that were sorted with the desired priority.</param>
        /// <param name="appGuid">The application's guid or null to use <see cref="ApplicationDefinition.Guid"/>.</param>
        public virtual void RestoreExecutionOrder(Vault vault, string eventHandlerPrefix, Dictionary<MFEventHandlerType, List<EventHandler>> sortedEventHandlers, Guid? appGuid = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (string.IsNullOrEmpty(eventHandlerPrefix))
                throw new ArgumentNullException(nameof(eventHandlerPrefix));

            if (sortedEventHandlers == null)
                throw new ArgumentNullException(nameof(sortedEventHandlers));

            // Restore the event handler ordering.
            var priorities = LoadPriorities(vault, appGuid);
            if(priorities != null)
            {
                // The stored priorities are cleared only after the restore succeeds, so if
                // RestoreOrder throws they remain available for another attempt.
                RestoreOrder(priorities, eventHandlerPrefix, sortedEventHandlers);
                ClearPriorities(vault, appGuid);
            }
        }

        /// <summary>
        /// Restore given priorities for our event handlers.
        /// </summary>
        /// <param name="priorities">The priorities to restore.</param>
        /// <param name="eventHandlerPrefix">The prefix which identifies our event handlers.</param>
        /// <param name="eventHandlers">Event handlers sorted by priority, per event type.</param>
        /// <exception cref="ArgumentNullException">See <paramref name="eventHandlers"/> etc.</exception>
        /// <remarks>We assume <paramref name="eventHandlers"/> to be sorted by priority.</remarks>
        public virtual void RestoreOrder(List<EventHandlerPriority> priorities, string eventHandlerPrefix, Dictionary<MFEventHandlerType, List<EventHandler>> eventHandlers)
        {
            if (priorities == null)
                throw new ArgumentNullException(nameof(priorities));

            if (string.IsNullOrEmpty(eventHandlerPrefix))
                throw new ArgumentNullException(nameof(eventHandlerPrefix));

            if (eventHandlers == null)
                throw new ArgumentNullException(nameof(eventHandlers));

            foreach (var ep in priorities)
            {
                List<EventHandler> hs;
                if (eventHandlers.TryGetValue(ep.Type, out hs) &&
                    RestorePriority(ep, eventHandlerPrefix, hs, out var restoredHandlers))
                {
                    // The entry is replaced only when the restore changed the order, so untouched
                    // types keep their original list instance.
                    eventHandlers[ep.Type] = restoredHandlers;
                }
            }
        }

        /// <summary>
        /// Restores execution order in a single event handler in the event type specified in <paramref name="handlerPriority"/>.
        /// </summary>
        /// <param name="handlerPriority">The handler priority to restore.</param>
        /// <param name="eventHandlerPrefix">The prefix that identifies our handlers.</param>
        /// <param name="handlers">Sorted handlers to restore the order in.</param>
        /// <param name="sortedHandlers">Restored, sorted handlers - only when needed and successful restore.</param>
        /// <returns>True if the collection of <paramref name="sortedHandlers"/> is different from <paramref name="handlers"/>.</returns>
        public virtual bool RestorePriority(EventHandlerPriority handlerPriority, string eventHandlerPrefix, List<EventHandler> handlers, out List<EventHandler> sortedHandlers)
        {
            if (handlerPriority == null)
                throw new ArgumentNullException(nameof(handlerPriority));

            // When this method returns false the caller gets the input list back unchanged.
            sortedHandlers = handlers;

            // Create our weighted collection.
            var ohs = new Dictionary<string, SortWeightedHandler>();
            // Zero means no upper bound, since every real weight is at least 10.
            var higherWeight = 0;
            // The default lower bound lies five past the last handler's weight, so with four
            // handlers it is 45, which places our handler last when no lower priority handler is
            // present.
            var lowerWeight = (handlers.Count * 10) + 5;
            SortWeightedHandler ourWh = null;

            for (int i = 0; i < handlers.Count; i++)
            {
                var handler = handlers[i];

                // Weights are spaced by ten so that a bound of weight plus or minus five sits
                // strictly between two neighbours; for example index 2 gets weight 30, and bounds
                // 25 and 35 fall between indexes 1 and 2 and 2 and 3.
                var weight = (i + 1) * 10;
                var wh = new SortWeightedHandler
                {
                    Handler = handler,
                    Weight = weight
                };

                // Add to weighted collection.
                ohs[i.ToString()] = wh;

                // Find our handler and the bounds set by the higher and lower priority handlers.
                if (ourWh == null &&
                    handler.Description.StartsWith(eventHandlerPrefix))
                {
                    ourWh = wh;
                }
                else if (handlerPriority.HigherPriority?.Contains(handler.Description) ?? false)
                {
                    // The last higher priority handler found sets the bound, because the loop runs
                    // in ascending weight and each match overwrites the previous value.
                    higherWeight = weight + 5;
                }
                else if (handlerPriority.LowerPriority?.Contains(handler.Description) ?? false)
                {
                    // Math.Min keeps the earliest lower priority handler as the bound, no matter
                    // how many others follow it.
                    lowerWeight = Math.Min(lowerWeight, weight - 5);
                }
            }

            // No handler of this app for the event type - nothing to restore.
            if (ourWh == null)
                return false; // No change.

            // Verify priority logic - should not happen.
            if (higherWeight > lowerWeight)
                return false; // No handler priority order can be designated.

            // If our priority is already within the bounds, there is no point in changing it.
            if (ourWh.Weight >= higherWeight &&
                ourWh.Weight <= lowerWeight)
                return false; // No change.

            // Our priority is outside of the resolved bounds: place our handler just before the first lower priority handler.
            ourWh.Weight = lowerWeight;

            // Refresh the resulting event handler ordering.
            sortedHandlers = ohs.Values.OrderBy(wh => wh.Weight).Select(wh => wh.Handler).ToList();

            return true;
        }
    }
}
