/*
 * Prepares SharePoint client contexts. InsertUserAgentInfo is shaped as a handler for the
 * per-request event and stamps each web request with a user agent built from a fixed prefix and
 * the connector version. StoreBasicSiteAndCurrentUserInfoToClientContext fetches basic site, web
 * and current-user properties in one round trip. The version is read from the version element of
 * an XML manifest resource embedded in the executing assembly.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Mfiles.SharePoint.Connector.Online.HelperClasses
{
    public static class ClientContextBuilderHelper
    {
        public static void InsertUserAgentInfo(object oSender, WebRequestEventArgs webRequestEventArgs)
        {
            // Calls CreateUserAgentInformation for every request, so the embedded resource is read
            // and parsed again each time.
            webRequestEventArgs.WebRequestExecutor.WebRequest.UserAgent = CreateUserAgentInformation();
        }

        public static void StoreBasicSiteAndCurrentUserInfoToClientContext(ClientContext clientContext)
        {
            /* Loading the user's email to ClientContext causes sites to create the user's profile for the entire tenant. 
               For that reason, loading of the user's email is omitted for now. */
            clientContext.Load(clientContext.Site, s => s.Url, s => s.Id);
            clientContext.Load(clientContext.Web.CurrentUser, u => u.LoginName, u => u.IsSiteAdmin);
            clientContext.Load(clientContext.Web, w => w.ServerRelativeUrl, w => w.Title, w => w.Id);
            // The three Load calls only queue retrievals. ExecuteQuery sends them together, after
            // which the listed properties can be read on Site, Web and CurrentUser.
            clientContext.ExecuteQuery();
        }

        public static string CreateUserAgentInformation()
        {
            string connectorVersion = LoadConnectorVersion();

            // Example: a version element holding 1.2.3 gives the fixed prefix followed by /1.2.3.
            return "ISV|Example Software Ltd|ExampleApp" +
                $"/{connectorVersion}";
        }

        private static string LoadConnectorVersion()
        {
            const string appdefName = "Mfiles.SharePoint.Connector.Online.appdef.xml";

            var appdef = new XmlDocument();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(appdefName))
            {
                appdef.Load(s);
            }
            // Only direct children of the root element are searched. Name.ToString() includes any
            // XML namespace in braces, so a namespaced version element would not match, and First
            // throws InvalidOperationException when no version element is found.
            return XElement.Parse(appdef.InnerXml).Elements().
                Where(element => element.Name.ToString().Equals("version")).Select(element => element.Value).First();
        }
    }
}
