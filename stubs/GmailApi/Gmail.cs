// Stand-in for the Gmail API client library (Google.Apis.Gmail.v1), which the package feed does not
// serve: the service, its users resource and the profile request the mail-source plug-in calls,
// built on the served client core. Unless the caller gives its own HTTP client factory, requests
// go to the in-memory Gmail service of GoogleAccounts.cs.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1
{
	public class GmailService : BaseClientService
	{
		public GmailService( Initializer initializer ) : base( WithInMemoryService( initializer ) )
		{
			Users = new UsersResource( this );
		}

		private static Initializer WithInMemoryService( Initializer initializer )
		{
			if( initializer.HttpClientFactory == null )
				initializer.HttpClientFactory = new GmailStandIn.InMemoryGmailClientFactory();
			return initializer;
		}

		public override IList<string> Features => new string[ 0 ];

		public override string Name => "gmail";

		public override string BaseUri => BaseUriOverride ?? "https://gmail.googleapis.com/";

		public override string BasePath => "";

		public override string BatchUri => "https://gmail.googleapis.com/batch/gmail/v1";

		public override string BatchPath => "batch/gmail/v1";

		public virtual UsersResource Users { get; }
	}

	public class UsersResource
	{
		private readonly IClientService service;

		public UsersResource( IClientService service )
		{
			this.service = service;
		}

		public virtual GetProfileRequest GetProfile( string userId )
		{
			return new GetProfileRequest( service, userId );
		}

		public class GetProfileRequest : ClientServiceRequest<Data.Profile>
		{
			public GetProfileRequest( IClientService service, string userId ) : base( service )
			{
				UserId = userId;
				InitParameters();
			}

			[RequestParameter( "userId", RequestParameterType.Path )]
			public virtual string UserId { get; private set; }

			public override string MethodName => "getProfile";

			public override string HttpMethod => "GET";

			public override string RestPath => "gmail/v1/users/{userId}/profile";

			protected override void InitParameters()
			{
				base.InitParameters();
				RequestParameters.Add( "userId", new Parameter { Name = "userId", IsRequired = true, ParameterType = "path" } );
			}
		}
	}
}

namespace Google.Apis.Gmail.v1.Data
{
	public class Profile : IDirectResponseSchema
	{
		[JsonProperty( "emailAddress" )]
		public virtual string EmailAddress { get; set; }

		[JsonProperty( "historyId" )]
		public virtual ulong? HistoryId { get; set; }

		[JsonProperty( "messagesTotal" )]
		public virtual int? MessagesTotal { get; set; }

		[JsonProperty( "threadsTotal" )]
		public virtual int? ThreadsTotal { get; set; }

		public virtual string ETag { get; set; }
	}
}
