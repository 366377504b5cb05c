/*
 * Static factories that build the response objects returned by connector operations, pairing an
 * identity with either data or an ErrorInfo. Every failure factory builds its ErrorInfo the same
 * way from the ConnectorException: its ErrorType, its Message and the exception itself. Success
 * factories pass the data through unchanged. A successful deletion carries
 * UnavailabilityReason.Deleted in place of version data. ObjectDeleter uses the updated-object
 * factories for both successful deletions and failures.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    internal class ResponseCreator
    {
        public static UpdatedObjectVersionDataResponse CreateUpdatedObjectDataResponseForFailedOperation(ObjectVersionIdentity identity, ConnectorException ex)
        {
            // ErrorType is copied from the exception, so a caller can tell cases such as
            // ErrorType.FileNotFound apart without parsing the message.
            var errorInfo = new ErrorInfo(ex.ErrorType, ex.Message, ex);
            return new UpdatedObjectVersionDataResponse(identity, errorInfo);
        }

        /// <summary>
        /// Used for both permanent destruction and recycling; the response does not record which of
        /// the two happened.
        /// </summary>
        public static UpdatedObjectVersionDataResponse CreateUpdatedObjectDataResponseForSuccessfulDeletion(ObjectVersionIdentity identity)
        {
            return new UpdatedObjectVersionDataResponse(identity, UnavailabilityReason.Deleted);
        }

        public static UpdatedObjectVersionDataResponse CreateUpdatedObjectDataResponseForSuccessfulOperation(ObjectVersionIdentity identity, ObjectVersionData objectVersionData)
        {
            return new UpdatedObjectVersionDataResponse(identity, objectVersionData);
        }

        /// <summary>
        /// The ObjectVersionDataResponse variants mirror the updated-object ones but produce the
        /// non-update response type.
        /// </summary>
        public static ObjectVersionDataResponse CreateSuccessfulObjectDataResponse(ObjectVersionIdentity identity, ObjectVersionData objectVersionData)
        {
            return new ObjectVersionDataResponse(identity, objectVersionData);
        }

        public static ObjectVersionDataResponse CreateFailedObjectDataResponse(ObjectVersionIdentity identity, ConnectorException ex)
        {
            var error = new ErrorInfo(ex.ErrorType, ex.Message, ex);
            return new ObjectVersionDataResponse(identity, error);
        }

        public static FolderDataResponse CreateFolderDataForFailedOperation(FolderIdentity folderIdentity, ConnectorException ex)
        {
            var error = new ErrorInfo(ex.ErrorType, ex.Message, ex);
            return new FolderDataResponse(folderIdentity, error);
        }

        public static FolderDataResponse CreateFolderDataForSuccessfulOperation(FolderIdentity folderIdentity, FolderData folderData)
        {
            return new FolderDataResponse(folderIdentity, folderData);
        }

        public static UserDataResponse CreateUserDataForSuccessfulOperation(UserIdentity userIdentity, UserData userData)
        {
            return new UserDataResponse(userIdentity, userData);
        }

        public static UserDataResponse CreateUserDataForFailedOperation(UserIdentity userIdentity, ConnectorException ex)
        {
            var error = new ErrorInfo(ex.ErrorType, ex.Message, ex);
            return new UserDataResponse(userIdentity, error);
        }

        public static UserGroupDataResponse CreateUserGroupDataForSuccessfulOperation(UserGroupIdentity groupIdentity, UserGroupData userGroupData)
        {
            return new UserGroupDataResponse(groupIdentity, userGroupData);
        }

        public static UserGroupDataResponse CreateUserGroupDataForFailedOperation(UserGroupIdentity groupIdentity, ConnectorException ex)
        {
            var error = new ErrorInfo(ex.ErrorType, ex.Message, ex);
            return new UserGroupDataResponse(groupIdentity, error);
        }
    }
}
