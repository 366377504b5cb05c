/*
 * Base for evaluators that work on one combination of variable values and an expression already
 * encoded by Parser into S, V and F tokens. GetPrefixSymbols finds every token with a given
 * letter, and GetInfixSymbols finds comparison operators with the variable or literal token on
 * each side, turning the digits of those tokens into numbers. The private helpers reject operands
 * that are not V or S tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.Logging;

namespace MfOaBoolExpParser
{
    abstract class SymbolEvaluator
    {      
        public VariableValueList VarValueAssignments { get; set; }
        public String EncodedExpression { get; set; }

        public SymbolEvaluator(VariableValueList varValues, String encodedExpression)
        {
            this.VarValueAssignments = varValues;
            this.EncodedExpression = encodedExpression;
        }

        /// <summary>
        /// Returns, for each occurrence of tokenLetter, its start, length and text, the length
        /// covering the letter and the digits after it. Example: in (F12) with 'F', from=1, the
        /// digit scan stops at j=4, so len=4-(2-1)=3 and the text is F12; a letter with no digits
        /// gives length 1.
        /// </summary>
        internal List<PrefixSymbol> GetPrefixSymbols(string exp, char tokenLetter)
        {
            var prefixSymbols = new List<PrefixSymbol>();

            for (int i = 0; i < exp.Length; i++)
            {
                if (exp[i] == tokenLetter)
                {
                    int from = i;

                    i++;

                    int j;
                    for (j = i; j < exp.Length; j++)
                    {
                        if (!Char.IsDigit(exp[j]))
                        {
                            break;
                        }
                    }

                    int len = j - (i - 1);

                    prefixSymbols.Add(new PrefixSymbol(from, len, exp.Substring(from, len)));
                }
            }

            return prefixSymbols;
        }

        /// <summary>
        /// Two-character operators are tried before one-character ones, so &lt;= is never read as
        /// &lt;. Example: V0==S1 gives i=2, left V0, right S1, leftNum 0 and rightNum 1, a symbol
        /// starting at 0 with length 6, and i jumps to 6.
        /// </summary>
        internal List<InfixFunctionSymbol> GetInfixSymbols(string exp, ILoggingContext parentLoggingContext)
        {
            string[] possibleSyms2Char = { "==", "!=", "<=", ">=" };
            string[] possibleSyms1Char = { "<", ">" };

            List<InfixFunctionSymbol> InfixSymbs = new List<InfixFunctionSymbol>();

            for (int i = 0; i < exp.Length; i++)
            {
                foreach (var sym in possibleSyms2Char)
                {
                    if (((i + 1) < exp.Length) && (exp[i] == sym[0]) && (exp[i + 1] == sym[1]))
                    {
                        /* Found infix function symbol*/

                        // Get object before.
                        var objLeft = GetObjectFromLeft(exp, i);

                        // Get object after.
                        var objRight = GetObjectFromRight(exp, i + 1);

                        int leftNum, rightNum;

                        try
                        {
                            // Each substring skips its token's letter, so only the digits are
                            // converted; these are the indexes Parser gave the token in its
                            // literal or variable list.
                            leftNum = Convert.ToInt32(exp.Substring(i - objLeft.Length + 1, objLeft.Length - 1));
                            rightNum = Convert.ToInt32(exp.Substring(i + sym.Length + 1, objRight.Length - 1));
                        }
                        catch (Exception ex)
                        {
                            throw new MfObjectAnalyzerParserException("Bad infix operation. Technical error: " + ex.ToString());
                        }

                        parentLoggingContext?.Trace($"Objects [{leftNum}] [{sym}] [{rightNum}]");

                        InfixSymbs.Add(new InfixFunctionSymbol(i - objLeft.Length, objLeft.Length + sym.Length + objRight.Length, sym, objLeft, objRight, leftNum, rightNum));

                        // Move past all that stuff.
                        i = i + sym.Length + objRight.Length;

                        break;
                    }
                }

                // Also runs after a two-character match, at the position just past it.
                foreach (var sym in possibleSyms1Char) {
                    if (((i+1) < exp.Length) && (exp[i] == sym[0]))
                    {
                        // Get object before.
                        var objLeft = GetObjectFromLeft(exp, i);

                        // Get object after.
                        var objRight = GetObjectFromRight(exp, i);

                        int leftNum, rightNum;

                        try
                        {
                            leftNum = Convert.ToInt32(exp.Substring(i - objLeft.Length + 1, objLeft.Length - 1));
                            rightNum = Convert.ToInt32(exp.Substring(i + sym.Length + 1, objRight.Length - 1));
                        }
                        catch (Exception ex)
                        {
                            throw new MfObjectAnalyzerParserException("Bad infix operation. Technical error: " + ex.ToString());
                        }

                        parentLoggingContext?.Trace($"Objects [{leftNum}] [{sym}] [{rightNum}]");


                        InfixSymbs.Add(new InfixFunctionSymbol(i - objLeft.Length, objLeft.Length + sym.Length + objRight.Length, sym, objLeft, objRight, leftNum, rightNum));

                        // Move past all that stuff.
                        i = i + sym.Length + objRight.Length;

                        break;

                    }

                }
            }

            return InfixSymbs;
        }

        /// <summary>
        /// Walks left from the operator over digits and returns the token that starts with V or S;
        /// any other character, including the F of a function token, throws, so only variables and
        /// literals can be compared.
        /// </summary>
        string GetObjectFromLeft(string exp, int i)
        {
            int to;
            for (to = i - 1; to >= 0; to--)
            {
                if (Char.IsDigit(exp[to]))
                {
                    continue;
                }
                else if ((exp[to] == 'V') || (exp[to] == 'S'))
                {
                    break;
                }
                else
                {
                    throw new MfObjectAnalyzerParserException("Bad term before infix function. Was expecting variable or string literal.");
                }
            }

            return exp.Substring(to, i - to);
        }

        /// <summary>
        /// i is the index of the operator's last character, and the token must start right after
        /// it. The appended 'E' keeps copy[i+1] in range when the operator ends the string, and
        /// since it is neither V nor S that case throws. The result is the letter plus the digits
        /// that follow.
        /// </summary>
        string GetObjectFromRight(string exp, int i)
        {
            var copy = exp + 'E'; // Append 'E' as a dummy character to allow for array bounds checking capabilities in loop.

            if ((copy[i + 1] != 'V') && (copy[i + 1] != 'S'))
            {
                throw new MfObjectAnalyzerParserException("Bad term after infix function. Was expecting variable or string literal.");
            }

            int to;
            for (to = i + 2; to < exp.Length; to++)
            {
                if (Char.IsDigit(copy[to]))
                {
                    continue;
                }
                else
                {
                    break;
                }
            }

            return exp.Substring(i + 1, to - i - 1);
        }
    }
}
