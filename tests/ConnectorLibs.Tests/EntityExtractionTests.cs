using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyviRel.ExternalConnectors.Libs.EntityExtractors;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Date;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Eduction;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Number;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Organization;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Utils;
using Xunit;

namespace ConnectorLibs.Tests
{
	public class EntityExtractionTests
	{
		/// <summary>
		/// Ordinal sorting keeps the assertions independent of extraction order. Duplicates are
		/// kept.
		/// </summary>
		static string Texts(IEnumerable<EntityAnnotation> annotations) => string.Join(" | ", annotations.Select(a => a.Text).OrderBy(t => t, System.StringComparer.Ordinal));

		[Fact]
		public void OrganizationsAreFoundWithTheirAliasesAndAcronyms()
		{
			// Offsets checked below refer to this preprocessed text, not to the raw string.
			var text = EntityExtractorUtils.PreProcessText("This contract is between Nordic Paper Mills Ltd and the University of Helsinki. NPM will deliver; Nordic Paper Mills pays.");

			var organizations = new EntityExtractor { SourceName = "rules" }.ExtractEntities(text, "contract.txt", CultureInfo.InvariantCulture);

			// The full name, the suffix-free alias and the acronym are separate entities.
			Assert.Equal("NPM | Nordic Paper Mills | Nordic Paper Mills Ltd | University of Helsinki", Texts(organizations));
			var alias = organizations.Single(o => o.Text == "NPM");
			Assert.Equal(text.IndexOf("NPM"), alias.Occurrences[0].Begin);
			Assert.Equal("rules", alias.Occurrences[0].Sources[0].Source);

			// The merger folds the acronym and the suffix-free alias into the full name.
			var merged = new OrganizationMerger<EntityAnnotation>().Merge(organizations.ToList());
			// Four entities become two: the acronym and the alias fold into the Ltd name, and the
			// university stays on its own.
			Assert.Equal(2, merged.Count);
		}

		[Fact]
		public void MergingKeepsOneSourcePerOccurrenceOfARepeatedEntity()
		{
			var acme = new EntityAnnotation("Acme", "Organization", "rules", 0, 4, 0.8);
			// The constructor already made the first occurrence at 0–4. This adds a second
			// occurrence with its own source list.
			acme.Occurrences.Add(new EntityAnnotationOccurrence { Text = "Acme", Begin = 10, End = 14, Confidence = 0.8, Sources = new List<EntityAnnotationOccurrenceSource> { new EntityAnnotationOccurrenceSource { Source = "rules", Confidence = 0.8 } } });

			var merged = new DefaultMerger<EntityAnnotation>().Merge(new List<EntityAnnotation> { acme });

			// Neither occurrence gains the other's source when merging.
			Assert.Equal(new[] { 1, 1 }, merged.Single().Occurrences.Select(o => o.Sources.Count));
		}

		[Fact]
		public void OrganizationRulesRejectBareTermsAndKeepMatchLimit()
		{
			var text = "The Board and the Holding Ltd met. Acme Widgets Ltd signed.";
			var organizations = new OrganizationExtractor("rules", 5).ExtractEntities(text, null, CultureInfo.InvariantCulture);
			// Of the capitalised phrases, only this one is taken as an organisation.
			Assert.Equal("Acme Widgets Ltd", Texts(organizations));

			// The last argument caps the result at one match.
			Assert.Single(new OrganizationExtractor("rules", 5).ExtractEntities(text, null, CultureInfo.InvariantCulture, 1));
			Assert.Equal("Acme", OrganizationKeywordUtils.RemoveSuffix("Acme, Inc."));
			// ", Inc." is removed together with its comma, but "Co." is kept.
			Assert.Equal("Acme Co.", OrganizationKeywordUtils.RemoveSuffix("Acme Co."));
			Assert.Equal("", OrganizationKeywordUtils.GenerateAcronym("Acme Widgets Ltd"));
		}

