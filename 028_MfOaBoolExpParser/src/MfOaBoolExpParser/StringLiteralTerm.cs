/*
 * Holds the raw text found between one pair of quotes.
 */
using System;

namespace MfOaBoolExpParser
{
    class StringLiteralTerm
    {
        public String Value { get; set; }

        public StringLiteralTerm(string value)
        {
            this.Value = value;
        }
    }
}
