/*
 * VariableType says whether a variable takes listed values or stands for a contextual function
 * reference. VariableAssignment names one variable and its candidate values; Parser.Evaluate
 * multiplies these values into combinations, one branch per value.
 */
using CyviRel.Extensibility.IntelligenceServices;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OaBoolExpParser
{
    public enum VariableType
    {
        RegularValueRefVariable = 0,

        ContextualFunctionRefVariable = 1,
        // Other names callers use for the members above.
        UnknownType = RegularValueRefVariable
    }
}

namespace MfOaBoolExpParser
{
    public class VariableAssignment
    {
        public String Name { get; set; }

        public OaBoolExpParser.VariableType VariableType { get; set; }

        /// <summary>
        /// One value extends each combination without multiplying it; several values each start a
        /// separate branch.
        /// </summary>
        public List<MetadataSuggestion> Values { get; set; } = new List<MetadataSuggestion>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name"> Variable name. Alphnumcerig plus underscore. </param>
        public VariableAssignment(String name, OaBoolExpParser.VariableType varType = OaBoolExpParser.VariableType.RegularValueRefVariable)
        {
            // The name must be non-empty word characters and is given without the '$', since
            // Parser compares it with the names it stored after stripping that sign.
            if (!Regex.Match(name, @"^(\w|_)+$", RegexOptions.IgnoreCase).Success)
            {
                throw new MfObjectAnalyzerParserException("Invalid variable assignment (bad chars in name).");
            }

            this.Name = name;
            this.VariableType = varType;
        }

        public void AddValue(MetadataSuggestion value)
        {
            // Contextual function variables get a null value in each combination instead of listed
            // values.
            if (VariableType != OaBoolExpParser.VariableType.RegularValueRefVariable) {
                throw new MfObjectAnalyzerParserException("Contextual function variables cannot have values.");
            }
                
            this.Values.Add(value);
        }
    }
}
