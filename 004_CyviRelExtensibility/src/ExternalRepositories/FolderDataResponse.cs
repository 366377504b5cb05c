/*
 * Response for one requested folder that holds either FolderData or an error. The error
 * constructor rejects a null error, while the data constructor accepts null data.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FolderDataResponse : Response<FolderIdentity, FolderData>
    {
        public FolderDataResponse( FolderIdentity requestedIdentity, ErrorInfo error )
            : base( requestedIdentity, error )
        {
        }

        public FolderDataResponse( FolderIdentity requestedIdentity, FolderData responseData )
            : base( requestedIdentity, responseData )
        {
        }
    }
}
