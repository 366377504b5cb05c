/*
 * Routes paired start/stop profiling trace calls to Event Tracing for Windows through one of two
 * sinks. The EventTracingForWindows constructor scans the machine's registered providers for names
 * with a fixed prefix. It picks the one with the highest four-number suffix and opens an
 * EventProvider on its Guid. Each Trace method writes through that provider when a session has
 * enabled it. Otherwise it uses the nested EventSource if that is enabled, so a call reaches at
 * most one sink and does nothing when neither listens. Before and After calls are paired by
 * Start/Stop opcodes and a shared ActivityID argument, and After calls add an Error string.
 */
using System;

namespace SolviVio
{
    using System.Diagnostics.Eventing; // required for EventProvider & EventDescriptor
    using System.Diagnostics.Eventing.Reader;
    using System.Diagnostics.Tracing;  // required for EventLevel & EventOpcode
    using EventLevel = System.Diagnostics.Tracing.EventLevel;
    using EventOpcode = System.Diagnostics.Tracing.EventOpcode;

    /// <summary>
    /// Listeners enable this source by this Name, and EventSource derives its provider Guid from
    /// the name, so renaming it changes which sessions receive these events.
    /// </summary>
    [EventSource(Name = "SolviVio.Profiler")]
    public class EventTracingForWindowsEventSource : EventSource
    {
        /// <summary>
        /// EventSource requires the id passed to WriteEvent to equal the number in this attribute,
        /// so EventId.BeforeEvent must convert to 1; the parameter order and types also become the
        /// event's payload layout in the manifest EventSource builds.
        /// </summary>
        [Event(1, Message = "VAF Event", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeEvent(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforeEvent), ActivityID, Name);
        }

