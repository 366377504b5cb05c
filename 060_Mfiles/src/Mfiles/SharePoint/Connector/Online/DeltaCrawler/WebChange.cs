/*
 * Describes a change to a web as a whole. Its ObjectIdentifier is just the web id, with no list or
 * item part.
 */
using Microsoft.SharePoint.Client;
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
	public class WebChange : Change
	{
		public override string ObjectIdentifier => WebId.ToString();

		public WebChange(string changeToken, DateTime changeTime, Guid webId, ChangeType changeType)
			: base(changeToken, changeTime, webId, changeType) { }
	}
}
