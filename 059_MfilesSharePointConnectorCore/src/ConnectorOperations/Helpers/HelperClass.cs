/*
 * Base for helpers that reach SharePoint only through two injected delegates. GetFile fetches a
 * connector file for an object-version identity and an optional request, and ExecuteQuery runs
 * pending work. Both stay null until the matching setter is called, so setup must come before any
 * use.
 */
using System;


namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    internal abstract class HelperClass : IHelperClass
    {
		protected Action ExecuteQuery;
		protected Func<CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity, CyviRel.Extensibility.ExternalRepositories.ObjectVersionDataRequest, IConnectorFile> GetFile;

		/// <summary>
		/// The abstract override makes every helper define its own hash code, which the set in
		/// HelperContainer uses.
		/// </summary>
		public abstract override int GetHashCode();

		public void SetFileCollectionMethod(Func<CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity, CyviRel.Extensibility.ExternalRepositories.ObjectVersionDataRequest, IConnectorFile> fileCollectionMethod)
        {
			GetFile = fileCollectionMethod;
        }

		public void SetQueryExecutionMethod(Action queryExecutionMethod)
        {
			ExecuteQuery = queryExecutionMethod;
        }
    }
}
