using System;
using System.Text;

namespace CyviRel.Extensibility.Common.Exceptions
{
	/// <summary>
	/// Text form of an exception and the exceptions inside it.
	/// </summary>
	public static class ExceptionHelper
	{
		/// <summary>
		/// Writes each exception, outermost first, as "type: message", followed by its stack trace.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <param name="getTypeName">Gives the name shown for the type of an exception.</param>
		public static string ToString(Exception exception, Func<Exception, string> getTypeName)
		{
			var text = new StringBuilder();
			for (var e = exception; e != null; e = e.InnerException)
			{
				if (e != exception)
					text.Append(" ---> ");
				text.Append(getTypeName(e)).Append(": ").Append(e.Message);
			}
			if (exception.StackTrace != null)
				text.AppendLine().Append(exception.StackTrace);
			return text.ToString();
		}
	}
}
