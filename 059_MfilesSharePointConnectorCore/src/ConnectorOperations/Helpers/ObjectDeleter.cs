/*
 * Deletes a single connector file and reports the outcome as an UpdatedObjectVersionDataResponse
 * instead of throwing. DeleteObject resolves the identity to a file through the inherited GetFile.
 * DoTheDeletion then either destroys the file or recycles it, and each path is followed by
 * ExecuteQuery. ConnectorExceptions from either stage become failure responses carrying the
 * identity and error; other exception types are not caught.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    internal class ObjectDeleter : HelperClass, IObjectDeleter
    {
        #region IObjectDeleter Members

        public UpdatedObjectVersionDataResponse DeleteObject(ObjectVersionIdentity identity, bool destroyPermanently)
        {
            IConnectorFile connectorFile;
            try
            {
                connectorFile = GetFile(identity, null);
            }
            catch (ConnectorException ex)
            {
                // When permanent destruction was requested, a file that cannot be found is
                // reported as deleted, so repeating a destroy succeeds. When recycling, a missing
                // file is a failure.
                if (destroyPermanently && ex.ErrorType == ErrorType.FileNotFound)
                {
                    return ResponseCreator.CreateUpdatedObjectDataResponseForSuccessfulDeletion(identity);
                }
                return new UpdatedObjectVersionDataResponse(ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, ex));
            }

            UpdatedObjectVersionDataResponse result;
            try
            {
                result = DoTheDeletion(connectorFile, destroyPermanently);
            }
            catch (ConnectorException ex)
            {
                result = new UpdatedObjectVersionDataResponse(ResponseCreator.CreateUpdatedObjectDataResponseForFailedOperation(identity, ex));
            }
            return result;
        }

        #endregion IObjectDeleter Members

        #region Public And Overriden

        /// <summary>
        /// Returns the hash of a fixed string, so every ObjectDeleter instance has the same hash
        /// code within a process.
        /// </summary>
        public override int GetHashCode()
        {
            return "ObjectDeleter".GetHashCode();
        }

        #endregion Public And Overriden

        #region Private Methods

        private ObjectVersionIdentity DestroyObject(IConnectorFile file)
        {
            file.File.DeleteObject();
            ExecuteQuery();
            return file.ObjectVersionIdentity;
        }

        private UpdatedObjectVersionDataResponse DoTheDeletion(IConnectorFile file, bool destroyPermanently)
        {
            UpdatedObjectVersionDataResponse result;
            // Both branches build the same deleted response from the file's own identity; only the
            // adaptor call differs.
            if (destroyPermanently)
            {
                DestroyObject(file);
                result = ResponseCreator.CreateUpdatedObjectDataResponseForSuccessfulDeletion(file.ObjectVersionIdentity);
            }
            else
            {
                RecycleObject(file);
                result = ResponseCreator.CreateUpdatedObjectDataResponseForSuccessfulDeletion(file.ObjectVersionIdentity);
            }
            return result;
        }

        private ObjectVersionIdentity RecycleObject(IConnectorFile file)
        {
            file.File.SetupUpForRecycling();
            ExecuteQuery();
            return file.ObjectVersionIdentity;
        }
        #endregion Private Methods
    }
}
