using Microsoft.SharePoint.Client;
using System.Diagnostics.CodeAnalysis;

namespace Mfiles.SharePoint.Connector.Online.ExtensionMethods
{
    public static class ClientObjectExtensions
    {
        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "No need")]
        public static bool IsNullOnServer(this ClientObject clientObject)
        {
            if (clientObject == null)  // Since clientObject was null in the first place, it must be really null also on the server.
            {
                return true;
            }
            else if (clientObject.ServerObjectIsNull == null)
            {
                return false;
            }

            return (bool)clientObject.ServerObjectIsNull;
        }
    }
}
