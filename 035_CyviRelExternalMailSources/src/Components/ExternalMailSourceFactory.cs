/*
 * Chooses the concrete mail source class from a mail source's Protocol: IMAP4Plugin gives the
 * IMAP4 implementation and ExchangeOnlinePlugin the Office 365 online one. Any other protocol
 * throws UnsupportedProtocolForMailSource. The JSON entry point deserializes first, wrapping a
 * parse failure as JsonDeserialization, and then reuses the typed method, so both paths share the
 * same mapping.
 */
using CyviRel.ExternalMailSources.Types;
using CyviRel.Native;
using System;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace CyviRel.ExternalMailSources.Components
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("6D44CC5D-4AB6-58B0-868E-E5E8DEF7B7CF")]
	public class ExternalMailSourceFactory
		: IExternalMailSourceFactory
		, IExternalMailSourceFactoryJson
	{

		#region IExternalMailSourceFactory implementation
		IExternalMailSource IExternalMailSourceFactory.CreateMailSource(MailSource mailSource)
		{
			// No protocol maps to ExternalMailSourceGmail here.
			if (mailSource.Protocol == MailProtocol.IMAP4Plugin)
			{
				return new ExternalMailSourceImap4(mailSource);
			} else if (mailSource.Protocol == MailProtocol.ExchangeOnlinePlugin)
			{
				return new ExternalMailSourceOffice365Online(mailSource);
			}
			else
			{
				// This error carries no message text, unlike the other MailSourceExceptions in
				// this code.
				throw new MailSourceException(MailSourceError.UnsupportedProtocolForMailSource);
			}
		}

		IExternalMailSource IExternalMailSourceFactoryJson.CreateMailSource(string mailSourceAsJson)
		{
			MailSource mailSource = null;
			try
			{
				mailSource = JsonConvert.DeserializeObject<MailSource>(mailSourceAsJson);
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.JsonDeserialization, "Mail source deserialization failed.", e);
			}

			// The deserialized source goes to the typed method, which passes it to the chosen
			// class's constructor.
			return ((IExternalMailSourceFactory)this).CreateMailSource(mailSource);
		}

		#endregion // IExternalMailSourceFactory implementation

	}
}
