/*
 * Names of the analytics events the knowledge graph reports, each a fixed upper-case hyphenated
 * string handed to AnalyticsService.CreateEvent. Most actions come as a request/success/failure
 * triple: batch indexing, object deletion (which adds a not-found case) and the key vault
 * configure and verify steps. Other events mark idle enter and leave, preprocessing, completed
 * deletes, index start, pause and resume, and unauthenticated access. The values are static
 * readonly fields, not const, so callers read them at run time and do not bake them in at compile
 * time.
 */
namespace CyviRel.KnowledgeGraph.Analytics
{
	public static class AnalyticsEvents
	{
		public static readonly string LeaveIdle = "LEAVE-IDLE";
		public static readonly string EnterIdle = "ENTER-IDLE";
		public static readonly string ObjectsPreprocessing = "OBJECTS-PREPROCESSING";
		public static readonly string DeleteCompleted = "DELETE-COMPLETED";
		public static readonly string BatchIndexRequest = "BATCH-INDEX-REQUEST";
		public static readonly string BatchIndexSuccess = "BATCH-INDEX-SUCCESS";
		public static readonly string BatchIndexFailure = "BATCH-INDEX-FAILURE";
		public static readonly string UnauthenticatedAccess = "UNAUTHENTICATED-ACCESS";
		public static readonly string DeleteObjectRequest = "DELETE-OBJECT-REQUEST";
		public static readonly string DeleteObjectSuccess = "DELETE-OBJECT-SUCCESS";
		public static readonly string DeleteObjectFailure = "DELETE-OBJECT-FAILURE";
		public static readonly string DeleteObjectNotFound = "DELETE-OBJECT-NOT-FOUND";
		public static readonly string IndexResume = "INDEX-RESUME";
		public static readonly string IndexStart = "INDEX-START";
		public static readonly string IndexPause = "INDEX-PAUSE";
		public static readonly string KeyVaultConfigureRequest = "KEYVAULT-CONFIGURE-REQUEST";
		public static readonly string KeyVaultConfigureSuccess = "KEYVAULT-CONFIGURE-SUCCESS";
		public static readonly string KeyVaultConfigureFailure = "KEYVAULT-CONFIGURE-FAILURE";
		public static readonly string KeyVaultVerifyRequest = "KEYVAULT-VERIFY-REQUEST";
		public static readonly string KeyVaultVerifySuccess = "KEYVAULT-VERIFY-SUCCESS";
		public static readonly string KeyVaultVerifyFailure = "KEYVAULT-VERIFY-FAILURE";
	}
}
