using NLog;
using NLog.LayoutRenderers;
using System.Linq;
using System.Text;

namespace SolviVio.Configuration.Logging.LayoutRenderers.Application
{
	/// <summary>
	/// Renders the application's name, if defined, to a log.
	/// </summary>
	[LayoutRenderer("application-name")]
	public class ApplicationNameLayoutRenderer
		: LayoutRenderer
	{
		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			// Appending null writes nothing when there is no definition.
			builder.Append(ApplicationDefinition.Name);
		}
	}
}
