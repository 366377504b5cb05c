/*
 * Holds one parsed function call: its name and the comma-split argument text, in call order.
 */
using System;
using System.Collections.Generic;

namespace MfOaBoolExpParser
{
    class FunctionTerm
    {
        public String Name {get; set;}

        public List<String> termReferences = new List<string>();

        public FunctionTerm(string name)
        {
            this.Name = name;
        }
    }
}
