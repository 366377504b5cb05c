/*
 * Extracts metadata values from text with a regular expression. The display text of the configured
 * source properties, and optionally the text of each file, is matched, and the "value" group of
 * each match is converted into a typed suggestion for the configured metadata term. When a
 * fixed-value RValue is supplied, each qualifying match emits that RValue's suggestions instead.
 * How the captured text is converted depends on the output type, and dates may be normalized
 * first.
 */
using CyviRel.Discovery.BatchProcessor.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Applications.Lib;
using MF_VAF_Framework_1.Framework.LocConf.PrivilegedMetadataSearchModule;
using MF_VAF_Framework_1.Framework.LocConf.PrivilegedMetadataSearchModule.Lib;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using MF_VAF_Framework_1.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.IntelligenceServices.Conditions.Objects;
using CyviRel.Extensibility.IntelligenceServices;
using MF_VAF_Framework_1.Framework.Basics.CbnActionsDependentOnInnerCbns2;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using MF_VAF_Framework_1.Framework.LocConf.EasyMetadataAccess;
using CyviRel.Extensibility.Framework.Terminologies;

namespace CyviRel.Discovery.ObjectAnalyzer
{
	// Metadata Extraction from Text Rule
	// Checks for 'rule' string matched in 'source text of metadata value', 
	// captures 'value' group and adds it to 'data type' 'target metadata'
	// optionally the metadata-add step can be passed if the 'rule' is matched
	// or not
	public class ValueExtractionRValue : RValue
	{
		/// <summary>
		/// These are property definition IDs looked up in the request's existing metadata. An ID
		/// whose property is not found there is skipped.
		/// </summary>
		private readonly int[] sourcePropertyDefIds;
		private readonly bool extractFromObjectFileContent;
		private readonly Regex regExpRule;
		private readonly RValue fixedValueCbn;
		private readonly string normalizationArgs;
		/// <summary>
		/// Used only for date output, and only when normalizationArgs is not blank.
		/// </summary>
		private readonly Normalizer normalizer = new Normalizer(null);
		private readonly string metadataTerm;
		private readonly MetadataSuggestionType metadataSuggestionOutputType;

		public enum MetadataSuggestionType
		{
			Boolean,
			Date,
			Integer,
			Real,
			Text
		}

		public ValueExtractionRValue(int[] sourcePropertyDefIds, bool extractFromFileContent, string regExpRuleText, RValue fixedValueCbn, string normalizationArgs, MetadataSuggestionType outputType, string metadataTerm, int regexTimeout)
		{
			this.sourcePropertyDefIds = sourcePropertyDefIds;
			this.extractFromObjectFileContent = extractFromFileContent;
			this.fixedValueCbn = fixedValueCbn;
			this.normalizationArgs = normalizationArgs;
			this.metadataSuggestionOutputType = outputType;
			this.metadataTerm = metadataTerm;

			// The regex is built once. Singleline lets "." match newlines, so a pattern can span
			// lines. regexTimeout is in seconds and bounds each match operation; if it is
			// exceeded, matching throws RegexMatchTimeoutException.
			this.regExpRule = new Regex(regExpRuleText, RegexOptions.Singleline, TimeSpan.FromSeconds(regexTimeout));
		}

		public override Task PopulateThesaurus(Extensibility.Applications.IOperationContext operationContext, SimpleThesaurus thesaurus)
		{
			// Returns an already-completed task and adds nothing to the thesaurus.
			return Task.FromResult(true); //Not needed in new implementation
		}

		/// <summary>
		/// Suggestions from the source properties come first, in the order of sourcePropertyDefIds,
		/// followed by those from file contents, all in one collection.
		/// </summary>
		public override MetadataResult GetValueRef(RuntimeEnvironment runtimeEnvironment)
		{
			var resultSuggestions = new MetadataSuggestionCollection();

			foreach (int sourcePropertyDefId in this.sourcePropertyDefIds)
			{
				MFilesAPI.PropertyValue srcProperty = runtimeEnvironment.OriginalMetadataRequest.ExistingMetadata.SearchForPropertyEx(sourcePropertyDefId, true);
				if (srcProperty != null)
				{
					string inputText = srcProperty.Value.DisplayValue;
					foreach (MetadataSuggestion item in this.ExtractDataForText(runtimeEnvironment, inputText))
					{
						resultSuggestions.Add(item);
					}
				}
			}

			if (this.extractFromObjectFileContent)
			{
				foreach (IFileContentSource fileInfo in runtimeEnvironment.OriginalMetadataRequest.FileContents)
				{
					string inputText = fileInfo.GetAsText(int.MaxValue);
					// ExtractDataForText is lazy, so regex matching and parsing run while this
					// loop enumerates, and any parse exception surfaces here.
					foreach (MetadataSuggestion item in this.ExtractDataForText(runtimeEnvironment, inputText))
					{
						resultSuggestions.Add(item);
					}
				}
			}

			return new MetadataResult(resultSuggestions);
		}


