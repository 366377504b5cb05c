/*
 * The enum classifies argument values as string literal, contextual variable or metadata
 * suggestion. VariableValueAssignment binds one name to one value, null for contextual function
 * variables, and VariableValueList is one combination of such bindings, as built and evaluated by
 * Parser.
 */
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Generic;

namespace OaBoolExpParser
{
    public enum LiteralSpecialOrMdsValueType
    {
        StringLiteral = 0,

        ContextualVariable = 1,

        MetadataSuggestion = 2,
        // Other names callers use for the members above.
        LiteralString = StringLiteral
    }
}

namespace MfOaBoolExpParser
{
    public class VariableValueAssignment
    {
        public String Name { get; set; }

        /// <summary>
        /// Null for contextual function variables, which Parser adds without a value.
        /// </summary>
        public MetadataSuggestion ValueOrNull { get; set; }
        
        public VariableValueAssignment(String name, MetadataSuggestion valueOrNull)
        {
            this.Name = name;
            this.ValueOrNull = valueOrNull;
        }
    }


    public class VariableValueList
    {
        /// <summary>
        /// Linear search that returns the first binding with the exact name and throws a plain
        /// Exception, not the parser exception, when none matches.
        /// </summary>
        public VariableValueAssignment FindAssingmentByName(String name)
        {
            foreach (var val in assignments)
            {
                if (val.Name.Equals(name))
                {
                    return val;
                }
            }

            throw new Exception("Parse Error: Undefined variable reference for $" + name + ".");
        }

        public List<VariableValueAssignment> assignments = new List<VariableValueAssignment>();
    }
}
