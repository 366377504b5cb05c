/*
 * Produces short one-line descriptions of objects for log messages, as used by MetricTracker for
 * input parameters and return values. GetDescription tests the object against a fixed list of
 * repository API types and hands it to the first matching Describe helper; null yields "NULL" and
 * any other type falls back to ToString with line breaks flattened. Each helper casts the object
 * back to the matched type, and several delegate to RequestLogging.DetailsToString for request
 * types.
 */
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging
{
    public static partial class ObjectDescriptions
    {
        /// <summary>
        /// The first matching check wins, so an object that implements IResponse is always
        /// described as a response, even if it also matches a later type.
        /// </summary>
        public static string GetDescription(object objectToDescribe)
        {
            if (objectToDescribe == null)
            {
                // A literal marker, so a null value can be told apart from an empty description.
                return "NULL";
            }

            if (objectToDescribe is IResponse)
            {
                return DescribeIResponse(objectToDescribe);
            }

            if (objectToDescribe is FileContent)
            {
                return DescribeFileContent(objectToDescribe);
            }

            if (objectToDescribe is FolderContents)
            {
                return DescribeFolderContents(objectToDescribe);
            }

            if (objectToDescribe is FolderContentsRequest)
            {
                return DescribeFolderContentsRequest(objectToDescribe);
            }

            if (objectToDescribe is FolderDataRequest)
            {
                return DescribeFolderDataRequest(objectToDescribe);
            }

            if (objectToDescribe is FolderInfo)
            {
                return DescribeFolderInfo(objectToDescribe);
            }

            if (objectToDescribe is Location)
            {
                return DescribeLocation(objectToDescribe);
            }

            if (objectToDescribe is ObjectOperationResult)
            {
                return DescribeObjectOperationResult(objectToDescribe);
            }

            if (objectToDescribe is ObjectVersionDataRequest)
            {
                return DescribeObjectVersionDataRequest(objectToDescribe);
            }
            
            if (objectToDescribe is PropertyValueCollection)
            {
                return DescribeObjectDataProperties(objectToDescribe);
            }
            
            if (objectToDescribe is RepositoryIcon)
            {
                return DescribeRepositoryIcon(objectToDescribe);
            }

            if (objectToDescribe is UserData)
            {
                return DescribeUserData(objectToDescribe);
            }

            if (objectToDescribe is UserDataRequest)
            {
                return DescribeUserDataRequest(objectToDescribe);
            }

            if (objectToDescribe is CrawlerResponse)
            {
                return DescribeCrawlerResponse(objectToDescribe);
            }

            // CR and LF are replaced separately, so "a\r\nb" becomes "a  b" with two spaces,
            // keeping each log entry on one line.
            return objectToDescribe.ToString().Replace("\n", " ").Replace("\r", " ");
        }

        private static string DescribeUserDataRequest(object objectToDescribe)
        {
            // The request formatting itself lives in RequestLogging.DetailsToString.
            return RequestLogging.DetailsToString((UserDataRequest)objectToDescribe);
        }

        private static string DescribeUserData(object objectToDescribe)
        {
            var userData = (UserData)objectToDescribe;
            return "User data for " + userData.Identity.Id;
        }

        private static string DescribeRepositoryIcon(object objectToDescribe)
        {
            // An empty string rather than null when no icon id is set.
            return ((RepositoryIcon)objectToDescribe).IconId ?? "";
        }
        
        private static string DescribeLocation(object objectToDescribe)
        {
           return (((Location)objectToDescribe).Name ?? ""); 
        }
        
        private static string DescribeFolderInfo(object objectToDescribe)
        {
            var folderInfo = (FolderInfo) objectToDescribe;
            return $"Folder info for {folderInfo.Identity}";
        }

        private static string DescribeFileContent(object objectToDescribe)
        {
            var fileContent = (FileContent)objectToDescribe;
            return $"File content for {fileContent.FileVersionIdentity} - Size: {fileContent.Size}";
        }

        private static string DescribeVersionVisibilityCheckResponse(object objectToDescribe)
        {
            var objectOperationResult = (VersionVisibilityCheckResponse)objectToDescribe;

            if (!objectOperationResult.Successful)
            {
                // Error is read only on the failure path.
                return $"{objectOperationResult.RequestedIdentity} is not visible. Error: {objectOperationResult.Error.Message}";
            }

            return $"{objectOperationResult.RequestedIdentity} is visible";
        }

        private static string DescribeObjectOperationResult(object objectToDescribe)
        {
            var operationResults = (ObjectOperationResult) objectToDescribe;
            // Each element of ObjectVersionData is described through DescribeIResponse, so each
            // element must be an IResponse for its cast to succeed; an empty list yields an empty
            // string.
            return string.Join(", ", operationResults.ObjectVersionData.Select(DescribeIResponse));
        }

        private static string DescribeIResponse(object objectToDescribe)
        {
            var result = (IResponse) objectToDescribe;

            if (!result.Successful)
            {
                // Error is read only when Successful is false.
                return $"Operation on {result.RequestedIdentity} was not a success. Error: {result.Error.Message}";
            }

            return $"Operation on {result.RequestedIdentity} was a success";
        }

        private static string DescribeFolderContentsRequest(object objectToDescribe)
        {
            return RequestLogging.DetailsToString((FolderContentsRequest)objectToDescribe);
        }

        private static string DescribeFolderDataRequest(object objectToDescribe)
        {
            return RequestLogging.DetailsToString((FolderDataRequest)objectToDescribe);
        }

        private static string DescribeObjectVersionDataRequest(object objectToDescribe)
        {
            return RequestLogging.DetailsToString((ObjectVersionDataRequest) objectToDescribe);
        }
        private static string DescribeFolderContents(object objectToDescribe)
        {
            var folderContents = (FolderContents) objectToDescribe;
            // Folders and Objects are reported as counts only, not listed.
            return $"Folder with {folderContents.Folders.Count} folders and {folderContents.Objects.Count} files";
        }

        private static string DescribeCrawlerResponse(object objectToDescribe)
        {
            var response = (CrawlerResponse) objectToDescribe;
            
            // Only ids are listed, joined with ", "; empty lists render as "[]".
            var removed = string.Join(", ",response.RemovedObjects.Select(o=>o.Id));
            var modifiedOrAdded = string.Join(", ",response.NewAndModifiedObjects.Select(o=>o.Id));
            
            return $"Removed objects: [{removed}] Added objects: [{modifiedOrAdded}]";
        }
    }
}
