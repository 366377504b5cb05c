using System;
using System.Text;

namespace CyviRel.Extensibility.Common.Exceptions
{
    /// <summary>
    /// Formats an exception as Exception.ToString does, with the type names given by the caller.
    /// </summary>
    internal static class ExceptionHelper
    {
        public static string ToString(Exception exception, Func<Exception, string> getTypeName)
        {
            var text = new StringBuilder(getTypeName(exception));
            if (!string.IsNullOrEmpty(exception.Message))
            {
                text.Append(": ").Append(exception.Message);
            }
            if (exception.InnerException != null)
            {
                text.Append(" ---> ").Append(ToString(exception.InnerException, getTypeName))
                    .Append(Environment.NewLine).Append("   --- End of inner exception stack trace ---");
            }
            if (exception.StackTrace != null)
            {
                text.Append(Environment.NewLine).Append(exception.StackTrace);
            }
            return text.ToString();
        }
    }
}
