/*
 * Writes the vault application's version from ApplicationDefinition into log lines as
 * application-version, which DefaultLayout shows in parentheses.
 */
using NLog;
using NLog.LayoutRenderers;
using System;
using System.Linq;
using System.Text;

namespace SolviVio.Configuration.Logging.LayoutRenderers.Application
{
	/// <summary>
	/// Renders the application's version information.
	/// </summary>
	[LayoutRenderer("application-version")]
	public class ApplicationVersionLayoutRenderer
		: LayoutRenderer
	{
		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			// When no version was read, this passes null and nothing is appended, so the default
			// layout shows just (v).
			builder.Append(ApplicationDefinition.Version?.ToString());
		}
	}
}
