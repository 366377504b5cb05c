/*
 * Numbers the kinds of logged events in Before/After pairs, starting at one rather than zero.
 */
namespace SolviVio
{
	/// <summary>
	/// Event IDs to use when logging error messages.
	/// </summary>
	internal enum EventId
	{
		/// <summary>
		/// Later members take the next integer in turn, so AfterEvent is 2 and CustomEvent is 19;
		/// inserting a member shifts every value after it.
		/// </summary>
		BeforeEvent = 1,
		AfterEvent,
		BeforeExtensionMethod,
		AfterExtensionMethod,
		BeforePropertyCustomizedAutomaticNumbering,
		AfterPropertyCustomizedAutomaticNumbering,
		BeforePropertyCustomValueCalculation,
		AfterPropertyCustomValueCalculation,
		BeforePropertyValueValidation,
		AfterPropertyValueValidation,
		BeforeStateRunAction,
		AfterStateRunAction, 
		BeforeAutomaticStateTransitionTrigger,
		AfterAutomaticStateTransitionTrigger,
		BeforeStatePostConditions,
		AfterStatePostConditions,
		BeforeStatePreConditions,
		AfterStatePreConditions,
		CustomEvent,
	}
}
