using MFilesAPI;
using System;

namespace SolviVio.Common
{
	/// <summary>
	/// The concrete EventHandlerAttribute type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class EventHandlerAttribute
		: ScriptAttributeBase
		, IEventHandlerAttribute
	{
		/// <summary>
		/// Which M-Files event type the handler applies to.
		/// </summary>
		public MFEventHandlerType EventType { get; set; }

		/// <summary>
		/// Event filter options.
		/// </summary>
		public MFEventFilterOptions FilterOptions { get; set; }

		/// <summary>
		/// Checks if the event handler attribute matches the current environment.
		/// </summary>
		/// <param name="context">The context to use in the check.</param>
		/// <returns>True if the context matches the attribute.</returns>
		public bool MatchesEnvironment(IEventHandlerEnvironment context)
		{
			// Match to our event type, but quit prior to other checks if already doesn't match.
			if (context.EventType != this.EventType && context.EventType != MFEventHandlerType.MFEventHandlerAnyEvent)
				return false;

			// Resolve the expected object type and class.
			this.objectTypeIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjType));
			// Both identifiers are resolved before any checks, even when one of them is empty.
			this.classIdentifier.Resolve(context.Vault, typeof(MFilesAPI.ObjectClass));

			// Check that the object-type matches our expectation, if we expect one.
			if (this.objectTypeIdentifier.Empty == false)
			{
				// Object event?
				if (context.IsObjectEvent == false)
					return false;

				// Equal to the object type?
				if (this.objectTypeIdentifier.ID == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentOrDocumentCollection)
				{
					// This identifier matches both documents and document collections.
					if (context.ObjVer.Type != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument
						&& context.ObjVer.Type != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
					{
						// The document-or-document-collection identifier matches only documents
						// and document collections here, not every object type.
						return false;
					}
				}
				else if (context.ObjVer.Type != this.objectTypeIdentifier.ID)
				{
					return false;
				}
			}

			// The class and filter checks are skipped for these two event types.
			if (this.EventType != MFEventHandlerType.MFEventHandlerCreatingFolderObject &&
				this.EventType != MFEventHandlerType.MFEventHandlerCreatingNewObjectFinalize)
			{
				// Check that the class matches our expectation, if we expect one.
				if (this.classIdentifier.Empty == false)
				{
					// Object event?
					if (context.IsObjectEvent == false || context.GetObjectClass() != this.classIdentifier.ID)
						return false;
				}

				// Filtering out templates?
				if (this.FilterOptions.HasFlag(MFEventFilterOptions.IgnoreTemplates)
					&& context.IsObjectEvent
					&& context.IsTemplateObject)
				{
					// All four filters apply only to object events. Non-object events pass them.
					return false;
				}

				// Filtering out records?
				if (this.FilterOptions.HasFlag(MFEventFilterOptions.IgnoreRecords)
					&& context.IsObjectEvent
					&& context.IsRecordObject)
				{
					return false;
				}

				// Filtering to just templates?
				if (this.FilterOptions.HasFlag(MFEventFilterOptions.Template)
					&& context.IsObjectEvent
					&& !context.IsTemplateObject)
				{
					// Setting both Template and IgnoreTemplates rejects every object event.
					return false;
				}

				// Filtering to just records?
				if (this.FilterOptions.HasFlag(MFEventFilterOptions.Record)
					&& context.IsObjectEvent
					&& !context.IsRecordObject)
				{
					return false;
				}
			}

			// The attribute matches the event environment.
			return true;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="eventType">Which M-Files event type the handler applies to.</param>
		public EventHandlerAttribute(MFEventHandlerType eventType)
		{
			// Object type and class start as empty identifiers, so they match anything until set.
			// With no filter options, no event is excluded.
			this.EventType = eventType;
			this.ObjectType = null;
			this.Class = null;
			this.FilterOptions = MFEventFilterOptions.None;
			this.Priority = 0;
		}
	}
}
