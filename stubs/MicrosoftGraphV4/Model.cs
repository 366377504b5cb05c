// Stand-in for the version 4 Microsoft Graph client library: the entity types the mail-source
// plug-in uses, serialized with System.Text.Json as the library does.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
	public class Entity
	{
		[JsonPropertyName( "id" )]
		public string Id { get; set; }

		[JsonPropertyName( "@odata.type" )]
		public string ODataType { get; set; }

		[JsonExtensionData]
		public IDictionary<string, object> AdditionalData { get; set; }
	}

	public class Extension : Entity
	{
	}

	public class OpenTypeExtension : Extension
	{
		public OpenTypeExtension()
		{
			ODataType = "microsoft.graph.openTypeExtension";
		}

		[JsonPropertyName( "extensionName" )]
		public string ExtensionName { get; set; }
	}

	public class MailFolder : Entity
	{
		[JsonPropertyName( "displayName" )]
		public string DisplayName { get; set; }

		[JsonPropertyName( "parentFolderId" )]
		public string ParentFolderId { get; set; }

		[JsonPropertyName( "childFolderCount" )]
		public int? ChildFolderCount { get; set; }

		[JsonPropertyName( "totalItemCount" )]
		public int? TotalItemCount { get; set; }
	}

	[JsonConverter( typeof( JsonStringEnumConverter ) )]
	public enum BodyType
	{
		Text,
		Html
	}

	public class ItemBody
	{
		[JsonPropertyName( "contentType" )]
		public BodyType? ContentType { get; set; }

		[JsonPropertyName( "content" )]
		public string Content { get; set; }
	}

	public class EmailAddress
	{
		[JsonPropertyName( "address" )]
		public string Address { get; set; }

		[JsonPropertyName( "name" )]
		public string Name { get; set; }
	}

	public class Recipient
	{
		[JsonPropertyName( "emailAddress" )]
		public EmailAddress EmailAddress { get; set; }
	}

	/// <summary>
	/// Properties not declared here land in AdditionalData, where the library's Message has typed
	/// properties for them.
	/// </summary>
	public class Message : Entity
	{
		[JsonPropertyName( "subject" )]
		public string Subject { get; set; }

		[JsonPropertyName( "body" )]
		public ItemBody Body { get; set; }

		[JsonPropertyName( "sender" )]
		public Recipient Sender { get; set; }

		[JsonPropertyName( "from" )]
		public Recipient From { get; set; }

		[JsonPropertyName( "toRecipients" )]
		public IEnumerable<Recipient> ToRecipients { get; set; }

		[JsonPropertyName( "ccRecipients" )]
		public IEnumerable<Recipient> CcRecipients { get; set; }

		[JsonPropertyName( "bccRecipients" )]
		public IEnumerable<Recipient> BccRecipients { get; set; }

		[JsonPropertyName( "receivedDateTime" )]
		public System.DateTimeOffset? ReceivedDateTime { get; set; }
	}
}
