/*
 * Picks the authenticator class for a mail source from its AuthType and, for OAuth2, from its
 * Oauth2Type: basic, Microsoft or Google. The JSON entry point deserializes the source with
 * Newtonsoft.Json and then reuses the object-based choice, so both paths accept and reject the
 * same combinations.
 */
using System;
using System.Runtime.InteropServices;
using CyviRel.ExternalMailSources.Types;
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Components
{
	[Guid("CC4BB085-FF66-5ED7-90AD-9A93E870BABC")]
	[ComVisible(true)]

	/// <summary>
	/// Factory for mail source authorizations.
	/// </summary>
	public class ExternalMailSourceAuthFactory : IExternalMailSourceAuthFactory, IExternalMailSourceAuthFactoryJson
	{
		#region Implementation of IExternalMailSourceAuthFactory interface
		
		/// <inheritdoc/>
		IExternalMailSourceAuth IExternalMailSourceAuthFactory.CreateMailSourceAuth(MailSource mailSource)
		{
			// Oauth2Type is only read when AuthType is Oauth2; any other AuthType value ends in
			// UnsupportedAuthenticationType.
			if (mailSource.AuthType == MailSourceAuthType.Basic)
			{
				return new ExternalMailSourceAuthBasic();
			} else if (mailSource.AuthType == MailSourceAuthType.Oauth2)
			{
				if (mailSource.Oauth2.Oauth2Type == MailSourceOauth2Type.MicrosoftOauth2)
				{
					return new ExternalMailSourceAuthMicrosoft();
				} else if (mailSource.Oauth2.Oauth2Type == MailSourceOauth2Type.GoogleOauth2)
				{
					return new ExternalMailSourceAuthGoogle();
				} else
				{
					throw new MailSourceException(MailSourceError.UnsupportedOauth2Service);
				}
			}
			else
			{
				throw new MailSourceException(MailSourceError.UnsupportedAuthenticationType);
			}
		}

		IExternalMailSourceAuthJson IExternalMailSourceAuthFactoryJson.CreateMailSourceAuth(string mailSourceAsJson)
		{
			MailSource mailSource = null;
			try
			{
				mailSource = JsonConvert.DeserializeObject<MailSource>(mailSourceAsJson);
			}
			catch (Exception e)
			{
				// Malformed JSON surfaces as a MailSourceException with code JsonDeserialization,
				// with the parser's exception kept as the inner one.
				throw new MailSourceException(MailSourceError.JsonDeserialization, "Mail source deserialization failed.", e);
			}

			// The result is cast to the JSON interface; the basic and Google authenticators
			// implement both interfaces.
			return (IExternalMailSourceAuthJson)(((IExternalMailSourceAuthFactory)this).CreateMailSourceAuth(mailSource));
		}

		#endregion
	}
}