        /// <summary>
        /// Id 2 with opcode Stop closes the pair that id 1 opens; ActivityID, Name and Error are
        /// written as three string payload fields, and Error is recorded as given, empty or not.
        /// </summary>
        [Event(2, Message = "VAF Event", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterEvent(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterEvent), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 3 and 4 form the extension-method pair; as with every pair here, the Start method
        /// takes two strings and the Stop method adds Error as a third.
        /// </summary>
        [Event(3, Message = "VAF ExtensionMethod", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeExtensionMethod(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforeExtensionMethod), ActivityID, Name);
        }

        /// <summary>
        /// The numeric id here must match what EventId.AfterExtensionMethod converts to, or
        /// EventSource reports a mismatch instead of writing the event as declared.
        /// </summary>
        [Event(4, Message = "VAF ExtensionMethod", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterExtensionMethod(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterExtensionMethod), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 5 and 6 bracket the numbering step; the Message text is shared by both halves, and
        /// only the opcode tells Start from Stop.
        /// </summary>
        [Event(5, Message = "VAF Property Customized Automatic Numbering", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforePropertyCustomizedAutomaticNumbering(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforePropertyCustomizedAutomaticNumbering), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 5/6 pair; its third field carries the Error string.
        /// </summary>
        [Event(6, Message = "VAF Property Customized Automatic Numbering", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterPropertyCustomizedAutomaticNumbering(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterPropertyCustomizedAutomaticNumbering), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 7 and 8 bracket the custom value calculation, following the same Start-then-Stop
        /// layout as the other pairs.
        /// </summary>
        [Event(7, Message = "VAF Property Custom Value Calculation", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforePropertyCustomValueCalculation(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforePropertyCustomValueCalculation), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 7/8 pair; payload is ActivityID, Name, Error in that order.
        /// </summary>
        [Event(8, Message = "VAF Property Custom Value Calculation", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterPropertyCustomValueCalculation(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterPropertyCustomValueCalculation), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 9 and 10 bracket the validation step.
        /// </summary>
        [Event(9, Message = "VAF Property Value Validation", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforePropertyValueValidation(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforePropertyValueValidation), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 9/10 pair, with Error as the third payload field.
        /// </summary>
        [Event(10, Message = "VAF Property Value Validation", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterPropertyValueValidation(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterPropertyValueValidation), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 11 and 12 bracket the state run action.
        /// </summary>
        [Event(11, Message = "VAF State Run Action", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeStateRunAction(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforeStateRunAction), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 11/12 pair.
        /// </summary>
        [Event(12, Message = "VAF State Run Action", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterStateRunAction(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterStateRunAction), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 13 and 14 bracket the automatic transition step; the method name says Trigger while
        /// the Message says Conditions, and both refer to this same pair.
        /// </summary>
        [Event(13, Message = "VAF Automatic State Transition Conditions", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeAutomaticStateTransitionTrigger(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforeAutomaticStateTransitionTrigger), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 13/14 pair.
        /// </summary>
        [Event(14, Message = "VAF Automatic State Transition Conditions", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterAutomaticStateTransitionTrigger(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterAutomaticStateTransitionTrigger), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 15 and 16 bracket the postcondition step.
        /// </summary>
        [Event(15, Message = "VAF State Postconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeStatePostConditions(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforeStatePostConditions), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 15/16 pair.
        /// </summary>
        [Event(16, Message = "VAF State Postconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterStatePostConditions(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterStatePostConditions), ActivityID, Name, Error);
        }

        /// <summary>
        /// Ids 17 and 18 bracket the precondition step.
        /// </summary>
        [Event(17, Message = "VAF State Preconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeStatePreConditions(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.BeforeStatePreConditions), ActivityID, Name);
        }

        /// <summary>
        /// Stop half of the 17/18 pair.
        /// </summary>
        [Event(18, Message = "VAF State Preconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterStatePreConditions(string ActivityID, string Name, string Error)
        {
            WriteEvent(Convert.ToInt32(EventId.AfterStatePreConditions), ActivityID, Name, Error);
        }

        /// <summary>
        /// Id 19 is the only event with opcode Info rather than Start or Stop, so it stands alone
        /// without a matching closing event and carries no Error field.
        /// </summary>
        [Event(19, Message = "VAF Custom Event", Level = EventLevel.Informational, Opcode = EventOpcode.Info)]
        public void TraceCustomEvent(string ActivityID, string Name)
        {
            WriteEvent(Convert.ToInt32(EventId.CustomEvent), ActivityID, Name);
        }

    }

    /// <summary>
    /// Each instance does its own provider lookup in the constructor, so creating one costs a scan
    /// of every registered provider name; the provider chosen then stays fixed for the life of the
    /// object.
    /// </summary>
    public class EventTracingForWindows : IExecutionTrace
    {

        /// <summary>
        /// Stays null unless the constructor found a prefixed provider and opened it, which is why
        /// every Trace method tests for null before calling IsEnabled.
        /// </summary>
        private EventProvider eventProvider = null;

        /// <summary>
        /// Created for every instance whether or not a manifest provider is found; it serves as the
        /// fallback sink when eventProvider is null or not enabled.
        /// </summary>
        private EventTracingForWindowsEventSource eventSource = new EventTracingForWindowsEventSource();

        /// <summary>
        /// Provider names must start with this text and end in four integers joined by underscores
        /// for IsMoreRecentVersion to rank them.
        /// </summary>
        private const string SolviVioProviderPrefix = "CyviRel-VAF-Profiler-";

        public EventTracingForWindows()
        {
            // Any exception while listing provider names or loading metadata is swallowed, and
            // eventProvider then stays null, so tracing goes through the EventSource only.
            try
            {
                // Find most recent Provider
                string mostRecentProviderName = null;
                // Find the latest provider
                foreach (var providerName in EventLogSession.GlobalSession.GetProviderNames())
                {
                    // Only prefixed names are ranked; the first match is taken unconditionally,
                    // and a later one replaces it only when IsMoreRecentVersion returns true.
                    if (providerName.StartsWith(SolviVioProviderPrefix))
                    {
                        // For matches with suffixes 2_9_9_9 then 3_1_0_0, the first is kept
                        // because nothing was held yet, and the second replaces it because major 3
                        // exceeds 2; a later duplicate 3_1_0_0 does not replace it, because equal
                        // versions compare as not newer.
                        if (mostRecentProviderName == null || IsMoreRecentVersion(providerName, mostRecentProviderName))
                        {
                            mostRecentProviderName = providerName;
                        }
                    }
                }

                // Found?
                if (mostRecentProviderName != null)
                {
                    // ProviderMetadata loads the registered metadata for the chosen name; only its
                    // Id Guid is used, to open an EventProvider that writes under that provider's
                    // identity.
                    ProviderMetadata providerMetadata = new ProviderMetadata(mostRecentProviderName);
                    // Assigned as the last step of the try, so a throw anywhere earlier leaves the
                    // field null.
                    eventProvider = new EventProvider(providerMetadata.Id);
                }
            }
            catch (System.Exception)
            { }
        }

        // Reference:      CyviRel-VAF-Profiler-26_6_730
        // Candidate may be: CyviRel-VAF-Profiler-28_6_730_2
        private bool IsMoreRecentVersion(string candidate, string reference)
        {
            // The prefix is removed before splitting. For example,
            // "CyviRel-VAF-Profiler-28_6_730_2" becomes the parts "28", "6", "730" and "2".
            string[] candidateVersionParts = candidate.Substring(SolviVioProviderPrefix.Length).Split('_');
            // Both names passed the prefix test in the constructor, so Substring cannot run past
            // the end; a suffix with no underscores yields a single part.
            string[] refererenceVersionParts = reference.Substring(SolviVioProviderPrefix.Length).Split('_');

            // A candidate that does not split into exactly four integers is never newer, so a
            // malformed name can win only by being the first match seen; a suffix of 3_1_0, with
            // three parts, returns false here.
            int candidateMajor = 0, candidateMinor = 0, candidateUpdate = 0, candidateRevision = 0;
            if (candidateVersionParts.Length != 4
             || int.TryParse(candidateVersionParts[0], out candidateMajor) == false
             || int.TryParse(candidateVersionParts[1], out candidateMinor) == false
             || int.TryParse(candidateVersionParts[2], out candidateUpdate) == false
             || int.TryParse(candidateVersionParts[3], out candidateRevision) == false)
            {
                return false;
            }

            int referenceMajor = 0, referenceMinor = 0, referenceUpdate = 0, referenceRevision = 0;
            // A malformed reference loses to any well-formed candidate, so a malformed first match
            // gives way to the first valid name that follows it.
            if (refererenceVersionParts.Length != 4
             || int.TryParse(refererenceVersionParts[0], out referenceMajor) == false
             || int.TryParse(refererenceVersionParts[1], out referenceMinor) == false
             || int.TryParse(refererenceVersionParts[2], out referenceUpdate) == false
             || int.TryParse(refererenceVersionParts[3], out referenceRevision) == false)
            {
                return true;
            }

            // The four checks form a lexicographic order in which a later part only decides when
            // every earlier part is equal.
            if (candidateMajor > referenceMajor)
                return true;

            if (candidateMajor == referenceMajor 
                && candidateMinor > referenceMinor)
                return true;

            if (candidateMajor == referenceMajor 
                && candidateMinor == referenceMinor 
                && candidateUpdate > referenceUpdate)
                return true;

            // For 2_9_9_9 against 2_9_10_0 all four checks fail: update 9 is below 10, and this
            // revision check requires equal updates, so the result is false.
            if (candidateMajor == referenceMajor 
                && candidateMinor == referenceMinor 
                && candidateUpdate == referenceUpdate 
                && candidateRevision > referenceRevision)
                return true;

            // Reached for equal versions or an older candidate, so on ties the name seen first is
            // kept.
            return false;
        }

        /// <summary>
        /// The manifest provider takes precedence; the EventSource is consulted only when that
        /// provider is absent or no session has enabled it, so a call never writes to both.
        /// </summary>
        public void TraceBeforeEvent(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Descriptor fields are, in order, id, version 0, channel 0, level Informational
                // (4), opcode Start (1), task 0 and keyword mask 1; consumers decode the record by
                // these values against the provider's registered manifest.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforeEvent),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                // ActivityID and Name become the payload in argument order.
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                // Also reached when eventProvider exists but is not enabled, so a session that
                // enables only the EventSource name still receives this event.
                eventSource.TraceBeforeEvent(ActivityID, Name);
            }
        }

        /// <summary>
        /// Mirrors TraceBeforeEvent with opcode Stop (2) and a third payload field, Error.
        /// </summary>
        public void TraceAfterEvent(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Identical to the Start descriptor except for the id and opcode Stop, which
                // convert to byte 2.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterEvent),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                // Fallback writes through the EventSource, whose id for this event is fixed by its
                // Event attribute.
                eventSource.TraceAfterEvent(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Same routing as TraceBeforeEvent, using the BeforeExtensionMethod id.
        /// </summary>
        public void TraceBeforeExtensionMethod(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Only the id differs from the Start descriptor in TraceBeforeEvent; level,
                // opcode, task and keyword mask are identical.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforeExtensionMethod),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforeExtensionMethod(ActivityID, Name);
            }
        }

        /// <summary>
        /// Closes the extension-method pair with opcode Stop and the Error field.
        /// </summary>
        public void TraceAfterExtensionMethod(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterExtensionMethod),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                // Payload order is ActivityID, Name, Error, matching the EventSource fallback.
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterExtensionMethod(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Same two-sink routing for the numbering step's Start event.
        /// </summary>
        public void TraceBeforePropertyCustomizedAutomaticNumbering(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // The id comes from EventId; all other descriptor values match every other Start
                // event here.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforePropertyCustomizedAutomaticNumbering),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforePropertyCustomizedAutomaticNumbering(ActivityID, Name);
            }
        }

        /// <summary>
        /// Closing half of the numbering pair.
        /// </summary>
        public void TraceAfterPropertyCustomizedAutomaticNumbering(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Opcode Stop (2) marks this as the end of the pair begun with the same
                // ActivityID.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterPropertyCustomizedAutomaticNumbering),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterPropertyCustomizedAutomaticNumbering(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Start event for the custom value calculation, routed as in TraceBeforeEvent.
        /// </summary>
        public void TraceBeforePropertyCustomValueCalculation(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // The id is converted from EventId, the same value the EventSource path uses for
                // this event.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforePropertyCustomValueCalculation),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforePropertyCustomValueCalculation(ActivityID, Name);
            }
        }


        /// <summary>
        /// Stop event for the calculation, carrying Error.
        /// </summary>
        public void TraceAfterPropertyCustomValueCalculation(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Keyword mask 1 is the same for every descriptor in this class, so a session
                // cannot filter these events apart by keyword.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterPropertyCustomValueCalculation),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterPropertyCustomValueCalculation(ActivityID, Name, Error);
            }
        }


        /// <summary>
        /// Start event for validation.
        /// </summary>
        public void TraceBeforePropertyValueValidation(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Level Informational (4): a session enabled at a lower level such as Warning (3)
                // does not receive this event.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforePropertyValueValidation),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforePropertyValueValidation(ActivityID, Name);
            }
        }

        /// <summary>
        /// Stop event for validation, with Error.
        /// </summary>
        public void TraceAfterPropertyValueValidation(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // The Stop descriptor differs from its Start counterpart only in id and opcode.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterPropertyValueValidation),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterPropertyValueValidation(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Start event for the state run action.
        /// </summary>
        public void TraceBeforeStateRunAction(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Task 0 and version 0, as in every descriptor here.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforeStateRunAction),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforeStateRunAction(ActivityID, Name);
            }
        }

        /// <summary>
        /// Stop event for the state run action.
        /// </summary>
        public void TraceAfterStateRunAction(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Opcode Stop converts to byte 2.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterStateRunAction),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterStateRunAction(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Start event for the automatic transition step.
        /// </summary>
        public void TraceBeforeAutomaticStateTransitionTrigger(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // The descriptor mirrors the EventSource attribute for id 13: Informational level,
                // Start opcode.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforeAutomaticStateTransitionTrigger),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforeAutomaticStateTransitionTrigger(ActivityID, Name);
            }
        }

        /// <summary>
        /// Stop event for the automatic transition step.
        /// </summary>
        public void TraceAfterAutomaticStateTransitionTrigger(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // The id comes from EventId.AfterAutomaticStateTransitionTrigger, the same value
                // the EventSource fallback passes to WriteEvent.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterAutomaticStateTransitionTrigger),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterAutomaticStateTransitionTrigger(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Start event for the postcondition step.
        /// </summary>
        public void TraceBeforeStatePostConditions(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Only the id distinguishes this descriptor from the other Start events.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforeStatePostConditions),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforeStatePostConditions(ActivityID, Name);
            }
        }

        /// <summary>
        /// Stop event for the postcondition step.
        /// </summary>
        public void TraceAfterStatePostConditions(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Error travels as the third payload string.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterStatePostConditions),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterStatePostConditions(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Start event for the precondition step.
        /// </summary>
        public void TraceBeforeStatePreConditions(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Same layout as the other Start descriptors.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.BeforeStatePreConditions),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Start),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceBeforeStatePreConditions(ActivityID, Name);
            }
        }

        /// <summary>
        /// Stop event for the precondition step.
        /// </summary>
        public void TraceAfterStatePreConditions(string ActivityID, string Name, string Error)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // This descriptor and the precondition Start event above are told apart in the
                // trace only by id and opcode.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.AfterStatePreConditions),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Stop),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name, Error);
            }
            else if (eventSource.IsEnabled())
            {
                eventSource.TraceAfterStatePreConditions(ActivityID, Name, Error);
            }
        }

        /// <summary>
        /// Writes a standalone event with opcode Info (0), so no matching Stop event follows and
        /// there is no Error field.
        /// </summary>
        public void TraceCustomEvent(string ActivityID, string Name)
        {
            if (eventProvider != null && eventProvider.IsEnabled())
            {
                // Opcode Info converts to byte 0; the other fields match the Start and Stop
                // descriptors.
                EventDescriptor ed = new EventDescriptor(
                              Convert.ToInt32(EventId.CustomEvent),
                              Convert.ToByte(0),
                              Convert.ToByte(0),
                              Convert.ToByte(EventLevel.Informational),
                              Convert.ToByte(EventOpcode.Info),
                              0,
                              1);
                eventProvider.WriteEvent(ref ed, ActivityID, Name);
            }
            else if (eventSource.IsEnabled())
            {
                // Fallback path, taken as in every other method only when the manifest provider is
                // missing or not enabled.
                eventSource.TraceCustomEvent(ActivityID, Name);
            }
        }
    }
}
