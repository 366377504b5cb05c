using NLog;
using NLog.LayoutRenderers;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolviVio.Configuration.Logging.LayoutRenderers
{
	/// <summary>
	/// Formats the logging context into the logs.
	/// </summary>
	[LayoutRenderer("log-context")]
	public class ContextLayoutRenderer
		: LayoutRenderer
	{
		/// <summary>
		/// The separator that appears between different segments of the context.
		/// </summary>
		public string Separator { get; set; } = ";";

		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			object res = null;
			// Only a string or a string sequence is rendered; any other property value, or a
			// missing one, writes nothing.
			if (logEvent?.Properties?.TryGetValue("Context", out res) == true)
			{
				if (res is string)
					builder.Append(res as string);
				else if (res is IEnumerable<string>)
					builder.Append(string.Join(this.Separator, res as IEnumerable<string>));
			}
		}
	}
}
