/*
 * Finds dates in plain text and turns each into an annotation whose value is a yyyy-MM-dd string.
 * The four language-specific public methods each hand one fixed regex and a normalization code to
 * the shared RegularExpressionMatcher. ExtractAnyDates runs its own passes in order: numeric dates
 * with four-digit years, then two-digit-year dates when the constructor enabled them, then
 * month-name dates from per-language patterns in the embedded DatePattern JSON. The numeric passes
 * decide day/month order per match, falling back first to the order most matches agree on and then
 * to the constructor default. Every candidate goes through CreateEntityAnnotation, which drops
 * out-of-range values, and one match limit is shared across all passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Date
{
	public class DateExtractor
	{
		/// <summary>
		/// Caller-facing hint for reading ambiguous numeric dates such as 05/06/2020; the
		/// constructor maps it onto Endianness.
		/// </summary>
		public enum DayMonthDateOrder
		{
			Undefined,
			DayBeforeMonth,
			MonthBeforeDay
		}
		/// <summary>
		/// Inclusive year bounds applied in CreateEntityAnnotation; a converted date whose year
		/// falls outside them is discarded.
		/// </summary>
		private readonly int minimumValidYear = 1500;
		private readonly int maximumValidYear = 3000;
		/// <summary>
		/// Timeout given to every Regex built here and to regexExtractor; it is never zero after
		/// construction.
		/// </summary>
		private readonly uint timeoutInSeconds;
		private readonly double defaultConfidence;
		private readonly string entitySourceName;
		private readonly RegularExpressionMatcher regexExtractor;
		/// <summary>
		/// Language-keyed JSON whose entries hold pattern, months and shortMonths tokens, read by
		/// ExtractAnyLongDates.
		/// </summary>
		private readonly JObject dateFormatJObject;
		/// <summary>
		/// Gates the pass in ExtractAnyDates that accepts dates whose three parts all have one or
		/// two digits.
		/// </summary>
		private readonly bool tryProcessing2DigitYears;

		/// <summary>
		/// Part order of a numeric date: LittleEndian is day-month-year, MiddleEndian is
		/// month-day-year and BigEndian is year-month-day; MixedEndian means the matches disagree,
		/// and Unknown means nothing decided it.
		/// </summary>
		private enum Endianness
		{
			LittleEndian,
			MiddleEndian,
			BigEndian,
			MixedEndian,
			Unknown
		}

		/// <summary>
		/// Order used when neither a match itself nor the majority of matches settles it; Unknown
		/// here makes ambiguous matches yield no annotation.
		/// </summary>
		private readonly Endianness defaultEndianness;

		/// <summary>
		/// Constructor for DateExtractor
		/// </summary>
		/// <param name="timeoutInSeconds">Timeout per regex for performance, defaults to 10 seconds</param>
		/// <param name="defaultDateFormat">Date Format (day/month or month/day) for 2 digit date</param>
		/// <param name="tryProcessing2DigitYears">attempt to process 2 digit years</param>
		public DateExtractor(uint timeoutInSeconds, DayMonthDateOrder defaultDateFormat = DayMonthDateOrder.Undefined, bool tryProcessing2DigitYears = false,
			double defaultConfidence = 0d, string entitySourceName = "")
		{
			// set timeout
			this.timeoutInSeconds = (timeoutInSeconds == 0) ? 10 : timeoutInSeconds;

			// reaction on 2-digit years regex
			this.tryProcessing2DigitYears = tryProcessing2DigitYears;

			// set default endianness
			if (defaultDateFormat == DayMonthDateOrder.DayBeforeMonth)
			{
				this.defaultEndianness = Endianness.LittleEndian;
			}
			else if (defaultDateFormat == DayMonthDateOrder.MonthBeforeDay)
			{
				this.defaultEndianness = Endianness.MiddleEndian;
			}
			else
			{
				// Undefined, or any other value, leaves ambiguous numeric dates unresolved.
				this.defaultEndianness = Endianness.Unknown;
			}
			this.defaultConfidence = defaultConfidence;
			this.entitySourceName = entitySourceName;

			regexExtractor = new RegularExpressionMatcher(entitySourceName)
			{
				DefaultTimeout = TimeSpan.FromSeconds(this.timeoutInSeconds),
				DefaultConfidence = defaultConfidence
			};
			// The resource is parsed as UTF-8 JSON once here, so every long-date call reuses the
			// same object.
			dateFormatJObject = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(Properties.Resources.DatePattern));
		}
		/// <summary>
		/// Extracts Finnish Date.
		/// </summary>
		/// <param name="plainText">plain text</param>
		/// <param name="annotationType">Name of the annotation type to be used</param>
		/// <param name="options">options</param>
		/// <param name="parentLoggingContext">Logging context for logging events.</param>
		public List<EntityAnnotation> ExtractFinnishDates(string plainText, string annotationType, EntityExtractionOptions options = null,
			ILoggingContext parentLoggingContext = null)
		{
			// all numeric NN.NN.NNNN.
			const string pattern = @"\b(?<value>(\d{1,2} ?\. ?\d{1,2} ?\. ?[12]\d{3}))\b";
			// Options come from ShallowClone, or are fresh defaults when none are given, before
			// the normalization code is set. The pattern allows spaces around the dots, as in 5 .
			// 6 . 2020, and only years from 1000 to 2999.
			var internalOptions = options?.ShallowClone() ?? new EntityExtractionOptions();
			internalOptions.NormalizationCode = Normalization.NormalizationCode.DateFi;
			return regexExtractor.FindMatches(pattern, plainText, annotationType, internalOptions, parentLoggingContext);
		}

		/// <summary>
		/// Extracts Finnish Written Date.
		/// </summary>
		/// <param name="plainText">plain text</param>
		/// <param name="annotationType">Name of the annotation type to be used</param>
		/// <param name="options">options</param>
		/// <param name="parentLoggingContext">Logging context for logging events.</param>
		public List<EntityAnnotation> ExtractWrittenFinnishDates(string plainText, string annotationType, EntityExtractionOptions options = null,
			ILoggingContext parentLoggingContext = null)
		{
			// (?i) makes the month stems case-insensitive, and each stem must be followed by kuu
			// or kuuta; so 5. toukokuuta 2021 matches, with the dot and the spaces optional.
			const string pattern = @"\b(?i)(?<value>(\d{1,2} ?\.? *(tammi|helmi|maalis|huhti|touko|kesä|heinä|elo|syys|loka|marras|joulu)(kuu|kuuta) *[12]\d{3}))\b";
			var internalOptions = options?.ShallowClone() ?? new EntityExtractionOptions();
			internalOptions.NormalizationCode = Normalization.NormalizationCode.DateFi;
			// Unlike the numeric Finnish method, this one sets a post-processing step in addition
			// to the Finnish normalization code.
			internalOptions.PostProcessing = EntityExtractionOptions.RegexParsePostProcessing.FinnishDatesWritten;
			return regexExtractor.FindMatches(pattern, plainText, annotationType, internalOptions, parentLoggingContext);
		}

		/// <summary> Extracts English date in US format.</summary>
		/// <param name="plainText">plain text</param>
		/// <param name="annotationType">Name of the annotation type to be used</param>
		/// <param name="options">options</param>
		/// <param name="parentLoggingContext">Logging context for logging events.</param>
		public List<EntityAnnotation> ExtractLongUsDates(string plainText, string annotationType, EntityExtractionOptions options = null,
			ILoggingContext parentLoggingContext = null)
		{
			// all numeric NN/NN/NNNN.
			const string pattern = @"\b(?<value>(\d{1,2}\/\d{1,2}\/[12]\d{3}))\b";
			// Only slash-separated dates whose four-digit year starts with 1 or 2 match, e.g.
			// 12/31/2020.
			var internalOptions = options?.ShallowClone() ?? new EntityExtractionOptions();
			internalOptions.NormalizationCode = Normalization.NormalizationCode.DateEnUs;
			return regexExtractor.FindMatches(pattern, plainText, annotationType, internalOptions, parentLoggingContext);
		}

		/// <summary> Extracts English date.</summary>
		/// <param name="plainText">plain text</param>
		/// <param name="annotationType">Name of the annotation type to be used</param>
		/// <param name="options">options</param>
		/// <param name="parentLoggingContext">Logging context for logging events.</param>
		public List<EntityAnnotation> ExtractLooseUsDates(string plainText, string annotationType, EntityExtractionOptions options = null,
			ILoggingContext parentLoggingContext = null)
		{
			// all written english, optional '1st' / '1nd' (etc.) for day, optional ',' after month.
			const string pattern = @"\b(?i)(?<value>(\d{1,2}(st|nd|rd|th)?  ?(january|february|march|april|may|june|july|august|september|october|november|december),?  ?[12]\d{3}))\b";
			// The pattern needs one space between day and month, allows a second, and allows a
			// comma after the month, so 3rd March, 2020 and 21 june 2020 both match.
			var internalOptions = options?.ShallowClone() ?? new EntityExtractionOptions();
			internalOptions.NormalizationCode = Normalization.NormalizationCode.DateEnUs;
			internalOptions.PostProcessing = EntityExtractionOptions.RegexParsePostProcessing.LooseUsDates;
			return regexExtractor.FindMatches(pattern, plainText, annotationType, internalOptions, parentLoggingContext);
		}

		/// <summary> Extracts all kind of dates, but 2 digit years are subject to setting tryProcessing2DigitYears</summary>
		/// <param name="plainText">plain text</param>
		/// <param name="documentLanguage">language</param>
		/// <param name="annotationType">Name of the annotation type to be used</param>
		/// <param name="confidence">confidence</param>
		/// <param name="matchLimit">Limit for number of entities to be found.</param>
		/// <param name="parentLoggingContext">Logging context for logging events.</param>
		public List<EntityAnnotation> ExtractAnyDates(string plainText, string documentLanguage, string annotationType, double confidence = 0.0, int? matchLimit = null,
			ILoggingContext parentLoggingContext = null)
		{
			// The same three separators build the numeric patterns and later split matched text
			// back into its parts.
			char[] dateSeparator = { '-', '/', '.' };
			List<EntityAnnotation> matchesList = new List<EntityAnnotation>();
			// A limit of zero or less returns an empty list at once; a null limit means no limit.
			if (matchLimit != null && matchLimit <= 0)
				return matchesList;
			int maxLimit = matchLimit ?? int.MaxValue;
			// Each later pass receives only the remaining budget, so the combined list never
			// exceeds maxLimit. With a limit of 3 and 2 short-date hits, the next pass may add at
			// most 1.
			matchesList.AddRange(ExtractAnyShortDates(plainText, annotationType, confidence, dateSeparator, maxLimit));
			if (matchesList.Count >= maxLimit)
				return matchesList;
			if (maxLimit - matchesList.Count <= 0)
				return matchesList;

			// Two-digit-year dates are searched only when enabled in the constructor, and always
			// before the month-name pass.
			if (tryProcessing2DigitYears == true)
			{
				matchesList.AddRange(ExtractAnyShortDates2DigitYear(plainText, annotationType, confidence, dateSeparator, maxLimit - matchesList.Count));
				if (matchesList.Count >= maxLimit)
					return matchesList;
				if (maxLimit - matchesList.Count <= 0)
					return matchesList;
			}

			// Month-name dates come last and receive whatever remains of the limit.
			matchesList.AddRange(ExtractAnyLongDates(plainText, annotationType, documentLanguage, confidence, (maxLimit - matchesList.Count), parentLoggingContext));
			return matchesList;
		}

		/// <summary>
		/// Loads month names and patterns for documentLanguage, or for en when it is null or absent
		/// from the JSON, then runs each pattern until the limit is reached.
		/// </summary>
		private List<EntityAnnotation> ExtractAnyLongDates(string plainText, string annotationType, string documentLanguage, double confidence, int matchLimit, ILoggingContext parentLoggingContext = null)
		{
			List<string> pattern;
			Dictionary<string, int> localizedMonths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, int> localizedShortMonths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var languageField = documentLanguage != null && dateFormatJObject[documentLanguage] != null ? documentLanguage : "en";

			pattern = dateFormatJObject.SelectTokens($"{languageField}.pattern").Children().Values<string>().ToList();
			// Month names map to month numbers and compare case-insensitively. For each name
			// containing Latin-1 diacritics, a stripped spelling with the same number is added
			// too, so text written without accents still resolves.
			localizedMonths = dateFormatJObject.SelectTokens($"{languageField}.months").Children().Values<JProperty>().ToDictionary(x => x.Name, x => (int)x.Value, StringComparer.OrdinalIgnoreCase);
			Dictionary<string, int> extraLocalizations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (string localized in localizedMonths.Keys)
			{
				int numberOfReplacements = 0;
				string modifiedText = localized.ReplaceDiacritics(DiacriticsExtensions.Iso8859CodePage.Latin1, out numberOfReplacements);
				if (numberOfReplacements > 0)
				{
					extraLocalizations.Add(modifiedText, localizedMonths[localized]);
				}
			}
			foreach (string loc in extraLocalizations.Keys)
			{
				localizedMonths.Add(loc, extraLocalizations[loc]);
			}
			// Short month names get the same diacritic-free additions as the full names.
			localizedShortMonths = dateFormatJObject.SelectTokens($"{languageField}.shortMonths").Children().Values<JProperty>().ToDictionary(x=>x.Name, x=> (int)x.Value, StringComparer.OrdinalIgnoreCase);
			Dictionary<string, int> extraShortLocalizations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (string localized in localizedShortMonths.Keys)
			{
				int numberOfReplacements = 0;
				string modifiedText = localized.ReplaceDiacritics(DiacriticsExtensions.Iso8859CodePage.Latin1, out numberOfReplacements);
				if (numberOfReplacements > 0)
				{
					extraShortLocalizations.Add(modifiedText, localizedShortMonths[localized]);
				}
			}
			foreach (string loc in extraShortLocalizations.Keys)
			{
				localizedShortMonths.Add(loc, extraShortLocalizations[loc]);
			}

			var matchesList = new List<EntityAnnotation>();
			// Patterns run in JSON order, each limited to the budget left after the earlier ones.
			foreach (string patternStr in pattern)
			{
				matchesList.AddRange(PerformRegexAndCreateMatches(plainText, patternStr, localizedMonths, localizedShortMonths,
					annotationType, confidence, matchLimit - matchesList.Count, parentLoggingContext));
				if (matchesList.Count >= matchLimit)
					break;
			}
			return matchesList;
		}

		/// <summary>
		/// Runs one language pattern and converts each match whose month text is a known name into
		/// yyyy-MM-dd; a timeout is logged, and the matches found until then are still returned.
		/// </summary>
		private List<EntityAnnotation> PerformRegexAndCreateMatches(string plainText, string pattern,
			Dictionary<string, int> localizedMonths, Dictionary<string, int> localizedShortMonths,
			string annotationType, double confidence, int matchLimit, ILoggingContext parentLoggingContext)
		{
			var matchesList = new List<EntityAnnotation>();
			try
			{
				var regex1 = new Regex(pattern, RegexOptions.Singleline, TimeSpan.FromSeconds(timeoutInSeconds));
				foreach (Match m in regex1.Matches(plainText))
				{
					// A match is used only when the pattern has four or five groups, group 0
					// included; the date parts are then read from the groups named d, m and y.
					if (m.Groups.Count == 4 || m.Groups.Count == 5)
					{
						var day = m.Groups["d"].Value;
						var month = m.Groups["m"].Value;
						var year = m.Groups["y"].Value;
						string convertedDate;
						// Full names are tried before short names, and month text found in neither
						// skips the match. For d=5, m=March and y=2021 with March mapped to 3, the
						// result is 2021-03-05.
						if (localizedMonths.ContainsKey(month))
						{
							convertedDate = year + '-' + localizedMonths[month].ToString("D2") + '-' + int.Parse(day).ToString("D2");
						}
						else if (localizedShortMonths.ContainsKey(month))
						{
							convertedDate = year + '-' + localizedShortMonths[month].ToString("D2") + '-' + int.Parse(day).ToString("D2");
						}
						else
						{
							continue;
						}
						AddToListIfNotNull(ref matchesList, CreateEntityAnnotation(convertedDate, m.Value, annotationType, m.Index, m.Index + m.Length, confidence));
						if (matchesList.Count >= matchLimit)
						{
							return matchesList;
						}
					}
				}
			}
			catch (RegexMatchTimeoutException)
			{
				ReportTimeoutException("PerformRegexAndCreateMatches", pattern, parentLoggingContext);
			}
			return matchesList;
		}

		/// <summary>
		/// Finds numeric dates with a four-digit year in two passes, first day/month/year or
		/// month/day/year and then year-first; each pass uses one Regex that alternates over the
		/// separators.
		/// </summary>
		private List<EntityAnnotation> ExtractAnyShortDates(string plainText, string annotationType, double confidence, char[] dateSeparator, int matchLimit)
		{
			List<EntityAnnotation> matchesList = new List<EntityAnnotation>();
			string pattern = "";

			// Find all dd.dd.yyyy, etc
			foreach (char c in dateSeparator)
			{
				pattern += (pattern.Length > 0) ? "|" : "";
				// Both separators in one alternative are the same character, so 12-05-2020 matches
				// but 12-05/2020 does not; the backslash escapes the separator inside the
				// character class.
				pattern += @"(\d{1,2}[\" + c + @"]\d{1,2}[\" + c + @"][12]\d{3})";
			}

			pattern = @"\b(?:" + pattern + @")\b";
			try
			{
				TimeSpan timeout = TimeSpan.FromSeconds(timeoutInSeconds);
				Regex regex1 = new Regex(pattern, RegexOptions.Singleline, timeout);
				MatchCollection matches = regex1.Matches(plainText);
				// The order most matches agree on is worked out over the whole collection before
				// any match is converted; disagreement, or no evidence, falls back to
				// defaultEndianness.
				Endianness predominantEndianness = ExtractDateKnowledge(matches, dateSeparator);
				if (predominantEndianness == Endianness.MixedEndian || predominantEndianness == Endianness.Unknown)
				{
					predominantEndianness = defaultEndianness;
				}
				foreach (Match m in matches)
				{
					// A match's own order wins when its numbers decide it: 25.12.2020 is day-first
					// because 25 cannot be a month, giving 2020-12-25. 05.06.2020 takes the
					// predominant order, and if that is Unknown the conversion yields null and the
					// match is dropped.
					Endianness perhapsMatchEndianness = DetectDateEndianness(m.Value, dateSeparator);
					if (perhapsMatchEndianness == Endianness.MixedEndian || perhapsMatchEndianness == Endianness.Unknown)
					{
						perhapsMatchEndianness = predominantEndianness;
					}
					AddToListIfNotNull(ref matchesList, CreateEntityAnnotation(
						ConvertDateAccordingToEndianness(perhapsMatchEndianness, m.Value, dateSeparator), m.Value, annotationType, m.Index, m.Index + m.Length, confidence));
					if (matchesList.Count >= matchLimit)
					{
						return matchesList;
					}
				}
				// Year-first matches skip detection and are always converted as BigEndian, so
				// 2020.12.25 gives 2020-12-25.
				pattern = "";
				// Find all yyy-mm-dd / yyyy.mm.dd / yyyy/mm/dd
				foreach (char c in dateSeparator)
				{
					pattern += (pattern.Length > 0) ? "|" : "";
					pattern += @"([12]\d{3}[\" + c + @"]\d{1,2}[\" + c + @"]\d{1,2})";
				}
				pattern = @"\b(?:" + pattern + @")\b";
				Regex regex2 = new Regex(pattern, RegexOptions.Singleline, timeout);
				matches = regex2.Matches(plainText);
				foreach (Match m in matches)
				{
					AddToListIfNotNull(ref matchesList, CreateEntityAnnotation(
						ConvertDateAccordingToEndianness(Endianness.BigEndian, m.Value, dateSeparator), m.Value, annotationType, m.Index, m.Index + m.Length, confidence));
					if (matchesList.Count >= matchLimit)
					{
						return matchesList;
					}
				}
			}
			catch (RegexMatchTimeoutException)
			{
				// No logging context reaches this call, so a timeout here ends the pass without
				// any log entry and keeps the matches collected so far.
				ReportTimeoutException("ExtractAnyShortDates", pattern);
			}
			return matchesList;
		}

		/// <summary>
		/// Finds dates whose three parts each have one or two digits and resolves their order as
		/// ExtractAnyShortDates does. The two-digit year is then widened by
		/// Convert2DigitYearTo4DigitYear, and a part that cannot be a year makes the match yield
		/// nothing.
		/// </summary>
		private List<EntityAnnotation> ExtractAnyShortDates2DigitYear(string plainText, string annotationType, double confidence, char[] dateSeparator, int matchLimit, ILoggingContext parentLoggingContext = null)
		{
			List<EntityAnnotation> matchesList = new List<EntityAnnotation>();
			string pattern = "";
			foreach (char c in dateSeparator)
			{
				pattern += (pattern.Length > 0) ? "|" : "";
				pattern += @"(\d{1,2}[\" + c + @"]\d{1,2}[\" + c + @"]\d{1,2})";
			}
			pattern = @"\b(?:" + pattern + @")\b";
			var timeout = TimeSpan.FromSeconds(timeoutInSeconds);
			var regex1 = new Regex(pattern, RegexOptions.Singleline, timeout);
			try
			{
				MatchCollection matches = regex1.Matches(plainText);
				Endianness predominantEndianness = ExtractDateKnowledge(matches, dateSeparator);
				if (predominantEndianness == Endianness.MixedEndian || predominantEndianness == Endianness.Unknown)
				{
					predominantEndianness = defaultEndianness;
				}
				foreach (Match m in matches)
				{
					// For 25/12/99 the last part must be a year and 25 cannot be a month, so the
					// order is day-first. For 05/06/07 no part must be a year, and because 7 is
					// not widened into a year, the match is dropped whatever order is chosen.
					Endianness perhapsMatchEndianness = DetectDateEndianness(m.Value, dateSeparator);
					if (perhapsMatchEndianness == Endianness.MixedEndian || perhapsMatchEndianness == Endianness.Unknown)
					{
						perhapsMatchEndianness = predominantEndianness;
					}
					AddToListIfNotNull(ref matchesList, CreateEntityAnnotation(
						ConvertDateAccordingToEndianness(perhapsMatchEndianness, m.Value, dateSeparator), m.Value, annotationType, m.Index, m.Index + m.Length, confidence));
					if (matchesList.Count >= matchLimit)
					{
						return matchesList;
					}
				}
			}
			catch (RegexMatchTimeoutException)
			{
				ReportTimeoutException("ExtractAnyShortDates2DigitYear", pattern, parentLoggingContext);
			}
			return matchesList;
		}

		/// <summary>
		/// Skips the nulls that CreateEntityAnnotation returns for unconvertible or out-of-range
		/// dates.
		/// </summary>
		private void AddToListIfNotNull(ref List<EntityAnnotation> matchesList, EntityAnnotation entry)
		{
			if (entry != null)
			{
				matchesList.Add(entry);
			}
		}

		/// <summary>
		/// Returns null when the date could not be converted, does not split into three integers,
		/// or has a year outside 1500–3000, a month outside 1–12 or a day outside 1–31. Otherwise
		/// the annotation value is the converted date, and its first occurrence keeps the text as
		/// matched.
		/// </summary>
		private EntityAnnotation CreateEntityAnnotation(string convertedDate, string matchedDate, string annotationType, int startIndex, int endIndex, double confidence)
		{
			if (convertedDate == null)
			{
				return null;
			}
			try
			{
				//	Year must be within certain range
				string[] numberString = convertedDate.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
				int year = int.Parse(numberString[0]);
				int month = int.Parse(numberString[1]);
				int day = int.Parse(numberString[2]);
				if (year < minimumValidYear || year > maximumValidYear || month < 1 || month > 12 || day < 1 || day > 31)
				{
					return null;
				}
			}
			catch (Exception)
			{
				return null;
			}

			var annotation = new EntityAnnotation(convertedDate, annotationType, entitySourceName, startIndex, endIndex, confidence);
			annotation.Occurrences[0].Text = matchedDate;
			return annotation;
		}

		/// <summary>
		/// Splits the matched text on the separators and reorders the parts into zero-padded
		/// yyyy-MM-dd. Unknown order, or a year part that Convert2DigitYearTo4DigitYear maps to 0,
		/// gives null.
		/// </summary>
		private string ConvertDateAccordingToEndianness(Endianness endianness, string dateString, char[] dateSeparator)
		{
			if (endianness == Endianness.Unknown)
				return null;
			string[] numberString = dateString.Split(dateSeparator, StringSplitOptions.RemoveEmptyEntries);
			int part1Int = int.Parse(numberString[0]);
			int part2Int = int.Parse(numberString[1]);
			int part3Int = int.Parse(numberString[2]);

			if (endianness == Endianness.LittleEndian) // day month year
			{
				part3Int = Convert2DigitYearTo4DigitYear(part3Int);
				if (part3Int > 0)
				{
					return part3Int.ToString("D4") + "-" + part2Int.ToString("D2") + "-" + part1Int.ToString("D2");
				}
			}
			else if (endianness == Endianness.MiddleEndian) // month day year
			{
				part3Int = Convert2DigitYearTo4DigitYear(part3Int);
				if (part3Int > 0)
				{
					return part3Int.ToString("D4") + "-" + part1Int.ToString("D2") + "-" + part2Int.ToString("D2");
				}
			}
			else // year month day
			{
				part1Int = Convert2DigitYearTo4DigitYear(part1Int);
				if (part1Int > 0)
				{
					return part1Int.ToString("D4") + "-" + part2Int.ToString("D2") + "-" + part3Int.ToString("D2");
				}
			}
			return null;
		}

		/// <summary>
		/// Values of 100 or more pass unchanged. A two-digit value that must be a year (0 or 32–99)
		/// goes into the previous century when that is at most 50 years back, and otherwise into
		/// the current one. Values 1–31 return 0, meaning no year.
		/// </summary>
		private int Convert2DigitYearTo4DigitYear(int twoDigitYear)
		{
			if (twoDigitYear >= 100)
			{
				return twoDigitYear;
			}
			if (MustBeYear(twoDigitYear))
			{
				// With the current year at 2030, tempYear is 2000: 99 gives 1999 because 2030 −
				// 1999 = 31, while 75 gives 2075 because 2030 − 1975 = 55 exceeds 50.
				int tempYear = (int)Math.Floor(DateTime.Now.Year / 100.0) * 100;
				if (DateTime.Now.Year - (tempYear - 100 + twoDigitYear) <= 50)
				{
					return tempYear - 100 + twoDigitYear;
				}
				return tempYear + twoDigitYear;
			}
			return 0;
		}

		/// <summary>
		/// Returns the single order shared by every decidable match, MixedEndian as soon as two
		/// decidable matches differ, or Unknown when no match is decidable; Unknown matches never
		/// count.
		/// </summary>
		private Endianness ExtractDateKnowledge(MatchCollection matchesList, char[] dateSeparator)
		{
			Endianness predominantEndianness = Endianness.Unknown;
			foreach (Match m in matchesList)
			{
				switch (DetectDateEndianness(m.Value, dateSeparator))
				{
					case Endianness.BigEndian:
						if (predominantEndianness == Endianness.Unknown)
						{
							predominantEndianness = Endianness.BigEndian;
						}
						else if (predominantEndianness != Endianness.BigEndian)
						{
							return Endianness.MixedEndian;
						}
						break;
					case Endianness.MiddleEndian:
						if (predominantEndianness == Endianness.Unknown)
						{
							predominantEndianness = Endianness.MiddleEndian;
						}
						else if (predominantEndianness != Endianness.MiddleEndian)
						{
							return Endianness.MixedEndian;
						}
						break;
					case Endianness.LittleEndian:
						if (predominantEndianness == Endianness.Unknown)
						{
							predominantEndianness = Endianness.LittleEndian;
						}
						else if (predominantEndianness != Endianness.LittleEndian)
						{
							return Endianness.MixedEndian;
						}
						break;
				}
			}
			return predominantEndianness;
		}

		/// <summary>
		/// Classifies one match by its numbers alone. A year-like first part followed by a month
		/// and a 1–31 value is BigEndian. With a year-like last part, a 13–31 first part before a
		/// month is LittleEndian, and a month before a 13–31 second part is MiddleEndian. Anything
		/// else, including two parts that are both 1–12, is Unknown.
		/// </summary>
		private Endianness DetectDateEndianness(string match, char[] dateSeparator)
		{
			Endianness perEndianness = Endianness.Unknown;
			string[] parts = match.Split(dateSeparator, StringSplitOptions.RemoveEmptyEntries);
			int[] numbers = new int[] { int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]) };
			if (MustBeYear(numbers[0]))
			{
				if (CouldBeMonth(numbers[1]) && CouldBeDayOrMonth(numbers[2]))
				{
					perEndianness = Endianness.BigEndian;
				}
			}
			else if (MustBeYear(numbers[2]))
			{
				if (CouldBeDayButNotMonth(numbers[0]) && CouldBeMonth(numbers[1]))
				{
					perEndianness = Endianness.LittleEndian;
				}
				else if (CouldBeDayButNotMonth(numbers[1]) && CouldBeMonth(numbers[0]))
				{
					perEndianness = Endianness.MiddleEndian;
				}
			}
			return perEndianness;
		}

		/// <summary>
		/// A value counts as a year when no day could hold it; 0 also counts, so 00 reads as a
		/// two-digit year.
		/// </summary>
		private bool MustBeYear(int i)
		{
			return i > 31 || i == 0;
		}

		private bool CouldBeMonth(int i)
		{
			return i >= 1 && i <= 12;
		}

		private bool CouldBeDayButNotMonth(int i)
		{
			return i > 12 && i <= 31;
		}

		private bool CouldBeDayOrMonth(int i)
		{
			return i >= 1 && i <= 31;
		}

		/// <summary>
		/// Both warnings are skipped when no logging context is given, and only the first 50
		/// characters of the pattern are logged.
		/// </summary>
		private void ReportTimeoutException(string source, string pattern, ILoggingContext loggingContext = null)
		{
			loggingContext?.Warn($"{source} did not finish in time; cancelled it. ");
			string patternPartforLogging = (pattern.Length >= 50) ? pattern.Substring(0, 50) : pattern;
			loggingContext?.Warn($"(Pattern: {patternPartforLogging}...)");
		}
	}
}
