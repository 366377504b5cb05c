using CyviRel.Aino.Helpers;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Xunit;

namespace Aino.Tests
{
	public class FilterTests
	{
		/// <summary>
		/// Field paths end in "p" plus the property id, and only properties listed here can be
		/// filtered, which is why 1200 fails further down.
		/// </summary>
		private static readonly string[] Fields = { "metadata/t/p1100", "metadata/i/p1101", "metadata/ts/p27" };
		private readonly Vault vault = HostVault.Create();

		/// <summary>
		/// Builds a property-value condition whose typed value has the given data type.
		/// </summary>
		private static SearchCondition Property(int propertyDef, MFConditionType conditionType, MFDataType dataType, object value)
		{
			var condition = new SearchCondition { ConditionType = conditionType };
			condition.Expression.SetPropertyValueExpression(propertyDef, MFParentChildBehavior.MFParentChildBehaviorNone);
			condition.TypedValue.SetValue(dataType, value);
			return condition;
		}

		private static SearchConditions Conditions(params SearchCondition[] conditions)
		{
			var result = new SearchConditions();
			foreach (var condition in conditions)
				result.Add(-1, condition);
			return result;
		}

		[Fact]
		public void SupportedConditionsBecomeOneIndexFilter()
		{
			var deleted = new SearchCondition();
			deleted.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted);
			deleted.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);

			Assert.True(SearchConditionsUtils.TryGetAzureAiFilterString(Conditions(
				Property(1100, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeText, "ACME's"),
				Property(1101, MFConditionType.MFConditionTypeGreaterThanOrEqual, MFDataType.MFDatatypeInteger, 5),
				Property(1100, MFConditionType.MFConditionTypeDoesNotContain, MFDataType.MFDatatypeText, "draft")), Fields, vault, out string filter));
			// Conditions are joined with "and" in input order. The single quote in the text is
			// doubled inside the quoted literal, and "does not contain" becomes
			// not(contains(...)).
			Assert.Equal("metadata/t/p1100 eq 'ACME''s' and metadata/i/p1101 ge 5 and not(contains(metadata/t/p1100, 'draft'))", filter);

			Assert.True(SearchConditionsUtils.TryGetAzureAiFilterString(Conditions(deleted), Fields, vault, out filter));
			// A "not deleted" status condition becomes a null check on the timestamp field p27.
			Assert.Equal("metadata/ts/p27 eq null", filter);
		}

		[Fact]
		public void ConditionsTheIndexCannotAnswerGiveNoFilter()
		{
			var anyField = new SearchCondition();
			anyField.Expression.SetAnyFieldExpression(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData);
			anyField.TypedValue.SetValue(MFDataType.MFDatatypeText, "ACME");

			Assert.False(SearchConditionsUtils.TryGetAzureAiFilterString(Conditions(anyField), Fields, vault, out string filter));
			// On failure the out filter is the empty string, never a partial filter.
			Assert.Equal("", filter);
			// One condition the index cannot answer fails the whole set, even though the first one
			// alone would translate.
			Assert.False(SearchConditionsUtils.TryGetAzureAiFilterString(Conditions(
				Property(1100, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeText, "ACME"),
				Property(1200, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeText, "not indexed")), Fields, vault, out filter));
			Assert.Equal("", filter);
		}

		[Fact]
		public void AConditionAfterADeletedStatusIsStillChecked()
		{
			var deleted = new SearchCondition();
			deleted.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted);
			deleted.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
			var anyField = new SearchCondition();
			anyField.Expression.SetAnyFieldExpression(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData);
			anyField.TypedValue.SetValue(MFDataType.MFDatatypeText, "ACME");

			// The deleted-status condition does not end the checks, so the unsupported condition
			// after it still fails the set.
			Assert.False(SearchConditionsUtils.TryGetAzureAiFilterString(Conditions(deleted, anyField), Fields, vault, out string filter));
			Assert.Equal("", filter);
		}

		[Fact]
		public void LookupConditionsMatchTheTokensOfEachItem()
		{
			var several = new SearchCondition { ConditionType = MFConditionType.MFConditionTypeEqual };
			several.Expression.SetTypedValueExpression(MFDataType.MFDatatypeMultiSelectLookup, 5, MFParentChildBehavior.MFParentChildBehaviorNone);
			several.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, new[] { 1, 2 });
			var external = Property(1300, MFConditionType.MFConditionTypeEqual, MFDataType.MFDatatypeLookup, new Lookup { Item = 7, ExternalRepositoryObjectID = "EXT-7" });

			Assert.True(SearchConditionsUtils.TryGetAzureAiFilterString(Conditions(several, external), new[] { "metadata/vl", "metadata/l" }, vault, out string filter));
			// Each multi-select item becomes its own token: list 5 with items 1 and 2 gives
			// 'vl5-1,vl5-2'. An external lookup uses the property id and the external object id,
			// not the item id 7.
			Assert.Equal("metadata/vl/any(p: search.in(p, 'vl5-1,vl5-2', ',')) and metadata/l/any(p: search.in(p, 'p1300-EXT-7', ',' ))", filter);
		}
	}
}
