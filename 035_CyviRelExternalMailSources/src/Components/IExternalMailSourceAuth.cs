using CyviRel.ExternalMailSources.Types;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// The .NET sign-in interface; the mailSource is passed by ref so token cache and status
	/// updates made during sign-in reach the caller.
	/// </summary>
	public interface IExternalMailSourceAuth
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
		/// <param name="mailSource">
		/// MailSource object with login details as well as authentication 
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
		string AuthenticateInterActive(ref MailSource mailSource);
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
		/// <param name="mailSource">
		/// MailSource object with login details as well as authentication 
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
		string AuthenticateSilent(ref MailSource mailSource);
	}

	/// <summary>
	/// Creates the sign-in handler for one MailSource; which implementation is chosen depends on
	/// that MailSource.
	/// </summary>
	public interface IExternalMailSourceAuthFactory
	{
		IExternalMailSourceAuth CreateMailSourceAuth(MailSource mailSource);
	}
}
