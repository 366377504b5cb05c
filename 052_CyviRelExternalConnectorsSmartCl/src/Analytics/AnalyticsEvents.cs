/*
 * Defines the fixed event-name strings used to tag analytics events for training runs, instance
 * creation and deletion, suggestion handling and classification requests.
 */
namespace CyviRel.ExternalConnectors.SmartClassifier.Analytics
{
	public static class AnalyticsEvents
	{
		/// <summary>
		/// These are static readonly fields, not const, so their values are read at run time and
		/// cannot be used as switch case labels or attribute arguments.
		/// </summary>
		public static readonly string TrainingInitiated = "TRAINING_INITIATED";
		public static readonly string TrainingRequest = "TRAINING_REQUEST";
		public static readonly string TrainingSuccess = "TRAINING_SUCCESS";
		public static readonly string TrainingFailure = "TRAINING_FAILURE";
		public static readonly string TrainingNotEnough = "TRAINING_NOT_ENOUGH";

		public static readonly string InstanceCreated = "INSTANCE_CREATED";

		public static readonly string InstanceDeleted = "INSTANCE_DELETED";
		/// <summary>
		/// The field name and its value differ, so anything recording the event sees
		/// DETAILS_CLICKED.
		/// </summary>
		public static readonly string DetailsLinkClicked = "DETAILS_CLICKED";

		public static readonly string SuggestionIncluded = "SUGGESTION_INCLUDED";
		public static readonly string SuggestionDiscarded = "SUGGESTION_DISCARDED";

		public static readonly string ClassifyRequest = "CLASSIFY_REQUEST";
		public static readonly string ClassifySuccess = "CLASSIFY_SUCCESS";
		public static readonly string ClassifyFailure = "CLASSIFY_FAILURE";
	}
}
