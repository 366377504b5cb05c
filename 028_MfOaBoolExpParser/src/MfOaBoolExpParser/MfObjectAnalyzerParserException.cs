/*
 * Exception the parser classes throw for malformed expressions, bad variable assignments and
 * evaluation errors, with an optional inner cause.
 */
using System;

namespace MfOaBoolExpParser
{

    public class MfObjectAnalyzerParserException : Exception
    {
        public MfObjectAnalyzerParserException() { }
        public MfObjectAnalyzerParserException(string message) : base(message) { }
        public MfObjectAnalyzerParserException(string message, Exception inner) : base(message, inner) { }
    }
}
