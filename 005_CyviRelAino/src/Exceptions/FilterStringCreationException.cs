/*
 * Exception type for failures while building a filter string, with the three standard constructors
 * passing through to System.Exception.
 */
using System;

namespace CyviRel.Aino.Exceptions
{
    public class FilterStringCreationException : System.Exception
    {
        public FilterStringCreationException() { }
        public FilterStringCreationException(string message) : base(message) { }
        public FilterStringCreationException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