		[Fact]
		public void DatesAreFoundInWrittenAndNumericForms()
		{
			// Written and ISO forms all come out as yyyy-MM-dd text.
			var dates = new DateExtractor(5).ExtractAnyDates("Signed 5 March 2020, due March 7th, 2021 and 2021-04-01.", "en", "Date");

			Assert.Equal("2020-03-05 | 2021-03-07 | 2021-04-01", Texts(dates));
			Assert.Equal("2020-03-05", Texts(new DateExtractor(5).ExtractWrittenFinnishDates("päivätty 5. maaliskuuta 2020", "Date")));
			// The US numeric form reads the month first.
			Assert.Equal("2020-03-05", Texts(new DateExtractor(5).ExtractLongUsDates("on 3/5/2020 ok", "Date")));
		}

		[Fact]
		public void AmbiguousNumericDatesFollowTheDocumentOrDefaultOrder()
		{
			// 25.12.2020 can only be day first, so 03.04.2020 is read the same way.
			Assert.Equal("2020-04-03 | 2020-12-25", Texts(new DateExtractor(5).ExtractAnyDates("25.12.2020 and 03.04.2020", "en", "Date")));
			// Alone, an ambiguous date is dropped unless an order is configured.
			Assert.Empty(new DateExtractor(5).ExtractAnyDates("03.04.2020", "en", "Date"));
			Assert.Equal("2020-03-04", Texts(new DateExtractor(5, DateExtractor.DayMonthDateOrder.MonthBeforeDay).ExtractAnyDates("03.04.2020", "en", "Date")));
			// The limit caps the result at one, and the unrecognised language code does not stop
			// extraction.
			Assert.Single(new DateExtractor(5).ExtractAnyDates("5 March 2020 and 6 March 2020", "xx", "Date", matchLimit: 1));
		}

		[Fact]
		public void UsCurrencyNumbersAreFound()
		{
			// Thousands separators and decimals are kept in the text. 42 is found without a
			// currency sign, but the dotted "3.5.7" is not a number.
			var numbers = new NumberExtractor(5).ExtractUsCurrencyNumbers("Total $1,234.56 and 42 items, ref 3.5.7", "Amount");

			Assert.Equal("1,234.56 | 42", Texts(numbers));
		}

		[Fact]
		public void RegularExpressionMatchesTakeTheValueGroupAndOptions()
		{
			var matcher = new RegularExpressionMatcher("rx");
			// The entity text is the "value" group, not the whole match.
			var matches = matcher.FindMatches(@"INV-(?<value>\d+)", "see INV-123 and INV-77", "Invoice");

			Assert.Equal("123 | 77", Texts(matches));
			// "see INV-" is 8 characters, so Begin is the group's offset.
			Assert.Equal(8, matches.Single(m => m.Text == "123").Occurrences[0].Begin);
			Assert.Equal("77", Texts(matcher.FindMatches(@"INV-(?<value>\d+)", "see INV-123 and INV-77", "Invoice", new EntityExtractionOptions { Blacklist = new[] { "123" } })));
			Assert.Single(matcher.FindMatches(@"INV-(?<value>\d+)", "see INV-123 and INV-77", "Invoice", new EntityExtractionOptions { MatchLimit = 1 }));
		}

		[Theory]
		[InlineData("March 1st, 2020", "Date(en-US)", "2020-03-01")]
		[InlineData("5.3.2020", "Date(fi)", "2020-03-05")]
		[InlineData("05/03/2020", "Date(;dd/MM/yyyy)", "2020-03-05")]
		[InlineData("2020/01/31T10:00", "Date(ISODate)", "2020-01-31")]
		[InlineData("anything", "BooleanAsTrueIfNotEmpty", "Yes")]
		[InlineData("12.5", "Real", "12.5")]
		[InlineData("x", "Unknown", "x")]
		[InlineData("1.3.2020", "Date(en-US)", "1.3.2020")]
		[InlineData("not a date", "Date(fi)", null)]
		public void ValuesAreNormalized(string source, string code, string expected)
		{
			Assert.Equal(expected, new Normalizer().NormalizeValue(source, code, CultureInfo.InvariantCulture));
		}

		[Fact]
		public void EductionWithoutToolReportsNoMatches()
		{
			var runner = new IdolEductionRunner(5);
			var configuration = new IdolEductionInvocationConfiguration { GrammarFiles = new HashSet<string> { "names.ecr" }, Entities = new HashSet<string> { "name/person" } };

			// With no tool to run, the result is empty rather than an exception.
			Assert.Empty(runner.GetIdolResultUsingGrammars(configuration, null, "John Smith"));
		}
	}
}
