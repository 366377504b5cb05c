/*
 * Holds the name of one variable found in an expression, without its dollar sign.
 */
using System;

namespace MfOaBoolExpParser
{
    class VariableTerm
    {
        public String Name { get; set; }

        public VariableTerm(string name)
        {
            this.Name = name;
        }
    }
}
