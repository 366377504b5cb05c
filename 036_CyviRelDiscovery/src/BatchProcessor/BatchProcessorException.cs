/*
 * Exception type for batch processor failures, exposing the three standard constructors that pass
 * message and inner exception to the base.
 */
using System;

namespace CyviRel.Discovery.BatchProcessor
{
    public class BatchProcessorException : Exception
    {
        public BatchProcessorException()
        {
        }

        public BatchProcessorException(string message) : base(message)
        {
        }

        public BatchProcessorException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