		private IEnumerable<MetadataSuggestion> ExtractDataForText(RuntimeEnvironment runtimeEnvironment, string inputText)
		{
			MatchCollection matcheResults = this.regExpRule.Matches(inputText);
			foreach (Match matchResult in matcheResults)
			{
				// Zero-length matches, which patterns able to match empty text can produce, are
				// skipped.
				if (matchResult.Value.Length > 0)
				{
					// The pattern must define a group named "value". A match in which that group
					// did not take part yields nothing.
					Group regExpValueGroup = matchResult.Groups["value"];
					if (regExpValueGroup.Success)
					{
						if ((fixedValueCbn != null) && (regExpValueGroup.Success))
						{

							// The fixed value is evaluated once for each qualifying match, so
							// three matches emit its suggestions three times.
							MetadataResult r = fixedValueCbn.GetValueRef(runtimeEnvironment);
							foreach (MetadataSuggestion suggestion in r.Suggestions)
							{
								yield return suggestion;
							}
						}
						else
						{
							string valueText = regExpValueGroup.Value;
							MetadataSuggestion resultSuggestion = this.ConstructMetadataSuggestionFromText(runtimeEnvironment, valueText);
							// A null result, such as a date whose normalization returned null, is
							// dropped.
							if (resultSuggestion != null)
							{
								yield return resultSuggestion;
							}
						}
					}
				}
			}

		}

		private MetadataSuggestion ConstructMetadataSuggestionFromText(RuntimeEnvironment runtimeEnvironment, string text)
		{
			switch (this.metadataSuggestionOutputType)
			{
				case MetadataSuggestionType.Boolean:
					// The trimmed text is compared without regard to case: "Yes", "TRUE" or "1"
					// give true, and "no", "False" or "0" give false. Anything else throws and
					// ends the enumeration. Every extracted suggestion gets confidence 1.
					text = text.Trim();
					if (text.Equals("yes", StringComparison.InvariantCultureIgnoreCase) || text.Equals("true", StringComparison.InvariantCultureIgnoreCase) || text.Equals("1", StringComparison.InvariantCultureIgnoreCase))
					{
						return new BooleanValueMetadataSuggestion(this.metadataTerm, true, 1);
					}
					else if (text.Equals("no", StringComparison.InvariantCultureIgnoreCase) || text.Equals("false", StringComparison.InvariantCultureIgnoreCase) || text.Equals("0", StringComparison.InvariantCultureIgnoreCase))
					{
						return new BooleanValueMetadataSuggestion(this.metadataTerm, false, 1);
					}
					else
					{
						throw new ArgumentException("Bad boolean string value '" + text + "'.");
					}



				case MetadataSuggestionType.Date:
					DateValueMetadataSuggestion dateValueSuggestion = null;

					if (!string.IsNullOrWhiteSpace(normalizationArgs))
					{
						text = this.normalizer.NormalizeValue(text, this.normalizationArgs, CultureInfo.InvariantCulture);
					}

					if (text != null)
					{
						// After any normalization, the text must be exactly in yyyy-MM-dd form, or
						// ParseExact throws FormatException.
						var dateTime = DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
						dateValueSuggestion = new DateValueMetadataSuggestion(this.metadataTerm, (ushort)dateTime.Year, (ushort)dateTime.Month, (ushort)dateTime.Day, 1);
					}
					return dateValueSuggestion;

				case MetadataSuggestionType.Integer:
					// Parsed with the invariant culture, so "42" gives 42, while "1,000" or text
					// with letters around the number throws.
					int intValue = int.Parse(text, CultureInfo.InvariantCulture);
					return new IntValueMetadataSuggestion(this.metadataTerm, intValue, 1);
				case MetadataSuggestionType.Real:
					// The invariant culture uses "." as its decimal separator, so "2.5" parses as
					// two and a half.
					double realValue = double.Parse(text, CultureInfo.InvariantCulture);
					return new DoubleValueMetadataSuggestion(this.metadataTerm, realValue, 1);
				case MetadataSuggestionType.Text:
					// The captured text is used as is, without trimming.
					return new TextValueMetadataSuggestion(this.metadataTerm, text, 1);
				default:
					throw new ArgumentException("Unspecified 'metadataSuggestionOutputType'");

			}
		}

		/// <summary>
		/// Returns a culture for the detected file language only when the detection confidence is
		/// above 0.5 and the language is known. Otherwise, or when no file is given, it returns the
		/// invariant culture.
		/// </summary>
		private CultureInfo GetCultureFromFileLanguage(RuntimeEnvironment runtimeEnvironment, string text, IFileContentSource fileForLanguageDetectionCbn)
		{
			if (fileForLanguageDetectionCbn != null)
			{
				LanguageDetectionResult languageDetectionResult = fileForLanguageDetectionCbn.DetectLanguage();

				if (languageDetectionResult.Confidence > 0.5 && languageDetectionResult.Language != LanguageDetectionResult.Unknown.Language)
				{
					// The detected language is used for formatting the dates and numbers.
					return CultureInfo.CreateSpecificCulture(languageDetectionResult.Language);
				}
			}
			return CultureInfo.InvariantCulture;
		}

		private CultureInfo GetCurrentUserVaultCulture(RuntimeEnvironment runtimeEnvironment)
		{
			//this gets the current user vault language
			var languageId = runtimeEnvironment.OperationContext.TransactionVault.SessionInfo.Language;
			// The session's language ID is looked up among the vault languages. An empty language
			// code, or a code .NET does not recognise, ends the search and falls back to the
			// invariant culture.
			foreach (MFilesAPI.Language lang in runtimeEnvironment.OperationContext.TransactionVault.VaultLanguages)
			{
				if (lang.ID == languageId)
				{
					if (string.IsNullOrEmpty(lang.LanguageCode))
					{
						break;
					}

					try
					{
						return CultureInfo.GetCultureInfo(lang.LanguageCode);
					}
					catch (CultureNotFoundException)
					{
						break;
					}
				}

			}
			return CultureInfo.InvariantCulture;
		}
	}
}
