/*
 * Static factories for ObjectOperationResult over a list of per-object responses. The failure
 * variant attaches the given exception; the success variant passes null in its place, and that is
 * the only difference between the two results.
 */
using CyviRel.Extensibility.ExternalRepositories;
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    internal class ResultCreator
    {
        public static ObjectOperationResult CreateObjectOperationResultForFailedOperation(List<UpdatedObjectVersionDataResponse> updatedResponse, Exception ex)
        {
            return new ObjectOperationResult(updatedResponse, ex);
        }

        public static ObjectOperationResult CreateObjectOperationResultForSuccessfulOperation(List<UpdatedObjectVersionDataResponse> updatedResponse)
        {
            return new ObjectOperationResult(updatedResponse, null);
        }
    }
}
