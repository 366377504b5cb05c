/*
 * Represents a server-relative SharePoint URL that always starts with a slash, and maps it into
 * connector form relative to a root part. FromAbsoluteUrl cuts an absolute sharepoint.com URL down
 * to its path. ToConnectorUrl rejects URLs outside the root part, then replaces that root with the
 * __ROOT__ marker.
 */
using System;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls
{
    public class SharePointUrl
    {
        public string Value { get; }

        public SharePointUrl(string url)
        {
            Value = url.EnsureNotNull(nameof(url));

            if (!url.StartsWith("/"))
            {
                throw new ArgumentException("The url '" + url + "' is invalid. It must start with a slash ('/')");
            }
        }

        public ConnectorUrl ToConnectorUrl(string rootPart)
        {
            if (!rootPart.StartsWith("/"))
            {
                throw new ArgumentException("The root part '" + rootPart + "' must start with a slash ('/')");
            }

            // check that this url starts with the root part. That way we can verify that this url is supported by the current authentication
            if (!Value.Equals(rootPart, StringComparison.InvariantCultureIgnoreCase))
            {
                // Adding the trailing slash stops /sites/AB from matching the root /sites/A.
                if (!Value.StartsWith(rootPart.EndsWith("/") ? rootPart : rootPart + "/", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new UrlOutOfScopeException(this, rootPart);
                }
            }

            // Reachable only when rootPart is also "/", because any other root would have failed
            // the scope check.
            if (Value == "/")
            {
                return new ConnectorUrl("__ROOT__");
            }

            if (rootPart == "/")
            {
                // With root "/" the whole path is kept, so /Docs becomes __ROOT__/Docs.
                return new ConnectorUrl("__ROOT__" + Value);
            }

            // Examples: root /sites/A/ with /sites/A/Docs gives __ROOT__/Docs; root /sites/A with
            // /sites/A/Docs also gives __ROOT__/Docs; a value equal to the root gives __ROOT__.
            // Only the first occurrence of the root is replaced.
            var marker = rootPart.EndsWith("/") && Value.Length > rootPart.Length ? "__ROOT__/" : "__ROOT__";
            return new ConnectorUrl(Value.ReplaceCaseInsensitive(rootPart, marker, 1));
        }

        public override bool Equals(object obj)
        {
            var other = obj as SharePointUrl;
            return Value.EqualsCaseInsensitive(other?.Value);
        }

        public override int GetHashCode()
        {
            if (Value == null)
            {
                return 0;
            }

            return StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
        }

        public static SharePointUrl FromAbsoluteUrl(string absoluteUrl)
        {
            var url = absoluteUrl.TrimEnd('/');
            var spDomain = ".sharepoint.com";
            var index = url.IndexOf(spDomain, StringComparison.OrdinalIgnoreCase) + spDomain.Length;
            var relative = url.Substring(index);
            if (relative == "")
            {
                relative = "/";
            }

            return new SharePointUrl(relative);
        }
    }
}
