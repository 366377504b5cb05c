/*
 * Evaluates the named functions a parsed rule expression calls, and each one answers true or false
 * for the object being analyzed. EvaluateFunction routes each call by exact name to one of five
 * evaluators. Each evaluator checks its argument count and argument kinds and throws
 * MfObjectAnalyzerParserException when they don't fit. All evaluators read their input from the
 * shared runtimeEnvironment: the $Extractor variable's suggestions, the original metadata
 * request's files, target object and existing property values, and the transaction vault.
 * AppearsIn builds regular expressions and tests them against each file's text under a fixed
 * timeout, while MatchesLiteral does a plain substring check.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using MfOaBoolExpParser;
using OaBoolExpParser;
using SolviVio.Common;
using CyviRel.Discovery.Helpers;

namespace CyviRel.Discovery.ObjectAnalyzer
{
    // Contextual variable functions
    class ContextualFunctionEvaluatorImpl : IContextualFunctionEvaluator
    {
        /// <summary>
        /// Source of every input the evaluators read: variables, the original metadata request, the
        /// operation context and property definitions. The constructor sets it.
        /// </summary>
        internal RuntimeEnvironment runtimeEnvironment;

        // list of defined contextual functions
        private const string FunctionMatchesLiteral = "MatchesLiteral";
        private const string FunctionLang = "Lang";
        private const string FunctionHasSomePropertyValue = "HasSomePropertyValue";
        private const string FunctionAppearsIn = "AppearsIn";
        private const string FunctionPii = "PII";
        // timeout limit in seconds for regular expression matching
        private readonly int regexTimeout = 60;

        public ContextualFunctionEvaluatorImpl(RuntimeEnvironment runtimeEnvironment)
        {
            this.runtimeEnvironment = runtimeEnvironment;
        }

        // The evaluate function - selects and calls one of the defined functions
        public bool EvaluateFunction(string functionName, List<LiteralSpecialOrMdsValue> arguments)
        {
            // A string switch compares ordinally and case-sensitively, so an expression that calls
            // "lang" instead of "Lang" falls to the default branch and throws.
            switch (functionName)
            {
                case FunctionMatchesLiteral:
                    return MatchesLiteral(functionName, arguments);
                case FunctionLang:
                    return Lang(functionName, arguments);
                case FunctionHasSomePropertyValue:
                    return HasSomePropertyValue(functionName, arguments);
                case FunctionAppearsIn:
                    return AppearsIn(functionName, arguments);
                case FunctionPii:
                    return Pii(functionName, arguments);
                default:
                    throw new MfObjectAnalyzerParserException(
                        $"Call to a non-implemented parser extension function {functionName}.");
            }
        }

        /// <summary>
        /// Returns true when any suggestion of the $Extractor variable has a Type equal to the
        /// first argument's string literal. For example, the literal "Email" matches a suggestion
        /// whose Type is "Email". The == comparison is ordinal and case-sensitive, and a variable
        /// with no suggestions yields false.
        /// </summary>
        public bool Pii(string functionName, List<LiteralSpecialOrMdsValue> args)
        {
            foreach (MetadataSuggestion dextractorResultsForFile in runtimeEnvironment
                         .GetVariableValue("$Extractor")
                         .Suggestions)
            {
                if (args[0].StringLiteralValue == dextractorResultsForFile.Type)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the shared argument parsing and then tests whether the pattern text occurs verbatim
        /// in the source. String.Contains is ordinal and case-sensitive, so "Inv" matches "Invoice
        /// 12" but "inv" does not. An empty pattern always matches.
        /// </summary>
        public bool MatchesLiteral(string functionName, List<LiteralSpecialOrMdsValue> args)
        {
            ParseVariablesAndTimeoutForMatchesImpls(functionName, args, out var source, out var pattern,
                out var timeoutInMs);
            return source.Contains(pattern);
        }
        
        /// <summary>
        /// Accepts two or three arguments. The first must be a variable whose suggestion is exactly
        /// a TextValueMetadataSuggestion; the GetType equality rejects subclasses. The second may
        /// be such a variable or a string literal, and the optional third must be a string literal
        /// holding an integer. The out values start as empty strings and zero, so a two-argument
        /// call leaves timeoutInMs at 0.
        /// </summary>
        private void ParseVariablesAndTimeoutForMatchesImpls(string functionName, List<LiteralSpecialOrMdsValue> args,
            out string source, out string pattern, out int timeoutInMs)
        {
            source = "";
            pattern = "";
            timeoutInMs = 0;

            if (args.Count != 2 && args.Count != 3)
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect number of arguments for the function {functionName}. Expecting 2 or 3 arguments.");
            }

            if (args[0].Type != LiteralSpecialOrMdsValueType.MetadataSuggestionValue ||
                args[0].MetadataSuggestionValue.GetType() != typeof(TextValueMetadataSuggestion))
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect first argument for the function {functionName}. Expecting variable with a text value.");
            }
            // first variable is the input text
            source = ((TextValueMetadataSuggestion)args[0].MetadataSuggestionValue).DisplayValue;

            if (args[1].Type == LiteralSpecialOrMdsValueType.MetadataSuggestionValue &&
                args[1].MetadataSuggestionValue.GetType() == typeof(TextValueMetadataSuggestion))
            {
                // the second variable is the pattern taken from the variable value
                pattern = ((TextValueMetadataSuggestion)args[1].MetadataSuggestionValue).DisplayValue;
            }
            else if (args[1].Type == LiteralSpecialOrMdsValueType.StringLiteral)
            {
                // the second variable is itself the pattern
                pattern = args[1].StringLiteralValue;
            }
            else
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect second argument for the function {functionName}. Expecting a variable with a text value, or a literal string value.");
            }

            if (args.Count == 3)
            {
                if (args[2].Type == LiteralSpecialOrMdsValueType.StringLiteral)
                {
                    try
                    {
                        // Text such as "abc" or "99999999999" makes Convert.ToInt32 throw a format
                        // or overflow error. The catch below rethrows it as the parser exception.
                        timeoutInMs =
                            Convert.ToInt32(args[2].StringLiteralValue);
                    }
                    catch (Exception)
                    {
                        throw new MfObjectAnalyzerParserException(
                            $"Incorrect optional third argument for the function {functionName}. Expecting a literal string with an integer value.");
                    }
                }
                else
                {
                    throw new MfObjectAnalyzerParserException(
                        $"Incorrect optional third argument for the function {functionName}. Expecting a literal string with an integer value.");
                }
            }
        }
        
        /// <summary>
        /// True when any file in the request is detected as the given language with at least the
        /// confidence that HighConfidence maps to. The argument may be a text variable or a string
        /// literal. It is compared to the detected Language with case-sensitive equality, so it
        /// must match the detector's output exactly. With no files, or when detection is
        /// unavailable, the result is false.
        /// </summary>
        public bool Lang(string functionName, List<LiteralSpecialOrMdsValue> args)
        {
            string languageNameCode = "";
            if (args.Count != 1)
            {
                 throw new MfObjectAnalyzerParserException(
                    $"Incorrect number of arguments for the function {functionName}. Expecting 1 argument.");
            }

            if (args[0].Type == LiteralSpecialOrMdsValueType.MetadataSuggestionValue
                && args[0].MetadataSuggestionValue.GetType() == typeof(TextValueMetadataSuggestion))
            {
                languageNameCode = ((TextValueMetadataSuggestion)args[0].MetadataSuggestionValue).DisplayValue;
                    
            }
            else if (args[0].Type == LiteralSpecialOrMdsValueType.StringLiteral)
            {
                languageNameCode = args[0].StringLiteralValue;
            }
            else
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect first argument for the function {functionName}. Expecting a variable with a text value, or a literal string value.");
            }

            IEnumerable<IFileContentSource> contentSources = runtimeEnvironment.OriginalMetadataRequest.FileContents;
            foreach (var file in contentSources)
            {
                CyviRel.Extensibility.IntelligenceServices.LanguageDetectionResult
                    textLanguage = GetTextLanguage(runtimeEnvironment.OperationContext.TransactionVault, file);
                float confidencefromEnum =
                    VariableHelper.CalculateConfidenceFromEnum(AssertedConfidence.HighConfidence);
                // textLanguage is null when detection is unsupported. The ?. together with == true
                // turns that case into false instead of a dereference error.
                if (textLanguage?.Language.Equals(languageNameCode) == true &&
                    textLanguage.Confidence >= confidencefromEnum)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the vault's language-detection capability for each file. Any exception from the
        /// capability lookup counts as "not supported", so the caller gets null rather than an
        /// error.
        /// </summary>
        private LanguageDetectionResult GetTextLanguage(Vault vault, CyviRel.Extensibility.IntelligenceServices.IFileContentSource fileContentSource)
        {
            bool detectTextLanguageSupported;
            try
            {
                detectTextLanguageSupported = DetectTextLanguageSupported(vault);
            }
            catch (Exception)
            {
                detectTextLanguageSupported = false;
            }

            if (detectTextLanguageSupported)
                return fileContentSource.DetectLanguage();
            else
                return null;
        }

        private bool DetectTextLanguageSupported(Vault vault)
        {
            return vault.SessionInfo.ServerVaultCapabilities.DetectTextLanguageSupported;
        }

        // HasSomePropertyValue evaluating function
        public bool HasSomePropertyValue(string functionName, List<LiteralSpecialOrMdsValue> args)
        {
            // This check runs before the argument count check, so a request without a target
            // object yields false even for a malformed call.
            ObjVer targetObject = runtimeEnvironment.OriginalMetadataRequest.TargetObject;
            if (targetObject == null)
            {
                return false;
            }

            if (args.Count != 1)
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect number of arguments for the function {functionName}. Expecting 1 argument.");
            }

            string propertyNameOrId = "";
            if (args[0].Type == LiteralSpecialOrMdsValueType.MetadataSuggestionValue
                && args[0].MetadataSuggestionValue.GetType() == typeof(TextValueMetadataSuggestion))
            {
                propertyNameOrId = ((TextValueMetadataSuggestion)args[0].MetadataSuggestionValue).DisplayValue;
            }
            else if (args[0].Type == LiteralSpecialOrMdsValueType.StringLiteral)
            {
                propertyNameOrId = args[0].StringLiteralValue;
            }
            else
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect first argument for the function {functionName}. Expecting a variable with a text value, or a literal string value.");
            }

            // a numeric argument is a property definition id, otherwise it is a property name
            int propertyDefId = -1;
            // All() is true for an empty string, and char.IsDigit also accepts non-ASCII digits.
            // In those cases, or for a value above Int32 range such as "99999999999",
            // Convert.ToInt32 throws. The empty catch then leaves propertyDefId at -1, and the
            // text is looked up as a property name. An input of "25" becomes id 25.
            if (propertyNameOrId.All(char.IsDigit))
            {
                try
                {
                    propertyDefId = Convert.ToInt32(propertyNameOrId);
                }
                catch (Exception)
                {
                }
            }

            // Property definition 100 on a target whose ObjID reports IsUnmanaged() returns false
            // without scanning the existing metadata.
            if (propertyDefId == 100 && targetObject.ObjID.IsUnmanaged())
            {
                return false;
            }

            PropertyValues existingMetadata = runtimeEnvironment.OriginalMetadataRequest.ExistingMetadata;
            // The PropertyValues collection is walked from index 1 to Count inclusive.
            for (int i = 1; i <= existingMetadata.Count; i++)
            {
                PropertyValue propertyValue = existingMetadata[i];
                // When matching by id, the entry must also have non-empty unlocalized text, so a
                // property that is present but blank does not count. When matching by name, only
                // the definition's Name is compared, case-sensitively. GetPropertyDef is called
                // once per entry until a match is found.
                if (propertyDefId != -1)
                {
                    if (propertyValue.PropertyDef == propertyDefId &&
                        !string.IsNullOrEmpty(propertyValue.GetValueAsUnlocalizedText()))
                    {
                        return true;
                    }
                }
                else if (runtimeEnvironment.GetPropertyDef(propertyValue.PropertyDef).Name.Equals(propertyNameOrId))
                {
                    return true;
                }
            }

            return false;
        }

        // AppearsIn evaluating function
        public bool AppearsIn(string functionName, List<LiteralSpecialOrMdsValue> args)
        {
            if (args.Count != 2)
            {
                throw new MfObjectAnalyzerParserException(
                    $"Incorrect number of arguments for the function {functionName}. Expecting 2 arguments.");
            }

            if (args[0].Type != LiteralSpecialOrMdsValueType.MetadataSuggestionValue)
            {
                throw new MfObjectAnalyzerParserException(
                    $"Wrong kind of first argument for the function {functionName}. Expecting evaluated MetadataSuggestion type.");
            }
            if (args[1].Type != LiteralSpecialOrMdsValueType.MetadataSuggestionValue)
            {
                throw new MfObjectAnalyzerParserException(
                    $"Wrong kind of reference argument (the 2rd arg) for the function{functionName}. Expecting evaluated MetadataSuggestion value.");
            }

            if (!(args[0].MetadataSuggestionValue is TextValueMetadataSuggestion) ||
                !(args[1].MetadataSuggestionValue is TextValueMetadataSuggestion))
            {
                throw new MfObjectAnalyzerParserException(
                    $"Wrong type of arguments for the function{functionName}. Expecting evaluated TextValueMetadataSuggestions.");
            }

            TextValueMetadataSuggestion firstParam =
                (TextValueMetadataSuggestion)args[0].MetadataSuggestionValue;
            var secondPgrm = (TextValueMetadataSuggestion)args[1].MetadataSuggestionValue;
            using (var sReader = new StringReader(secondPgrm.DisplayValue))
            {
                var line = string.Empty;
                do
                {
                    line = sReader.ReadLine();

                    if (line != null)
                    {
                        // The literal text (?<value>) marks where the value goes, and splitting
                        // removes it, so the assembled pattern has no named group. For the line
                        // "Ref: (?<value>)\b" and the value "A.1", patternBefore is "Ref: ",
                        // patternAfter is "\b" and the pattern becomes "Ref: A\.1\b". A line
                        // without the marker yields one part, so the escaped value is appended to
                        // the whole line. Text after a second marker is dropped.
                        string[] sep = new[] { "(?<value>)" };
                        // Empty parts are kept, so a line starting with the placeholder has an
                        // empty patternBefore and its trailing pattern goes into patternAfter.
                        var parts = line.Split(sep, StringSplitOptions.None);
                        string patternBefore = "";
                        string patternAfter = "";
                        if (parts.Length >= 1)
                        {
                            patternBefore = parts[0];
                        }

                        if (parts.Length >= 2)
                        {
                            patternAfter = parts[1];
                        }

                        // With null annotations, the whole DisplayValue is escaped and tried.
                        // Otherwise each annotation's CoveredText is tried in turn, and an empty
                        // annotation list tries nothing for this line.
                        if (firstParam.Annotations == null)
                        {
                            var patternToMatch = patternBefore + Regex.Escape(firstParam.DisplayValue) + patternAfter;
                            if (FileContentSourceMatches(patternToMatch))
                            {
                                return true;
                            }
                        }
                        else if (firstParam.Annotations.Count > 0)
                        {
                            foreach (Annotation annotation in firstParam.Annotations)
                            {
                                string patternToMatch = patternBefore + Regex.Escape(annotation.CoveredText) +
                                                        patternAfter;
                                if (FileContentSourceMatches(patternToMatch))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                } while (line != null);
            }

            return false;
        }
        
        /// <summary>
        /// Runs the pattern against each request file's text in order and stops at the first
        /// success. Each match may run for regexTimeout (60) seconds before Regex throws
        /// RegexMatchTimeoutException. This method does not catch that exception, so it reaches
        /// AppearsIn's caller.
        /// </summary>
        private bool FileContentSourceMatches(string pattern)
        {
            foreach (var file in runtimeEnvironment.OriginalMetadataRequest.FileContents)
            {
                var result = Regex.Match(file.GetAsText(int.MaxValue), pattern, RegexOptions.None, TimeSpan.FromSeconds(regexTimeout));
                if (result.Success)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
