/*
 * COM-visible factories that create an IExternalMailSource from a mail source configuration. The
 * configuration is given either as a MailSource object or as its JSON text.
 */
using System;
using System.Runtime.InteropServices;
using CyviRel.ExternalMailSources.Types;

namespace CyviRel.ExternalMailSources.Components
{
	[ComVisible(true)]
	[Guid("29621D60-CFBE-5E46-BA88-54FD284E906B")]
	public interface IExternalMailSourceFactory
	{
		IExternalMailSource CreateMailSource(MailSource mailSource);
	}

	[ComVisible(true)]
	[Guid("EC6FE289-E8B8-553C-B33F-669F67366066")]
	public interface IExternalMailSourceFactoryJson
	{
		IExternalMailSource CreateMailSource(String mailSourceAsJson);
	}
}
