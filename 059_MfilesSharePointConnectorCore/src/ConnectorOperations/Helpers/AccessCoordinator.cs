/*
 * Performs check-out, check-in and undo-check-out of a SharePoint file for an external repository
 * request, and returns an updated object-version response. Each operation first fetches the file
 * through the GetFile delegate inherited from HelperClass and queues the change on the file
 * adaptor. ExecuteSharePointQuery then runs the ExecuteQuery delegate and fetches the file again,
 * so the response carries the new version data. Check-in and undo first pass through
 * MakeReadyForCheckingFileBackIn, which requires that the calling user holds the check-out. Most
 * caught failures come back as failed-operation responses rather than exceptions. Both delegates
 * must be set before any method here runs, because they are invoked without a null check.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;


namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
	internal class AccessCoordinator: HelperClass, IAccessCoordinator
	{
		public CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse CheckFileIn(CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity, string currentUser)
		{
			CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse response;
			// A non-null response means the fetch failed or a precondition did not hold. If the
			// fetch failed, file is null, so returning here first keeps the check-in below from
			// running on it.
			IFileAdaptor file = MakeReadyForCheckingFileBackIn(identity, currentUser, out response);
			if (response != null)
            {
				return response;
            }

			// Checks in as a minor version. ExecuteSharePointQuery then runs the query delegate
			// and re-reads the file.
			file.CheckIn("", CheckinType.MinorCheckIn);
			response = ExecuteSharePointQuery(identity);

			return response;
		}

		public CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse CheckFileOut(CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity)
		{
			IConnectorFile connectorFile;
			try
			{
				connectorFile = GetFile.Invoke(identity, null);
			}
			catch (CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException e)
			{
				return ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, e);
			}
			// CheckOut is called with no check of the current lock state. A ConnectorException
			// from running the query comes back as a failed response.
			connectorFile.File.CheckOut();
			return ExecuteSharePointQuery(identity);
		}

        /// <summary>
        /// Every instance returns the same hash, taken from the type name, so all instances fall
        /// into one bucket of HelperContainer's HashSet.
        /// </summary>
        public override int GetHashCode()
        {
			return nameof(AccessCoordinator).GetHashCode();
        }

        public CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse UndoFileCheckOut(CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity, string currentUser)
		{
			CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse response;
			IFileAdaptor file = MakeReadyForCheckingFileBackIn(identity, currentUser, out response);
			if (response != null)
			{
				return response;
			}

			file.UndoCheckOut();
			response = ExecuteSharePointQuery(identity);

			return response;
		}

		/// <summary>
		/// Unlike the other operations, this one does not catch a ConnectorException from fetching
		/// the file, so it reaches the caller.
		/// </summary>
		public bool VerifyCheckOut(CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity)
		{
			var connectorFile = GetFile.Invoke(identity, null);
			return connectorFile.File.IsCheckedOut;
		}

		/// <summary>
		/// Runs the pending request, then fetches the file again so the success response holds
		/// version data read after the change. Only the query execution is guarded; an exception
		/// from the second fetch propagates.
		/// </summary>
		private CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse ExecuteSharePointQuery(CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity)
		{
			CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse response;
			IConnectorFile connectorFile;

			try
			{
				ExecuteQuery.Invoke();
			}
			catch (CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException e)
			{
				return ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, e);
			}

			connectorFile = GetFile.Invoke(identity, null);
			response = ResponseCreator.CreateUpdatedObjectDataResponseForSuccessfulOperation(identity, connectorFile.ObjectVersionData);

			return response;
		}

		private IFileAdaptor MakeReadyForCheckingFileBackIn(CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity, string currentUser, out CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse response)
        {
			IConnectorFile connectorFile;
			try
			{
				connectorFile = GetFile.Invoke(identity, null);
			}
			catch (CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException e)
			{
				response = ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, e);
				return null;
			}

			var file = connectorFile.File;
			// When the file is not checked out, response already holds the failure. The file is
			// returned as is, and callers stop because response is non-null.
			if (!MakeSureFileIsCheckedOut(file, identity, out response))
            {
				return file;
            }
			string checkedOutBy = file.CheckedOutByUser.LoginName;
			// The boolean result is not needed here. A mismatch leaves a failure in response, a
			// match leaves it null, and callers branch on that.
			MakeSureFileIsCheckedOutByCurrentUser(currentUser, checkedOutBy, identity, out response);
			return file;
		}

		private bool MakeSureFileIsCheckedOut(
			IFileAdaptor fileAdaptor,
			CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity,
			out CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse response)
		{
			bool isSafeToProceed = true;
			response = null;

			if (!fileAdaptor.IsCheckedOut)
			{
				var e = 
					new CyviRel.Extensibility.ExternalRepositories.Exceptions.ConnectorException(CyviRel.Extensibility.ExternalRepositories.ErrorType.InternalError, "File is not checked out");
				response = ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, e);
				isSafeToProceed = false;
			}

			return isSafeToProceed;
		}

		private bool MakeSureFileIsCheckedOutByCurrentUser(string currentUser, string checkedOutBy, CyviRel.Extensibility.ExternalRepositories.ObjectVersionIdentity identity, out CyviRel.Extensibility.ExternalRepositories.UpdatedObjectVersionDataResponse response)
		{
			bool isSafeToProceed = true;
			response = null;

			// String != is an ordinal, case-sensitive comparison, so login names that differ only
			// in letter case count as different users and are rejected.
			if (currentUser != checkedOutBy)
			{
				var e = 
					new CyviRel.Extensibility.ExternalRepositories.Exceptions.AlreadyLockedException("File is checked out by " + checkedOutBy);
				response = ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, e);
				isSafeToProceed = false;
			}

			return isSafeToProceed;
		}
	}
}
