/*
 * Joins an exception's message and stack trace with those of each inner exception, outermost
 * first, separating entries with a blank line.
 */
using System;

namespace SolviVio.Configuration
{
    public static class ExceptionExtensionMethods
    {
        public static string FlattenMessagesAndStacks(this Exception ex)
        {
            var errorMessages = ex.Message + "\n" + ex.StackTrace;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                errorMessages += "\n\n" + ex.Message + "\n" + ex.StackTrace;
            }
            return errorMessages;
        }
    }
}
