/*
 * Emits start and stop trace events through .NET EventSource so that external tracing tools can
 * time individual handlers. Each kind of work has a pair of events: the odd ID is the Start event
 * and carries the activity ID and name. The next even ID is the matching Stop event and adds an
 * error string. A caller is expected to raise the Start event before the work and the Stop event
 * after it, passing the same ActivityID to both so a consumer can pair them. Event 19 stands alone
 * as a single informational event with no pairing.
 */
using System;
using System.Diagnostics.Tracing;

namespace SolviVio
{
    /// <summary>
    /// Listeners find this source by the name given here, so renaming it would leave existing trace
    /// sessions silently receiving nothing.
    /// </summary>
    [EventSource(Name = "SolviVio.Profiler")]
    public class EventTracingForWindowsImpl : EventSource
    {
        /// <summary>
        /// The ID in each Event attribute must equal the first argument passed to WriteEvent in its
        /// method body. The method's parameters must also be forwarded in the same order and with
        /// the same types. If either rule is broken, EventSource reports an error when it builds
        /// its manifest instead of writing the event.
        /// </summary>
        [Event(1, Message = "VAF Event", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeEvent(string ActivityID, String Name)
        {
            // This uses the WriteEvent overload that takes two strings, so both values are
            // recorded as payload fields named after the parameters.
            WriteEvent(1, ActivityID, Name);
        }

        /// <summary>
        /// Stop events repeat the Start event's Message text, so consumers tell the two apart by
        /// opcode and ID rather than by message.
        /// </summary>
        [Event(2, Message = "VAF Event", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterEvent(String ActivityID, String Name, String Error)
        {
            // The Error field is part of the payload even when the work succeeded. The Stop event
            // always has three fields, so a consumer can rely on a fixed schema.
            WriteEvent(2, ActivityID, Name, Error);
        }

        [Event(3, Message = "VAF ExtensionMethod", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeExtensionMethod(String ActivityID, String Name)
        {
            WriteEvent(3, ActivityID, Name);
        }

        [Event(4, Message = "VAF ExtensionMethod", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterExtensionMethod(String ActivityID, String Name, String Error)
        {
            WriteEvent(4, ActivityID, Name, Error);
        }

        /// <summary>
        /// New pairs must follow the same pattern: take the next free odd ID for Start and the even
        /// ID after it for Stop. Reusing an ID would clash with an existing event.
        /// </summary>
        [Event(5, Message = "VAF Property Customized Automatic Numbering", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforePropertyCustomizedAutomaticNumbering(string ActivityID, String Name)
        {
            WriteEvent(5, ActivityID, Name);
        }

        [Event(6, Message = "VAF Property Customized Automatic Numbering", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterPropertyCustomizedAutomaticNumbering(String ActivityID, String Name, String Error)
        {
            WriteEvent(6, ActivityID, Name, Error);
        }

        [Event(7, Message = "VAF Property Custom Value Calculation", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforePropertyCustomValueCalculation(string ActivityID, String Name)
        {
            WriteEvent(7, ActivityID, Name);
        }

        [Event(8, Message = "VAF Property Custom Value Calculation", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterPropertyCustomValueCalculation(String ActivityID, String Name, String Error)
        {
            WriteEvent(8, ActivityID, Name, Error);
        }

        [Event(9, Message = "VAF Property Value Validation", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforePropertyValueValidation(string ActivityID, String Name)
        {
            WriteEvent(9, ActivityID, Name);
        }

        [Event(10, Message = "VAF Property Value Validation", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterPropertyValueValidation(String ActivityID, String Name, String Error)
        {
            WriteEvent(10, ActivityID, Name, Error);
        }

        [Event(11, Message = "VAF State Run Action", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeStateRunAction(string ActivityID, String Name)
        {
            WriteEvent(11, ActivityID, Name);
        }

        [Event(12, Message = "VAF State Run Action", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterStateRunAction(String ActivityID, String Name, String Error)
        {
            WriteEvent(12, ActivityID, Name, Error);
        }

        [Event(13, Message = "VAF Automatic State Transition Conditions", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeAutomaticStateTransitionTrigger(string ActivityID, String Name)
        {
            WriteEvent(13, ActivityID, Name);
        }

        [Event(14, Message = "VAF Automatic State Transition Conditions", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterAutomaticStateTransitionTrigger(String ActivityID, String Name, String Error)
        {
            WriteEvent(14, ActivityID, Name, Error);
        }

        [Event(15, Message = "VAF State Postconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeStatePostConditions(string ActivityID, String Name)
        {
            WriteEvent(15, ActivityID, Name);
        }

        [Event(16, Message = "VAF State Postconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterStatePostConditions(String ActivityID, String Name, String Error)
        {
            WriteEvent(16, ActivityID, Name, Error);
        }

        [Event(17, Message = "VAF State Preconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Start)]
        public void TraceBeforeStatePreConditions(string ActivityID, String Name)
        {
            WriteEvent(17, ActivityID, Name);
        }

        [Event(18, Message = "VAF State Preconditions", Level = EventLevel.Informational, Opcode = EventOpcode.Stop)]
        public void TraceAfterStatePreConditions(String ActivityID, String Name, String Error)
        {
            WriteEvent(18, ActivityID, Name, Error);
        }

        /// <summary>
        /// Opcode Info marks a point-in-time event, so tools do not expect a matching Stop for it.
        /// </summary>
        [Event(19, Message = "VAF Custom Event", Level = EventLevel.Informational, Opcode = EventOpcode.Info)]
        public void TraceCustomEvent(string ActivityID, String Name)
        {
            // Like the Start events, this one writes only the activity ID and name, with no error
            // field.
            WriteEvent(19, ActivityID, Name);
        }
    }
}
