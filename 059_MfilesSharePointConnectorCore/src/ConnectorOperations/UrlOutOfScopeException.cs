using System;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
	/// <summary>
	/// The exception is thrown when a client tries to do something with a URL that is outside
	/// the connectors scope i.e. outside the defined root URL.
	/// </summary>
	public class UrlOutOfScopeException : ArgumentException
	{
		/// <summary>
		/// {0} is the rejected URL and {1} is the configured root the URL must fall under.
		/// </summary>
		private const string MessageTemplate = "The url {0} is out of scope for the connector. It must be a descendant of {1}";
		public UrlOutOfScopeException(SharePointUrl url, string rootPart)
			: base(string.Format(MessageTemplate, url.Value, rootPart))
		{ }
	}
}
