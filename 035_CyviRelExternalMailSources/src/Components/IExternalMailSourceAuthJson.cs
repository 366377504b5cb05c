using System;
using System.Runtime.InteropServices;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// The COM counterpart of the factory, taking the MailSource as JSON because COM cannot pass
	/// the .NET class directly.
	/// </summary>
	[ComVisible(true)]
	[Guid("19D42463-61EC-52EA-B82B-D560DBED52DB")]
	public interface IExternalMailSourceAuthFactoryJson
	{
		/// <summary>
		/// The JSON must deserialize into a MailSource; fields left out keep their defaults.
		/// </summary>
		IExternalMailSourceAuthJson CreateMailSourceAuth(String mailSourceAsJson);
	}

	/// <summary>
	/// The COM sign-in interface; both methods pass the JSON by ref so the updated MailSource, with
	/// new tokens, is written back to the caller.
	/// </summary>
	[ComVisible(true)]
	[Guid("83219033-AEC5-5C6B-8C55-BAEAD061CE79")]
	public interface IExternalMailSourceAuthJson
	{
		/// <summary>
		/// Authenticates MailSource interactively with user login
		/// </summary>
		/// <returns>
		/// Authentication result as json in following format.
		/// 
		/// {
		///		"Succeeded": true,
		///		"Error": "",
		///		"Message": ""
		///	}
		///	</returns>
		/// 
		/// <param name="mailSourceAsJson">
		/// Json serialized MailSource object with login details as well as authentication 
		/// method and secrets for Oauth2.
		/// 
		/// {
		///		"Name":"Outlook_login",				-- Name of the MailSource
		///		"Description":"",
		///		"Server":"mailserver.example",		-- Mail source server
		///		"Port":0,							-- Mail source server port to be use
		///		"Protocol":3,
		///		"UserName":"user@tenant.example", -- User name of the mailbox to open.
		///		"Password":"<password>",			-- Password when basic authentication is used
		///		"OutputPath":"",
		///		"ImpersonationType":0,
		///		"ImpersonateUsername":"",
		///		"ImpersonatePassword":"",
		///		"WorkflowId":0,
		///		"DownloadOnlyOnce":true,
		///		"DeleteMessages":false,
		///		"MaxMessagesCount":0,
		///		"Mailbox":"",						-- Can be used to open alternative mailbox with Oauth2, uses "old" way from version 4.3.
		///		"Tag":"",
		///		"AuthenticationType":2,				-- Selects Oauth2 authentication or basic authentication. This has to be "Oauth2" to be 
		///											   able to run this function.
		///		"Oauth2":{
		///			"OAuth2Service":1,				-- Currently does not have any meaning, the MailSource type defines which Oauth2 implementation to use.
		///			"ClientId":"<client-id>",
		///			"Secret":"<client-secret>",
		///			"AppPassword":"",				-- Not really used anymore. Can be used if app password is obtained in other way.
		///			"Status":0,						-- Indicates Oauth2 authentication success/fail. 0 = unknown, 1 = error, 2 = authenticated, 3 = expired
		///			"Code":"",						-- Not used, but could be used to store e.g. authorization code gained on a headless machine with another system.
		///			"StoreSecretsInVault":false,	-- Whether to store the Oauth2 app secret in the vault or not.
		///			"TokenCache":""					-- Oauth2 tokens saved as json.
		///		},
		///		"Dummy":0
		///	}
		///	</param>
		String AuthenticateInterActive(ref String mailSourceAsJson);
		/// <summary>
		/// Authenticates MailSource non-interactively with cached tokens. Tokens are received by calling AuthenticateInteractive.
		/// </summary>
		/// <returns>
		/// Authentication result as json in following format.
		/// 
		/// {
		///		"Succeeded": true,
		///		"Error": "",
		///		"Message": ""
		///	}
		///	</returns>
		/// 
		/// <param name="mailSourceAsJson">
		/// Json serialized MailSource object with login details as well as authentication 
		/// method and secrets for Oauth2.
		/// 
		/// {
		///		"Name":"Outlook_login",				-- Name of the MailSource
		///		"Description":"",
		///		"Server":"mailserver.example",		-- Mail source server
		///		"Port":0,							-- Mail source server port to be use
		///		"Protocol":3,
		///		"UserName":"user@tenant.example", -- User name of the mailbox to open.
		///		"Password":"<password>",			-- Password when basic authentication is used
		///		"OutputPath":"",
		///		"ImpersonationType":0,
		///		"ImpersonateUsername":"",
		///		"ImpersonatePassword":"",
		///		"WorkflowId":0,
		///		"DownloadOnlyOnce":true,
		///		"DeleteMessages":false,
		///		"MaxMessagesCount":0,
		///		"Mailbox":"",						-- Can be used to open alternative mailbox with Oauth2, uses "old" way from version 4.3.
		///		"Tag":"",
		///		"AuthenticationType":2,				-- Selects Oauth2 authentication or basic authentication. This has to be "Oauth2" to be 
		///											   able to run this function.
		///		"Oauth2":{
		///			"OAuth2Service":1,				-- Currently does not have any meaning, the MailSource type defines which Oauth2 implementation to use.
		///			"ClientId":"<client-id>",
		///			"Secret":"<client-secret>",
		///			"AppPassword":"",				-- Not really used anymore. Can be used if app password is obtained in other way.
		///			"Status":0,						-- Indicates Oauth2 authentication success/fail. 0 = unknown, 1 = error, 2 = authenticated, 3 = expired
		///			"Code":"",						-- Not used, but could be used to store e.g. authorization code gained from a headless machine with another system.
		///			"StoreSecretsInVault":false,	-- Whether to store the Oauth2 app secret in the vault or not.
		///			"TokenCache":""					-- Oauth2 tokens saved as json.
		///		},
		///		"Dummy":0
		///	}
		///	</param>
		String AuthenticateSilent(ref String mailSourceAsJson);

		/// <summary>
		/// Supplies the shared timeouts and server overrides; the struct is passed by value, so
		/// changes made here are not seen by the caller.
		/// </summary>
		void Init(ExternalMailSourcesCommonConf configuration);
	}
}
