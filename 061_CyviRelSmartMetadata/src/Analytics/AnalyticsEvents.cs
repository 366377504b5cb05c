/*
 * Holds the fixed analytics event names. They form request/success/failure triples for the
 * classifier, configuration, status and prediction calls, plus single names for dashboard
 * generation, training and showing details. Each is a plain string that can be passed to
 * AnalyticsService.CreateEvent as its event name.
 */
namespace CyviRel.SmartMetadata.Analytics
{
	public static class AnalyticsEvents
	{
		/// <summary>
		/// These are static readonly fields rather than const, so they cannot be used as switch
		/// case labels or attribute arguments.
		/// </summary>
		public static readonly string InvokeClassifierSuccess = "INVOKE-CLASSIFIER-SUCCESS";
		public static readonly string InvokeClassifierRequest = "INVOKE-CLASSIFIER-REQUEST";
		public static readonly string InvokeClassifierFailure = "INVOKE-CLASSIFIER-FAILURE";
		public static readonly string GenerateDashboard = "GENERATE-DASHBOARD";
		public static readonly string TrainNow = "TRAIN-NOW";
		public static readonly string ShowDetails = "SHOW-DETAILS";
		public static readonly string ConfigureRequest = "CONFIGURE-REQUEST";
		public static readonly string ConfigureSuccess = "CONFIGURE-SUCCESS";
		public static readonly string ConfigureFailure = "CONFIGURE-FAILURE";
		public static readonly string GetStatusRequest = "GET-STATUS-REQUEST";
		public static readonly string GetStatusSuccess = "GET-STATUS-SUCCESS";
		public static readonly string GetStatusFailure = "GET-STATUS-FAILURE";
		public static readonly string PredictRequest = "PREDICT-REQUEST";
		public static readonly string PredictSuccess = "PREDICT-SUCCESS";
		public static readonly string PredictFailure = "PREDICT-FAILURE";
	}
}
