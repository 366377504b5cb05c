/*
 * Wraps the typed authentication methods for callers that hold a mail source as a JSON string.
 * Each wrapper deserializes a MailSource, calls the typed IExternalMailSourceAuth method on this
 * same object, writes the possibly changed source back into the ref string, flushes the logger and
 * returns the typed method's result.
 */
using CyviRel.ExternalMailSources.Types;
using CyviRel.Native;
using System;
using Newtonsoft.Json;

namespace CyviRel.ExternalMailSources.Components
{
	public abstract class ExternalMailSourceAuthOauth2 :
		 ExternalMailSourceAuth
	{
		protected string AuthenticateInterActive(ref string mailSourceAsJson)
		{
			MailSource mailSource = null;
			string retVal;

			try
			{
				mailSource = JsonConvert.DeserializeObject<MailSource>(mailSourceAsJson);
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.JsonDeserialization, "Mail source deserialization failed.", e);
			}

			// An exception from the typed call propagates unchanged, so mailSourceAsJson keeps its
			// input and the logger is not flushed.
			retVal = ((IExternalMailSourceAuth)this).AuthenticateInterActive(ref mailSource);

			try
			{
				mailSourceAsJson = JsonConvert.SerializeObject(mailSource);
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.JsonSerialization, "Mail source serialization failed.", e);
			}

			// The flush comes after serialization, so log entries written during authentication
			// are flushed only on success.
			ExternalMailSourceLogger.Flush();

			return retVal;
		}

		protected string AuthenticateSilent(ref string mailSourceAsJson)
		{


			MailSource mailSource = null;
			string retVal;

			try
			{
				mailSource = JsonConvert.DeserializeObject<MailSource>(mailSourceAsJson);
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.JsonDeserialization, "Mail source deserialization failed.", e);
			}
			// Same flow as AuthenticateInterActive: a throw here leaves the JSON string unchanged.
			retVal = ((IExternalMailSourceAuth)this).AuthenticateSilent(ref mailSource);

			try
			{
				mailSourceAsJson = JsonConvert.SerializeObject(mailSource);
			}
			catch (Exception e)
			{
				throw new MailSourceException(MailSourceError.JsonSerialization, "Mail source serialization failed.", e);
			}

			ExternalMailSourceLogger.Flush();

			return retVal;
		}


	}
}
