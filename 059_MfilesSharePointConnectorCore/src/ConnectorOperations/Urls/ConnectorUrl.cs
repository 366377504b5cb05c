/*
 * Represents a path in the connector's own form, which always begins with the __ROOT__ marker for
 * a configured SharePoint root. It converts back to a server-relative SharePoint URL, finds its
 * parent path, and compares values ignoring case.
 */
using System;
using System.Linq;
using Mfiles.SharePoint.Connector.Core.ExtensionMethods;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls
{
    public class ConnectorUrl
    {
        public string Value { get; }

        public bool IsRoot => Value.EqualsCaseInsensitive("__ROOT__");

        public ConnectorUrl(string url)
        {
            Value = url.EnsureNotNull(nameof(url));
            // The marker check ignores case, so __root__/Docs is also accepted.
            if (!url.StartsWith("__ROOT__", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("The url " + url + " is not a connector url.");
            }
        }

        public SharePointUrl ToSharePointUrl(string rootPart)
        {
            // Example: __ROOT__/Docs with root /sites/A/ gives /sites/A//Docs, and collapsing //
            // then yields /sites/A/Docs.
            return new SharePointUrl(Value.ReplaceCaseInsensitive("__ROOT__", rootPart).ReplaceCaseInsensitive("//", "/"));
        }

        public ConnectorUrl GetParent()
        {
            if (IsRoot)
            {
                // The root is its own parent, so walking upward stops here.
                return this;
            }

            // Drops the last segment: __ROOT__/Docs/Sub becomes __ROOT__/Docs, and __ROOT__/Docs
            // becomes __ROOT__.
            var parts = Value.Split('/');
            return new ConnectorUrl(string.Join("/", parts.Take(parts.Length - 1)));
        }


        public override bool Equals(object obj)
        {
            var other = obj as ConnectorUrl;

            return Value.EqualsCaseInsensitive(other?.Value);
        }

        public override int GetHashCode()
        {
            if (Value == null)
            {
                return 0;
            }

            // Ignoring case in the hash keeps it consistent with the case-insensitive Equals.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
        }
    }
}
