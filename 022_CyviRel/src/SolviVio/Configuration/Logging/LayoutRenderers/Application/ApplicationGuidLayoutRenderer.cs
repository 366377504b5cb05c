/*
 * Writes the vault application's GUID, read from ApplicationDefinition, into log lines under the
 * application-guid renderer name.
 */
using NLog;
using NLog.LayoutRenderers;
using System;
using System.Linq;
using System.Text;

namespace SolviVio.Configuration.Logging.LayoutRenderers.Application
{
	/// <summary>
	/// Logs the application's ID.
	/// </summary>
	[LayoutRenderer("application-guid")]
	public class ApplicationGuidLayoutRenderer
		: LayoutRenderer
	{
		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			// With no definition loaded this falls back to Guid.Empty, so the field always has the
			// hyphenated 36-character D format.
			var applicationGuidStr = (ApplicationDefinition.Guid ?? Guid.Empty).ToString("D");
			builder.Append(applicationGuidStr);
		}
	}
}
