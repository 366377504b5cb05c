using CyviRel.Extensibility.IntelligenceServices;
using OaBoolExpParser;
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MfOaBoolExpParser
{
    /// <summary>
    /// Evaluates the encoded expression on one combination: every function F&lt;n&gt; and every
    /// comparison between V&lt;n&gt;/S&lt;n&gt; terms is replaced by its truth value, and what is left
    /// is reduced with !, &amp;&amp;, || and brackets (! binds tightest, || loosest).
    /// </summary>
    class FunctionSymbolEvaluator : SymbolEvaluator
    {
        List<StringLiteralTerm> StringLiteralTerms { get; }

        List<VariableTerm> VariableTerms { get; }

        List<FunctionTerm> FunctionTerms { get; }

        public FunctionSymbolEvaluator(VariableValueList varValues, String encodedExpression, List<StringLiteralTerm> stringLiteralTerms, List<VariableTerm> variableTerms, List<FunctionTerm> functionTerms)
            : base(varValues, encodedExpression)
        {
            this.StringLiteralTerms = stringLiteralTerms;
            this.VariableTerms = variableTerms;
            this.FunctionTerms = functionTerms;
        }

        /// <summary>
        /// Throws MfObjectAnalyzerParserException for a bad term, an unknown comparison, an
        /// uncomparable value or a malformed reduced expression.
        /// </summary>
        public Boolean Evaluate(IContextualFunctionEvaluator evaluatorImpl, ILoggingContext parentLoggingContext = null)
        {
            var exp = this.EncodedExpression;

            // Truth value per replaced span, keyed by its start.
            var reductions = new List<Tuple<int, int, bool>>();

            // Function and comparison spans must not overlap, since each is replaced by a single
            // character.
            foreach (var functionSymbol in GetPrefixSymbols(exp, 'F'))
            {
                reductions.Add(Tuple.Create(functionSymbol.Start, functionSymbol.Length, EvaluateFunctionSymbol(functionSymbol, evaluatorImpl)));
            }

            foreach (var infixSymbol in GetInfixSymbols(exp, parentLoggingContext))
            {
                reductions.Add(Tuple.Create(infixSymbol.Start, infixSymbol.Length, EvaluateInfixSymbol(infixSymbol)));
            }

            // Right to left, so the positions of the spans not yet replaced stay valid.
            foreach (var reduction in reductions.OrderByDescending(r => r.Item1))
            {
                // Example: "F0&&(V0==S1)" with F0 true and the comparison false becomes "F0&&(0)",
                // then "1&&(0)", which is false.
                exp = exp.Substring(0, reduction.Item1) + (reduction.Item3 ? "1" : "0") + exp.Substring(reduction.Item1 + reduction.Item2);
            }

            parentLoggingContext?.Trace($"Reduced={exp}");

            int pos = 0;
            var value = EvaluateOr(exp, ref pos);

            // Text left after a complete expression, as in "1)" or "10", is rejected.
            if (pos != exp.Length)
            {
                throw new MfObjectAnalyzerParserException("Bad expression: unexpected \"" + exp.Substring(pos) + "\".");
            }

            return value;
        }

        bool EvaluateFunctionSymbol(PrefixSymbol functionSymbol, IContextualFunctionEvaluator evaluatorImpl)
        {
            // "F2" selects FunctionTerms[2].
            var functionTerm = this.FunctionTerms[GetTermIndex(functionSymbol.Symbol, this.FunctionTerms.Count)];

            var arguments = new List<LiteralSpecialOrMdsValue>();
            foreach (var termReference in functionTerm.termReferences)
            {
                // "f()" leaves one empty reference; it is no argument.
                if (termReference.Length == 0)
                {
                    continue;
                }

                arguments.Add(ResolveTerm(termReference));
            }

            return evaluatorImpl.EvaluateFunction(functionTerm.Name, arguments);
        }

        bool EvaluateInfixSymbol(InfixFunctionSymbol infixSymbol)
        {
            var left = ResolveTerm(infixSymbol.LeftObject);
            var right = ResolveTerm(infixSymbol.RightObject);

            // A variable bound to no value (contextual) satisfies no comparison.
            if (left.Type == LiteralSpecialOrMdsValueType.ContextualVariable || right.Type == LiteralSpecialOrMdsValueType.ContextualVariable)
            {
                return false;
            }

            // The typed value decides how a literal on the other side is read.
            var leftValue = ToComparable(left, right);
            var rightValue = ToComparable(right, left);

            int comparison;
            // Values of different types compare as invariant strings, ordinally. The number 10
            // against the text "9" compares as less, since '1' sorts before '9'.
            if (leftValue.GetType() == rightValue.GetType())
            {
                // Ordinal comparison is case-sensitive, so "B" sorts before "a".
                comparison = leftValue is String ? String.CompareOrdinal((String)leftValue, (String)rightValue) : leftValue.CompareTo(rightValue);
            }
            else
            {
                comparison = String.CompareOrdinal(Convert.ToString(leftValue, CultureInfo.InvariantCulture), Convert.ToString(rightValue, CultureInfo.InvariantCulture));
            }

            switch (infixSymbol.Operator)
            {
                case "==": return comparison == 0;
                case "!=": return comparison != 0;
                case "<": return comparison < 0;
                case ">": return comparison > 0;
                case "<=": return comparison <= 0;
                case ">=": return comparison >= 0;
                default: throw new MfObjectAnalyzerParserException("Unknown comparison " + infixSymbol.Operator + ".");
            }
        }

        /// <summary>
        /// Resolves "S&lt;n&gt;" to the literal (escapes undone) and "V&lt;n&gt;" to the value the
        /// variable has in this combination.
        /// </summary>
        LiteralSpecialOrMdsValue ResolveTerm(String term)
        {
            if (term[0] == 'S')
            {
                var literal = this.StringLiteralTerms[GetTermIndex(term, this.StringLiteralTerms.Count)].Value;
                return new LiteralSpecialOrMdsValue(LiteralSpecialOrMdsValueType.StringLiteral, literal.Replace("\\\"", "\"").Replace("\\\\", "\\"), null);
            }

            if (term[0] == 'V')
            {
                var variableName = this.VariableTerms[GetTermIndex(term, this.VariableTerms.Count)].Name;
                var value = this.VarValueAssignments.FindAssingmentByName(variableName).ValueOrNull;

                if (value == null)
                {
                    return new LiteralSpecialOrMdsValue(LiteralSpecialOrMdsValueType.ContextualVariable, null, null);
                }

                return new LiteralSpecialOrMdsValue(LiteralSpecialOrMdsValueType.MetadataSuggestion, null, value);
            }

            throw new MfObjectAnalyzerParserException("Bad term " + term + ". Was expecting variable or string literal.");
        }

        static int GetTermIndex(String term, int count)
        {
            int index;
            // NumberStyles.None allows digits only. A sign, space or decimal point is rejected, as
            // is a number too large for Int32. "S12" gives 12.
            if (!Int32.TryParse(term.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out index) || index >= count)
            {
                throw new MfObjectAnalyzerParserException("Bad term " + term + ".");
            }

            return index;
        }

        static IComparable ToComparable(LiteralSpecialOrMdsValue value, LiteralSpecialOrMdsValue other)
        {
            if (value.Type == LiteralSpecialOrMdsValueType.MetadataSuggestion)
            {
                return TypedValue(value.MetadataSuggestionValue);
            }

            // Two literals compare as plain strings.
            if (other.Type != LiteralSpecialOrMdsValueType.MetadataSuggestion)
            {
                return value.StringLiteralValue;
            }

            // Literals are written in normalized form: "123.456", "2016-01-27", "true".
            var typed = TypedValue(other.MetadataSuggestionValue);
            try
            {
                if (typed is Double)
                {
                    // With the invariant culture, Double.Parse allows thousands separators, so
                    // "1,5" reads as 15.
                    return Double.Parse(value.StringLiteralValue, CultureInfo.InvariantCulture);
                }
                if (typed is DateTime)
                {
                    return DateTime.Parse(value.StringLiteralValue, CultureInfo.InvariantCulture);
                }
                if (typed is Boolean)
                {
                    return Boolean.Parse(value.StringLiteralValue);
                }
                if (typed is TimeSpan)
                {
                    return TimeSpan.Parse(value.StringLiteralValue, CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
                // Only format errors become a parser exception.
                throw new MfObjectAnalyzerParserException("Literal string \"" + value.StringLiteralValue + "\" cannot be compared with a value of type " + typed.GetType().Name + ".");
            }

            // Only a text value reaches this point, and it takes the literal as it is.
            return value.StringLiteralValue;
        }

        static IComparable TypedValue(MetadataSuggestion suggestion)
        {
            if (suggestion is TextValueMetadataSuggestion)
            {
                return ((TextValueMetadataSuggestion)suggestion).DisplayValue;
            }
            if (suggestion is IntValueMetadataSuggestion)
            {
                // Integers and lookup ids become Double. So 5 and 5.0 compare equal, and either
                // reads a literal such as "5" as a number.
                return (Double)((IntValueMetadataSuggestion)suggestion).IntegerValue;
            }
            if (suggestion is DoubleValueMetadataSuggestion)
            {
                return ((DoubleValueMetadataSuggestion)suggestion).DoubleValue;
            }
            if (suggestion is BooleanValueMetadataSuggestion)
            {
                return ((BooleanValueMetadataSuggestion)suggestion).BooleanValue;
            }
            if (suggestion is DateValueMetadataSuggestion)
            {
                var date = (DateValueMetadataSuggestion)suggestion;
                // A date compares as midnight, so it sorts before any later time of a date-time
                // value on the same day.
                return new DateTime(date.Year, date.Month, date.Day);
            }
            if (suggestion is DateTimeValueMetadataSuggestion)
            {
                return ((DateTimeValueMetadataSuggestion)suggestion).DateTimeValue;
            }
            if (suggestion is TimeValueMetadataSuggestion)
            {
                var time = (TimeValueMetadataSuggestion)suggestion;
                return new TimeSpan(time.Hour, time.Minute, time.Second);
            }
            if (suggestion is VaultReferenceMetadataSuggestion)
            {
                // A lookup compares by object id.
                return (Double)((VaultReferenceMetadataSuggestion)suggestion).ObjId.ID;
            }

            throw new MfObjectAnalyzerParserException("Values of type " + suggestion.GetType().Name + " cannot be compared.");
        }

        // or := and ( "||" and )*
        bool EvaluateOr(String exp, ref int pos)
        {
            var value = EvaluateAnd(exp, ref pos);
            // The right side is always evaluated, because it must be parsed to move pos past it.
            while (pos + 1 < exp.Length && exp[pos] == '|' && exp[pos + 1] == '|')
            {
                pos += 2;
                var right = EvaluateAnd(exp, ref pos);
                value = value || right;
            }

            return value;
        }

        // and := unary ( "&&" unary )*
        bool EvaluateAnd(String exp, ref int pos)
        {
            var value = EvaluateUnary(exp, ref pos);
            while (pos + 1 < exp.Length && exp[pos] == '&' && exp[pos + 1] == '&')
            {
                pos += 2;
                var right = EvaluateUnary(exp, ref pos);
                value = value && right;
            }

            return value;
        }

        // unary := "!" unary | "(" or ")" | truth value
        bool EvaluateUnary(String exp, ref int pos)
        {
            // An empty expression or a dangling operator, as in "1&&", ends here.
            if (pos >= exp.Length)
            {
                throw new MfObjectAnalyzerParserException("Bad expression: unexpected end.");
            }

            switch (exp[pos])
            {
                // "!!1" is true, and ! applies before && and ||.
                case '!':
                    pos++;
                    return !EvaluateUnary(exp, ref pos);
                case '(':
                    pos++;
                    var value = EvaluateOr(exp, ref pos);
                    // A bracket opened but not closed, as in "(1", is rejected.
                    if (pos >= exp.Length || exp[pos] != ')')
                    {
                        throw new MfObjectAnalyzerParserException("Bad use of brackets (...).");
                    }
                    pos++;
                    return value;
                // Only the single characters 1 and 0 are truth values.
                case '1':
                    pos++;
                    return true;
                case '0':
                    pos++;
                    return false;
                // An operand starting with any other character, such as a lone &, lands here.
                default:
                    throw new MfObjectAnalyzerParserException("Bad expression: unexpected \"" + exp.Substring(pos) + "\". Was expecting a function, a comparison, !, && or ||.");
            }
        }
    }
}
