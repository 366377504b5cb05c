/*
 * Compiles a boolean expression string into a compact token form and evaluates it against
 * combinations of variable values. Parse runs its passes in order: quoted literals become S0, S1…,
 * whitespace is removed and character checks run, $names become V0, V1…, and name(args) calls
 * become F0, F1…. Each pass fills a list on the instance whose index is the number in the token.
 * Evaluate builds the cartesian product of the supplied variable values, hands each combination
 * with the encoded string and those lists to FunctionSymbolEvaluator, and splits combinations into
 * satisfying and remaining ones. Parse must be called once, before Evaluate.
 */
using SolviVio.Configuration.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MfOaBoolExpParser
{
    public class Parser
    {
        /// <summary>
        /// Guards the single Parse call; the term lists below are filled by appending, so a second
        /// parse would mix two expressions' tables and shift token numbers.
        /// </summary>
        bool isParseCalled = false;        

        /// <summary>
        /// Encoded output of Parse, read by EvaluateCombination; null until Parse has run.
        /// </summary>
        internal String PreCompiledExpressionString { get; set; }
        
        bool RecordDebugInformation { get; }

        public Parser(bool recordDebugInformation = false)
        {
            this.RecordDebugInformation = recordDebugInformation;
        }

        /// <summary>
        /// Literal texts in order of appearance; the n in token Sn is the index here, and equal
        /// literals get separate entries.
        /// </summary>
        List<StringLiteralTerm> stringLiteralTerms = new List<StringLiteralTerm>();

        /// <summary>
        /// Copies exp with each quoted literal replaced by S plus a running number, keeping
        /// everything outside quotes, whitespace included. Example: a=="x y" becomes a==S0, with x
        /// y stored as term 0.
        /// </summary>
        string ParseLiteralStrings(String exp)
        {
            int symNum = 0, startQuote = 0;
            bool incomingStringLiteral = false;

            String strippedExp = "";

            for (int i = 0; i < exp.Length; i++)
            {
                if (!incomingStringLiteral && exp[i] == '"')
                {
                    incomingStringLiteral = true;
                    startQuote = i;
                    continue;
                }

                // Inside a literal only backslash-backslash and backslash-quote are accepted; the
                // pair is skipped whole so an escaped quote does not end the literal.
                if (incomingStringLiteral && exp[i] == '\\') {

                    var peek = exp[i+1];

                    if (peek != '\\' && peek != '"')
                    {
                        throw new MfObjectAnalyzerParserException("Bad literal string escape sequence (at char " + i + ", starting from \"" + exp.Substring(startQuote) + "\"); the only allowed escape sequences are \"\\\\\" and \"\\\"\".");
                    }

                    i++; // skip the next character.
                    continue;
                }

                if (incomingStringLiteral && exp[i] == '"')
                {
                    incomingStringLiteral = false;
                    strippedExp += "S" + (symNum++).ToString();
                    // The stored value is the raw text between the quotes, so escape pairs are
                    // kept as written: a\"b is stored as the four characters a, \, " and b.
                    String termValue = exp.Substring(startQuote + 1, i - (startQuote + 1));

                    stringLiteralTerms.Add(new StringLiteralTerm(termValue));
                    continue;
                }
                
                if (!incomingStringLiteral)
                {
                    strippedExp += exp[i].ToString();
                }
            }

            if (incomingStringLiteral)
            {
                throw new MfObjectAnalyzerParserException("Unclosed literal string.");
            }

            return strippedExp;
        }

        /// <summary>
        /// Distinct variable names, without the '$', in order of first use; Vn indexes this list.
        /// </summary>
        List<VariableTerm> variableTerms = new List<VariableTerm>();

        /// <summary>
        /// Replaces each $name with Vn, a name being the run of letters, digits and underscores
        /// after '$'. A repeated name reuses its first index, so $a, $b, $a gives V0, V1, V0; a '$'
        /// with no name characters after it stores an empty name.
        /// </summary>
        string ParseVariables(String exp)
        {
            int symNum = 0, startRef = 0;
            bool incomingVariableTerm = false;

            String strippedExp = "";

            // Runs one step past the end so a name that reaches the last character is still closed
            // and recorded.
            for (int i = 0; i <= exp.Length; i++)
            {
                if (!incomingVariableTerm && i < exp.Length && exp[i] == '$')
                {
                    incomingVariableTerm = true;
                    startRef = i;
                    continue;
                }

                // The character that ends a name is not consumed: i is stepped back so the next
                // pass copies it or starts a new name, e.g. $a$b becomes V0V1.
                if (incomingVariableTerm && (i == exp.Length || !(Char.IsLetterOrDigit(exp[i]) || exp[i] == '_'))) {
                    incomingVariableTerm = false;
                    String variableName = exp.Substring(startRef + 1, i - (startRef + 1));

                    int j;
                    for (j = 0; j < variableTerms.Count; j++)
                    {
                        if (variableTerms[j].Name.Equals(variableName))
                        {
                            break;
                        }
                    }

                    // j below Count means the name was seen before, so its index is reused and no
                    // term is added.
                    if (j < variableTerms.Count)
                    {
                        strippedExp += "V" + j.ToString();
                    }
                    else
                    {
                        strippedExp += "V" + (symNum++).ToString();
                        variableTerms.Add(new VariableTerm(variableName));
                    }

                    // Process char again.
                    i--; continue;
                }

                if (!incomingVariableTerm && i < exp.Length)
                {
                    strippedExp += exp[i].ToString();
                }
            }

            // A name that reaches the end of the string, e.g. "$a" alone, is closed by the end of the input.
            if (incomingVariableTerm)
            {
                throw new MfObjectAnalyzerParserException("Unclosed variable term.");
            }

            return strippedExp;
        }

        // This function will return the name of the function if and only if has a valid name (alphanumeric+underscore).
        string CheckIfAcceptableFunctionName(string exp, int i)
        {
            if (i == 0)
            {
                return ""; // Cannot contain a function name (as it has to be preced by at least something, which would have made i>0).
            }

            // Walks left from the character before i while characters are letters, digits or
            // underscores, and returns that run. Example: in (isSet(V0,S1)) with i=6 at the inner
            // '(', the walk covers indexes 5 down to 1 and stops at the outer '(', returning
            // isSet; a '(' right after a non-name character gets an empty result.
            int from = i - 1;

            for (int j = i - 1; j >= 0; j--)
            {
                if (!( Char.IsLetterOrDigit(exp[j]) || exp[j] == '_' )) {
                    if (j != from)
                    {
                        break; // Found break within acceptable marks.
                    }
                    else
                    { 
                        return ""; // No match.
                    }
                }

                from = j;
            }

            // Reached when the run starts at index 0 or after the break; from is the run's first
            // index.
            return exp.Substring(from, i - from).Trim();
        }

        /// <summary>
        /// Function calls in order of appearance; Fn indexes this list.
        /// </summary>
        List<FunctionTerm> functionTerms = new List<FunctionTerm>();

        /// <summary>
        /// Replaces each name(...) call with Fn, storing the name and the comma-split argument
        /// text. Arguments are already encoded, so (isSet(V0,S1)) becomes (F0) with arguments V0
        /// and S1; a '(' not directly preceded by a name character is copied as a plain bracket.
        /// </summary>
        String ParseFunctions(String exp)
        {
            int symNum = 0; // start from zero and increment.
            String strippedExp = "";

            for (int i = 0; i < exp.Length; i++)
            {
                if (exp[i] == '(') // incoming function always ends with '('
                {
                    // Try decoding name.
                    var functionName = CheckIfAcceptableFunctionName(exp, i);
                    if (String.IsNullOrEmpty(functionName))
                    {
                        // Not a function.
                        strippedExp += exp[i].ToString();
                        continue;
                    }

                    // Try extracting arguments.
                    int j = exp.IndexOf(')', i);
                    // The first ')' after the '(' closes the call, so arguments cannot contain
                    // brackets of their own.
                    if (j == -1)
                    {
                        throw new MfObjectAnalyzerParserException("Function " + functionName + " is missing the closing ')' char.");
                    }

                    var arguments = exp.Substring(i + 1, j - i - 1);

                    // Split keeps empty pieces, so f() yields one empty argument and f(V0,) yields
                    // V0 and an empty one.
                    var termsStrings = arguments.Split(',');

                    if (termsStrings.Length == 0)
                    {
                        throw new MfObjectAnalyzerParserException("Function " + functionName + " is missing arguments.");
                    }

                    var funcTerm = new FunctionTerm(functionName);

                    foreach (var termString in termsStrings)
                    {
                        funcTerm.termReferences.Add(termString);
                    }

                    // remove the earler trace of the function name and replace it with a function reference
                    strippedExp = strippedExp.Substring(0, strippedExp.Length - functionName.Length);
                    // The name's characters were copied one by one before its '(' was reached,
                    // which is why they were cut from the end of strippedExp above.
                    functionTerms.Add(funcTerm);
                    // Fn's number matches the index the term just got, as both grow together.
                    // Advancing i by the argument length plus one lands on ')', which the loop's
                    // i++ then steps over, so neither bracket is copied.
                    strippedExp += "F" + (symNum++).ToString();

                    // skip the function
                    i += arguments.Length + 1;
                }
                else
                {
                    strippedExp += exp[i].ToString();
                }
            }

            return strippedExp;
        }


        /// <summary>
        /// Literals are taken out first so whitespace removal and character checks never touch
        /// quoted text, and variables are encoded before functions so call arguments are already V
        /// and S tokens. Returns the encoded string and also keeps it for Evaluate.
        /// </summary>
        public string Parse(String exp, ILoggingContext parentLoggingContext = null)
        {
            if (isParseCalled)
            {
                throw new MfObjectAnalyzerParserException("Multiple Parse() calls --- but the method may be called only once.");
            }

            // Set before any pass, so a call that throws part way still blocks another call on
            // this instance.
            isParseCalled = true;

            // The returned string still contains whitespace outside literals; it is removed only
            // after the literals are safely replaced.
            var strippedExp1 = ParseLiteralStrings(exp);

            if (RecordDebugInformation) {
                parentLoggingContext?.Trace($"expWithStringsParsed: {strippedExp1}");

                parentLoggingContext?.Trace($"String literals: ");
                foreach (var stringLiteralTerm in stringLiteralTerms)
                {
                    parentLoggingContext?.Trace($"[{stringLiteralTerm.Value}]");
                }
            }

            // Remove all whitespace.
            strippedExp1 = Regex.Replace(strippedExp1, @"\s+", "");

            // Runs on text where literals are already S tokens and before $names are replaced, so
            // characters inside quotes are never checked.
            CheckHeuristicValidationErrors(strippedExp1);

            var strippedExp2 = ParseVariables(strippedExp1);

            if (RecordDebugInformation) {
                parentLoggingContext?.Trace($"expWithVariablesParsed: {strippedExp2}");

                parentLoggingContext?.Trace($"Variables: ");
                
                foreach (var variableTerm in variableTerms)
                {
                    parentLoggingContext?.Trace($"[{variableTerm.Name}]");
                }
            }

            var strippedExp3 = ParseFunctions(strippedExp2);

            if (RecordDebugInformation) {
                parentLoggingContext?.Trace($"expWithFunctionsParsed: {strippedExp3}");

                parentLoggingContext?.Trace($"Functions: ");
                foreach (var functionTerm in functionTerms)
                {
                    parentLoggingContext?.Trace($"[{functionTerm.Name}]");
                    foreach (var termRef in functionTerm.termReferences)
                    {
                        parentLoggingContext?.Trace($"[{termRef}]");
                    }
                }
            }

            // Logged whenever a context is given, independent of RecordDebugInformation.
            parentLoggingContext?.Trace($"Result Precompiled expression string: {strippedExp3}");

            this.PreCompiledExpressionString = strippedExp3;

            return strippedExp3;
        }

        /// <summary>
        /// Rejects arithmetic and separator characters outside literals and requires equal numbers
        /// of '(' and ')'. Only the final count is compared, so the order of brackets is not
        /// checked.
        /// </summary>
        void CheckHeuristicValidationErrors(string s)
        {
            int left = 0;

            for (int i = 0; i < s.Length; i++)
            {
                if ( (i > 0) && (i < s.Length - 1) && (s[i] == '=') && (s[i-1] == '!') && (s[i-1] == '<') && (s[i-1] == '>') && (s[i+1] == '=')  ) {
                    throw new MfObjectAnalyzerParserException("Equality comparison should be done using ==, not =.");
                }

                if (s[i] == '(')
                {
                    left++;
                }

                if (s[i] == ')')
                {
                    left--;
                }

                // These characters may occur only inside quoted literals; numbers and dates must
                // be passed as strings.
                if (s[i] == '.' || s[i] == '^' || s[i] == ':' || s[i] == ';' || s[i] == '-' || s[i] == '+' || s[i] == '*' || s[i] == '/')
                {
                    throw new MfObjectAnalyzerParserException("Illegal character outside string literal (" + s[i] + ". Please encode all static values using string literals, e.g., \"100.12\" or \"2018-01-28\".");
                }
            }

            if (left != 0)
            {
                throw new MfObjectAnalyzerParserException("Bad use of brackets (...).");
            }
        }

        /// <summary>
        /// Returns true when at least one combination satisfies the expression; assignment names
        /// must be distinct. Only assignments whose names occur in the expression are multiplied
        /// into variableValues before evaluation; the others are appended to both result lists
        /// afterwards when computeSatisfyingCombinations is set, otherwise satisfyingCombinations
        /// comes back null. remainingCombinations holds the combinations that failed.
        /// </summary>
        public Boolean Evaluate(List<VariableValueList> variableValues, List<VariableAssignment> newVariableAssignments, IContextualFunctionEvaluator evaluatorImpl, out List<VariableValueList> satisfyingCombinations, out List<VariableValueList> remainingCombinations, bool computeSatisfyingCombinations = true, ILoggingContext parentLoggingContext = null)
        {
            List<String> uniqueAssignmentNames = new List<string>();
            foreach (var va in newVariableAssignments)
            {
                if (uniqueAssignmentNames.Contains(va.Name))
                {
                    throw new MfObjectAnalyzerParserException("Variable " + va.Name + " is ambiguous since defined with multiple assignments.");
                }
                uniqueAssignmentNames.Add(va.Name);
            }

            // A null list counts as no prior combinations, so the first matching assignment seeds
            // them.
            if (variableValues == null)
            { 
                variableValues = new List<VariableValueList>();
            }

            // Create permutations from source combinations.
            foreach (var variableAssignmentWithZeroValues in newVariableAssignments)
            {
                bool assignmentMatched = false;
                foreach (var vt in this.variableTerms)
                {
                    if (vt.Name.Equals(variableAssignmentWithZeroValues.Name))
                    {
                        assignmentMatched = true;
                        break;
                    }
                }

                if (assignmentMatched)
                {
                    // Existing combination objects may be extended in place by the helper, so
                    // entries of the caller's list can change.
                    AddNewVariableAssignmentToCombinations(ref variableValues, variableAssignmentWithZeroValues);
                }
            }

            // Useful for debugging:
            parentLoggingContext?.Trace($"Combinations:");
            foreach (var variableAssignments in variableValues)
            {
                foreach (var v in variableAssignments.assignments)
                {
                    // Contextual function variables carry a null value, so they are logged as null
                    // instead of by confidence.
                    var valDebug = v.ValueOrNull == null ? "null" : v.ValueOrNull.Confidence.ToString();
                    parentLoggingContext?.Trace($"[ [{v.Name}] [{valDebug}] ]");
                }
            }

            var truthValue = false;
            satisfyingCombinations = new List<VariableValueList>();
            remainingCombinations = new List<VariableValueList>();

            // No combination stops the loop early, so both result lists are complete.
            foreach (var variableAssignments in variableValues)
            {
                if (EvaluateCombination(variableAssignments, evaluatorImpl, parentLoggingContext))
                {
                    // wins
                    truthValue = true;

                    // This combination satisfies the condition.
                    satisfyingCombinations.Add(variableAssignments);
                }
                else
                {
                    remainingCombinations.Add(variableAssignments);
                }
            }

            if (computeSatisfyingCombinations) {

                // Add new variable assignments to Satisfying and ALL combinations (including the remaining) if not already present in parse tree.
                foreach (var newAssignment in newVariableAssignments)
                {
                    bool matched = false;

                    foreach (var variableTerm in this.variableTerms)
                    {
                        if (variableTerm.Name.Equals(newAssignment.Name))
                        {
                            matched = true;
                            break;
                        }
                    }


                    if (!matched)
                    {
                        // Empty lists are skipped because the helper would otherwise create
                        // combinations from this assignment's values alone.
                        if (satisfyingCombinations.Count > 0)
                        {
                            AddNewVariableAssignmentToCombinations(ref satisfyingCombinations, newAssignment);
                        }

                        // Add to remaining combinations.
                        if (remainingCombinations.Count > 0)
                        {
                            AddNewVariableAssignmentToCombinations(ref remainingCombinations, newAssignment);
                        }
                    }
                }
            }
            else
            {
                satisfyingCombinations = null;
            }


            return truthValue;
        }

        /// <summary>
        /// Extends the combination list with one variable. A contextual function variable, or one
        /// with a single value, is appended to each existing combination in place (with a null
        /// value for the contextual kind), after creating one empty combination if there were none.
        /// Otherwise the result is the cartesian product: 2 combinations and 3 values give 6,
        /// ordered as all copies with the first value, then the second, then the third. A regular
        /// variable with no values leaves an empty list.
        /// </summary>
        void AddNewVariableAssignmentToCombinations(ref List<VariableValueList> satisfyingCombinations, VariableAssignment va)
        {
            // Multiply the number of combinations by number of values.
            var newValuesCount = va.Values.Count;

            if (va.VariableType == OaBoolExpParser.VariableType.ContextualFunctionRefVariable || newValuesCount == 1)
            {

                if (satisfyingCombinations.Count == 0)
                {
                    VariableValueList newSatVarAssignment = new VariableValueList();
                    satisfyingCombinations.Add(newSatVarAssignment);
                }


                foreach (var satCombination in satisfyingCombinations)
                {
                    if (va.VariableType == OaBoolExpParser.VariableType.ContextualFunctionRefVariable)
                    {
                        satCombination.assignments.Add(new VariableValueAssignment(va.Name, null));
                    }
                    else
                    {
                        satCombination.assignments.Add(new VariableValueAssignment(va.Name, va.Values[0]));
                    }
                }

                return;
            }

            if (satisfyingCombinations.Count == 0)
            {
                foreach (var v in va.Values)
                {
                    VariableValueList newSatVarAssignment = new VariableValueList();
                    newSatVarAssignment.assignments.Add(new VariableValueAssignment(va.Name, v));
                    satisfyingCombinations.Add(newSatVarAssignment);
                }

                return;
            }

            var newSatisfyingCombinations = new List<VariableValueList>();
            
            foreach (var v in va.Values)
            {
                // make a deep copy of the previous satisfying combinations.
                var oldSatCombs = new List<VariableValueList>();
                foreach (var s in satisfyingCombinations)
                {
                    var newCombi = new VariableValueList();
                    foreach (var pair in s.assignments)
                    {
                        newCombi.assignments.Add(new VariableValueAssignment(pair.Name, pair.ValueOrNull));
                    }
                    oldSatCombs.Add(newCombi);
                }

                // One assignment object is shared by every copy made for this value, whereas the
                // earlier pairs get a new object per copy.
                var newAssignment = new VariableValueAssignment(va.Name, v);
                foreach (var z in oldSatCombs)
                {
                    z.assignments.Add(newAssignment);

                    newSatisfyingCombinations.Add(z);
                }
            }

            // Reassigning through ref replaces the caller's list variable, unlike the in-place
            // path above.
            satisfyingCombinations = newSatisfyingCombinations;
        }

        /// <summary>
        /// Evaluates the encoded expression from Parse for one combination through
        /// FunctionSymbolEvaluator, together with the three term lists; Parse must have run first.
        /// </summary>
        Boolean EvaluateCombination(VariableValueList combination, IContextualFunctionEvaluator evaluatorImpl, ILoggingContext parentLoggingContext = null)
        {
            String currentEvaluatableExpression = this.PreCompiledExpressionString;

            var fe = new FunctionSymbolEvaluator(combination, currentEvaluatableExpression, this.stringLiteralTerms, this.variableTerms, this.functionTerms);
            var eval = fe.Evaluate(evaluatorImpl, parentLoggingContext);

            parentLoggingContext?.Trace($"Eval={currentEvaluatableExpression}");

            parentLoggingContext?.Trace($"Eval={eval.ToString()}");

            return eval;
        }
    }
}
