/*
 * Lets the caller decide the truth value of a named function, given its argument values.
 */
using CyviRel.Extensibility.IntelligenceServices;
using System.Collections.Generic;

namespace MfOaBoolExpParser
{
    public interface IContextualFunctionEvaluator
    {
        bool EvaluateFunction(string functionName, List<LiteralSpecialOrMdsValue> arguments);
    }
}
