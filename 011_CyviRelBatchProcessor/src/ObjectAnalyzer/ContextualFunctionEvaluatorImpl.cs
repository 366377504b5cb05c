/*
 * Evaluates the named extension functions that a boolean expression parser calls, each with a list
 * of arguments that may be literal strings or evaluated metadata suggestions. EvaluateFunction
 * dispatches by name to one method per function and throws a parser exception for any other name.
 * Every function draws its context from the RuntimeEnvironment given at construction. PII reads
 * the suggestions of the $Extractor variable, Lang and AppearsIn scan the request's file contents,
 * and HasSomePropertyValue scans the target object's existing property values. Matches and
 * MatchesLiteral share one argument parser and test only text taken from their arguments.
 */
using MfOaBoolExpParser;
using OaBoolExpParser;
using CyviRel.BatchProcessor.ObjectAnalyzer.Configuration;
using CyviRel.Extensibility.IntelligenceServices;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyviRel.BatchProcessor.ObjectAnalyzer
{
	/// <summary>
	/// These are funcitons that take their arguments as 
	/// list of LiteralSpecialOrMdsValu objects (LiteralSpecialOrMdsValue type) - meaning, that both literal values (e.g. quoted strings) and metadata suggestion -obejcts can be passed to these functions as parameters.
	/// </summary>
	internal class ContextualFunctionEvaluatorImpl: IContextualFunctionEvaluator
	{
		/// <summary>
		/// These are the function names as they must appear in expressions. The string switch
		/// compares them ordinally and case-sensitively, so a name such as "matches" falls through
		/// to the default branch.
		/// </summary>
		private const string FunctionMatches = "Matches";
		private const string FunctionMatchesLiteral = "MatchesLiteral";
		private const string FunctionLang = "Lang";
		private const string FunctionHasSomePropertyValue = "HasSomePropertyValue";
		private const string FunctionAppearsIn = "AppearsIn";
		private const string FunctionPii = "PII";

		/// <summary>
		/// The regex timeout is in seconds. Matches uses it when no positive per-call timeout is
		/// given, and every file-content search made for AppearsIn uses it.
		/// </summary>
		private readonly int regexTimeout = 60;

		internal RuntimeEnvironment runtimeEnvironment;

		public ContextualFunctionEvaluatorImpl(RuntimeEnvironment runtimeEnvironment)
		{
			this.runtimeEnvironment = runtimeEnvironment;
		}

		public bool EvaluateFunction(string functionName, List<LiteralSpecialOrMdsValue> arguments)
		{
			switch (functionName) {
				case FunctionMatches: { return Matches(functionName, arguments); }
				case FunctionMatchesLiteral: { return MatchesLiteral(functionName, arguments); }
				case FunctionLang: { return Lang(functionName, arguments); }
				case FunctionHasSomePropertyValue: { return HasSomePropertyValue(functionName, arguments); }
				case FunctionAppearsIn: { return AppearsIn(functionName, arguments); }
				case FunctionPii: { return Pii(functionName, arguments); }
				default: { throw new MfObjectAnalyzerParserException("Call to a non-implemented parser extension function " + functionName + "."); }
			}
		}

		public bool Pii(string functionName, List<LiteralSpecialOrMdsValue> args)
		{
			// Returns true when any suggestion of the $Extractor variable has a Type equal to the
			// first argument's literal string value. Neither the argument count nor the argument
			// kind is checked, so args[0] must exist.
			var extractor = runtimeEnvironment.GetVariableValue("$Extractor");
			foreach (var mdSuggestion in extractor.Suggestions) {
				if (args[0].StringLiteralValue == mdSuggestion.Type) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Regular expression test of the text; the optional third argument bounds the match in
		/// milliseconds, otherwise the evaluator's regex timeout does.
		/// </summary>
		public bool Matches(string functionName, List<LiteralSpecialOrMdsValue> args)
		{
			ParseVariablesAndTimeoutForMatchesImpls(functionName, args, out string source, out string pattern, out int timeoutInMs);
			// A third argument of "500" gives a 500 ms bound, while "0", "-5" or no third argument
			// falls back to regexTimeout, which is 60 seconds. If the bound is exceeded,
			// Regex.IsMatch throws RegexMatchTimeoutException.
			var timeout = timeoutInMs > 0 ? TimeSpan.FromMilliseconds(timeoutInMs) : TimeSpan.FromSeconds(regexTimeout);
			return Regex.IsMatch(source, pattern, RegexOptions.None, timeout);
		}

		public bool MatchesLiteral(string functionName, List<LiteralSpecialOrMdsValue> args)
		{
			string source;
			string pattern;
			int timeoutInMs;
			ParseVariablesAndTimeoutForMatchesImpls(functionName, args, out source, out pattern, out timeoutInMs);
			// The pattern is taken literally as an ordinal substring. For example, "a.b" matches
			// only the exact text a.b, and an empty pattern matches any source.
			return source.Contains(pattern);
		}

		private void ParseVariablesAndTimeoutForMatchesImpls(string functionName, List<LiteralSpecialOrMdsValue> args, out string source, out string pattern, out int timeoutInMs)
		{
			// The outputs are assigned first so that they are definitely assigned on every path,
			// including the paths that throw below.
			source = "";
			pattern = "";
			timeoutInMs = 0;
			if (args.Count != 2 && args.Count != 3) {
				throw new MfObjectAnalyzerParserException("Incorrect number of arguments for the function " + functionName + ". Expecting 2 or 3 arguments.");
			}
			// This is an exact type comparison, so an instance of a class derived from
			// TextValueMetadataSuggestion is rejected here as well.
			if (args[0].Type != LiteralSpecialOrMdsValueType.MetadataSuggestion || args[0].MetadataSuggestionValue.GetType() != typeof(TextValueMetadataSuggestion)) {
				throw new MfObjectAnalyzerParserException("Incorrect first argument for the function " + functionName + ". Expecting variable with a text value.");
			}
			source = ((TextValueMetadataSuggestion)args[0].MetadataSuggestionValue).DisplayValue;
			if (args[1].Type == LiteralSpecialOrMdsValueType.MetadataSuggestion && args[1].MetadataSuggestionValue.GetType() == typeof(TextValueMetadataSuggestion)) {
				pattern = ((TextValueMetadataSuggestion)args[1].MetadataSuggestionValue).DisplayValue;
			}
			else if (args[1].Type == LiteralSpecialOrMdsValueType.LiteralString) {
				pattern = args[1].StringLiteralValue;
			}
			else {
				throw new MfObjectAnalyzerParserException("Incorrect second argument for the function " + functionName + ". Expecting a variable with a text value, or a literal string value.");
			}
			if (args.Count == 3) {
				if (args[2].Type == LiteralSpecialOrMdsValueType.LiteralString) {
					try {
						// Convert.ToInt32 throws for "abc" (FormatException) and for "99999999999"
						// (OverflowException), and both are reported as the same parser exception.
						// A null literal converts to 0, which Matches treats as "use the default
						// timeout".
						timeoutInMs = Convert.ToInt32(args[2].StringLiteralValue);
					}
					catch (Exception) {
						throw new MfObjectAnalyzerParserException("Incorrect optional third argument for the function " + functionName + ". Expecting a literal string with an integer value.");
					}
				}
				else {
					throw new MfObjectAnalyzerParserException("Incorrect optional third argument for the function " + functionName + ". Expecting a literal string with an integer value.");
				}
			}
		}

		public bool Lang(string functionName, List<LiteralSpecialOrMdsValue> args)
		{
			string languageCode = "";
			if (args.Count != 1) {
				throw new MfObjectAnalyzerParserException("Incorrect number of arguments for the function " + functionName + ". Expecting 1 argument.");
			}
			if (args[0].Type == LiteralSpecialOrMdsValueType.MetadataSuggestion && args[0].MetadataSuggestionValue.GetType() == typeof(TextValueMetadataSuggestion)) {
				languageCode = ((TextValueMetadataSuggestion)args[0].MetadataSuggestionValue).DisplayValue;
			}
			else if (args[0].Type  == LiteralSpecialOrMdsValueType.LiteralString) {
				languageCode = args[0].StringLiteralValue;
			}
			else {
				throw new MfObjectAnalyzerParserException("Incorrect first argument for the function " + functionName + ". Expecting a variable with a text value, or a literal string value.");
			}

			// Returns true at the first file whose detected language equals the code and whose
			// confidence is at least the value VariableHelper derives for HighConfidence. The
			// result is false when there are no files or when detection is unavailable.
			foreach (var fileContentSource in runtimeEnvironment.OriginalMetadataRequest.FileContents) {
				// The language-detection capability is queried again for every file through
				// GetTextLanguage.
				var languageDetectionResult = GetTextLanguage(runtimeEnvironment.Application.ApplicationContext.PermanentVault, fileContentSource);
				if (languageDetectionResult != null && languageDetectionResult.Language.Equals(languageCode) && languageDetectionResult.Confidence >= CyviRel.BatchProcessor.Helpers.VariableHelper.CalculateConfidenceFromEnum(AssertedConfidence.HighConfidence)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns null when the server vault does not report language-detection support, or when
		/// reading that capability throws. Callers therefore see null rather than an exception.
		/// </summary>
		private LanguageDetectionResult GetTextLanguage(MFilesAPI.Vault vault, IFileContentSource fileContentSource)
		{
			var isDetectTextLanguageSupported = false;

			try {
				isDetectTextLanguageSupported = DetectTextLanguageSupported(vault);
			}
			catch (Exception) {
				isDetectTextLanguageSupported = false;
			}

			return isDetectTextLanguageSupported ? fileContentSource.DetectLanguage() : null;
		}

		private bool DetectTextLanguageSupported(MFilesAPI.Vault vault)
		{
			return vault.SessionInfo.ServerVaultCapabilities.DetectTextLanguageSupported;
		}

		public bool HasSomePropertyValue(string functionName, List<LiteralSpecialOrMdsValue> args, ILoggingContext parentLoggingContext = null)
		{
			var objVer = runtimeEnvironment.OriginalMetadataRequest.TargetObject;
			// Without a target object the result is false before the arguments are validated, so
			// wrong arguments are not reported in that case.
			if (objVer == null) {
				return false;
			}

			if (args.Count != 1) {
				throw new MfObjectAnalyzerParserException("Incorrect number of arguments for the function " + functionName + ". Expecting 1 argument.");
			}

			var propertyDefAsString = "";
			if (args[0].Type == LiteralSpecialOrMdsValueType.MetadataSuggestion && args[0].MetadataSuggestionValue.GetType() == typeof(TextValueMetadataSuggestion)) {
				propertyDefAsString = ((TextValueMetadataSuggestion)args[0].MetadataSuggestionValue).DisplayValue;
			}
			else if (args[0].Type == LiteralSpecialOrMdsValueType.LiteralString) {
				propertyDefAsString = args[0].StringLiteralValue;
			}
			else {
				throw new MfObjectAnalyzerParserException("Incorrect first argument for the function " + functionName + ". Expecting a variable with a text value, or a literal string value.");
			}

			var propertyDefAsInt = -1;
			//Try to parse a number.
			if (propertyDefAsString.All(c => char.IsDigit(c))) {
				try {
					propertyDefAsInt = Convert.ToInt32(propertyDefAsString);
				}
				catch (Exception) {
					//Ok, parsing was not successful.
				}
			}

			//Unmanaged objects are not checked for the class property (PropertyDef = 100) when it is given by number.
			if (propertyDefAsInt == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass && objVer.ObjID.IsUnmanaged()) {
				return false;
			}

			//Properties, first check if the propertyDefName can be "translated" to an propert def id by inverse lookup to th emetad atastructure.
			var existingMetadata = runtimeEnvironment.OriginalMetadataRequest.ExistingMetadata;
			// The existing metadata collection is indexed from 1, which sets the loop bounds. When
			// matching by ID, a property counts only if its unlocalized text is non-empty. When
			// matching by name, an exact def name match is enough even if the value is empty.
			for (int i = 1; i <= existingMetadata.Count; i++) {
				var propertyValue = existingMetadata[i];
				if (propertyDefAsInt != -1) {
					if (propertyValue.PropertyDef == propertyDefAsInt && !string.IsNullOrEmpty(propertyValue.GetValueAsUnlocalizedText())) {
						return true;
					}
				}
				else {
					if (runtimeEnvironment.GetPropertyDef(propertyValue.PropertyDef, parentLoggingContext).Name.Equals(propertyDefAsString)) {
						return true;
					}
				}
			}
			return false;
		}

		public bool AppearsIn(string functionName, List<LiteralSpecialOrMdsValue> args)
		{
			//Ensure that there are two arguments.
			if (args.Count != 2) {
				throw new MfObjectAnalyzerParserException("Incorrect number of arguments for the function " + functionName + ". Expecting 2 arguments.");
			}

			//Check that the first argument is of type MetadataSuggestion.
			if (args[0].Type != LiteralSpecialOrMdsValueType.MetadataSuggestion) {
				throw new MfObjectAnalyzerParserException("Wrong kind of first argument for the function " + functionName + ". Expecting evaluated MetadataSuggestion type.");
			}

			//Check that the second argument is of type MetadataSuggestion.
			if (args[1].Type != LiteralSpecialOrMdsValueType.MetadataSuggestion) {
				throw new MfObjectAnalyzerParserException("Wrong kind of reference argument (the 2rd arg) for the function" + functionName + ". Expecting evaluated MetadataSuggestion value.");
			}

			if (!(args[0].MetadataSuggestionValue is TextValueMetadataSuggestion) || !(args[1].MetadataSuggestionValue is TextValueMetadataSuggestion)) {
				throw new MfObjectAnalyzerParserException("Wrong type of arguments for the function" + functionName + ". Expecting evaluated TextValueMetadataSuggestions.");
			}

			var criteriaMetadataSuggestion = (TextValueMetadataSuggestion)args[0].MetadataSuggestionValue;
			var dataSourceMetadataSuggestion = (TextValueMetadataSuggestion)args[1].MetadataSuggestionValue;

			// Each line of the second argument's display text is a regex template in which the
			// (?<value>) marker divides a prefix from a postfix. The escaped criterion is inserted
			// between them, so the line "Ref:\s*(?<value>)\b" with the criterion "A.1" gives
			// "Ref:\s*A\.1\b". A line without the marker appends the criterion, and any text after
			// a second marker is dropped.
			using (var sr = new System.IO.StringReader(dataSourceMetadataSuggestion.DisplayValue)) {
				var line = string.Empty;
				do {
					line = sr.ReadLine();
					if (line != null) {
						// Empty pieces are kept, so for a line starting with the marker, such as
						// "(?<value>)X", the prefix is empty and the piece "X" becomes the postfix.
						var splitSuggestion = line.Split(new string[] { "(?<value>)" }, StringSplitOptions.None);
						var prefix = "";
						var postfix = "";

						if (splitSuggestion.Length > 0) {
							prefix = splitSuggestion[0];
						}
						if (splitSuggestion.Length >= 2) {
							postfix = splitSuggestion[1];
						}

						// Without annotations, the criterion's display value is used, and continue
						// moves on to the next line through the loop condition.
						if (criteriaMetadataSuggestion.Annotations == null) {
							if (!FileContentSourceMatches(prefix + Regex.Escape(criteriaMetadataSuggestion.DisplayValue) + postfix)) {
								continue;
							}
							return true;
						}

						// With annotations, the covered text of each annotation is tried in place
						// of the display value. An empty annotation list therefore tries nothing
						// on any line, and the function returns false.
						if (criteriaMetadataSuggestion.Annotations.Count > 0) {
							foreach (var a in criteriaMetadataSuggestion.Annotations) {
								var matchCandidate = prefix + Regex.Escape(a.CoveredText) + postfix;
								if (FileContentSourceMatches(matchCandidate)) {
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
		/// Reads each file content fully as text, with int.MaxValue as the length limit, and
		/// searches it under the regexTimeout bound. The first matching file ends the search. A
		/// template line that is not a valid regex makes Regex.Match throw ArgumentException.
		/// </summary>
		private bool FileContentSourceMatches(string pattern)
		{
			foreach (var c in runtimeEnvironment.OriginalMetadataRequest.FileContents) {
				if (Regex.Match(c.GetAsText(int.MaxValue), pattern, RegexOptions.None, TimeSpan.FromSeconds(regexTimeout)).Success) {
					return true;
				}
			}
			return false;
		}
	}

}
