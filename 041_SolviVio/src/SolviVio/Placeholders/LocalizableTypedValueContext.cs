using MFilesAPI;
using SolviVio.Placeholders;
using System.Linq;

namespace SolviVio.Placeholders
{
	/// <summary>
	/// Represents an <see cref="ITypedValue"/> that has a place for a localized string representation.
	/// </summary>
	public abstract class LocalizableTypedValueContext
		: TypedValueContext
	{
		#region Localization

		/// <summary>
		/// Gets the localized text that represents the value.
		/// </summary>
		private string LocalizedText { get; set; } = null;

		/// <summary>
		/// Sets the localized text for the value.
		/// </summary>
		/// <param name="localizedText">The <see cref="string"/> to set.</param>
		protected void SetLocalizedText(string localizedText)
		{
			// Null or whitespace clears the localization, because Text checks with
			// IsNullOrWhiteSpace.
			this.LocalizedText = localizedText;
		}
		#endregion

		/// <summary>
		/// Returns the formatted text representing the context.
		/// </summary>
		/// <remarks>If the value is localized use that instead.</remarks>
		public override string Text
		{
			// Computed on each read, so a later SetLocalizedText call changes the result.
			get
			{
				// When a localized text is set, every item is replaced by that same text, so a
				// context holding three values yields it three times joined by "; ".
				// Whitespace-only localized text counts as unset and falls back to each
				// DisplayValue. No items gives an empty string.
				return string.Join(
					"; ",
					this.Select
					(
						tv => (string.IsNullOrWhiteSpace(this.LocalizedText) ? tv.DisplayValue : this.LocalizedText)
					).ToArray()
				);
			}
		}
	}

	/// <summary>
	/// The numeric values are explicit and should stay fixed when members are added.
	/// </summary>
	public enum ExpansionContextType
	{
		/// <summary>
		/// Undefined state.
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// Indicates that the expansion context is not defined/undefined or is an empty value.
		/// </summary>
		None = 1,

		/// <summary>
		/// Indicates that the expansion context is undefined (or empty value) or a valid value.
		/// </summary>
		Any = 2,

		/// <summary>
		/// Indicates that the current expansion context is used.
		/// </summary>
		PassThrough = 3,

		/// <summary>
		/// Object.
		/// </summary>
		Object = 4,

		/// <summary>
		/// Text.
		/// </summary>
		Text = 5,

		/// <summary>
		/// Integer/Number.
		/// </summary>
		Integer = 6,

		/// <summary>
		/// Floating point number.
		/// </summary>
		Float = 7,

		/// <summary>
		/// Boolean (True/False) value.
		/// </summary>
		Boolean = 8,

		Timestamp = 9,

		/// <summary>
		/// Date (without time).
		/// </summary>
		Date = 10,

		Time = 11,

		ValueListItem = 12,

		UserAccount = 13,

		UserGroup = 14,

		File = 15,

		/// <summary>
		/// Used internally for restrictions.
		/// </summary>
		PropertyValue = 16,

		/// <summary>
		/// The same as Any.
		/// </summary>
		Array = Any,

		/// <summary>
		/// The same as None.
		/// </summary>
		Empty = None,

		/// <summary>
		/// The same as Float.
		/// </summary>
		FloatCollection = Float,

		/// <summary>
		/// The same as Integer.
		/// </summary>
		IntegerCollection = Integer,

		/// <summary>
		/// Lookup item context.
		/// </summary>
		LookupItemContext = 29,

		/// <summary>
		/// The same as Text.
		/// </summary>
		NormalText = Text,

		/// <summary>
		/// The same as Object.
		/// </summary>
		ObjectCollection = Object,

		/// <summary>
		/// Object context.
		/// </summary>
		ObjectContext = 30,

		/// <summary>
		/// The same as Object.
		/// </summary>
		ObjectReference = Object,

		/// <summary>
		/// The same as Object.
		/// </summary>
		Objects = Object,

		/// <summary>
		/// The same as Object.
		/// </summary>
		Objver = Object,

		/// <summary>
		/// The same as None.
		/// </summary>
		Parameterless = None,

		/// <summary>
		/// The same as Text.
		/// </summary>
		String = Text,

		/// <summary>
		/// The same as PropertyValue.
		/// </summary>
		TypedValue = PropertyValue,

		/// <summary>
		/// Unexpandable.
		/// </summary>
		Unexpandable = 31,

		/// <summary>
		/// The same as Integer.
		/// </summary>
		UnformattedInteger = Integer,

		/// <summary>
		/// The same as Text.
		/// </summary>
		UniqueValue = Text,

		/// <summary>
		/// The same as UserAccount.
		/// </summary>
		UserReference = UserAccount,

		/// <summary>
		/// The same as ValueListItem.
		/// </summary>
		ValueList = ValueListItem,

		/// <summary>
		/// The same as Any.
		/// </summary>
		Vault = Any,

		/// <summary>
		/// The same as None.
		/// </summary>
		ZeroContext = None

	}

	/// <summary>
	/// Simple uses square brackets; both complex levels use curly braces and differ only in the
	/// first segment.
	/// </summary>
	public enum PlaceholderLevelType
	{
		/// <summary>
		/// Undefined state.
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// [Property.ExpansionContext]
		/// </summary>
		Simple = 1,

		/// <summary>
		/// {12345.Property.ExpansionContext}
		/// </summary>
		ComplexDigit = 2,

		/// <summary>
		/// {ValueList.Property.ExpansionContext}
		/// </summary>
		ComplexCurly = 3,

		/// <summary>
		/// The level of no qualifier, e.g. %OBJTITLE% (the same as Simple).
		/// </summary>
		Command = Simple,

		/// <summary>
		/// The level of a qualifier in braces, e.g. %PROPERTY_{PD.Stamp}% (the same as ComplexCurly).
		/// </summary>
		ComplexString = ComplexCurly,

		/// <summary>
		/// The level of a qualifier without braces, e.g. %PROPERTY_1002% (the same as ComplexDigit).
		/// </summary>
		Indexed = ComplexDigit,

		/// <summary>
		/// The level of a qualifier in braces, e.g. %PROPERTY_{PD.Stamp}% (the same as ComplexCurly).
		/// </summary>
		Input = ComplexCurly,

		/// <summary>
		/// The level of a qualifier without braces, e.g. %PROPERTY_1002% (the same as ComplexDigit).
		/// </summary>
		Parameter = ComplexDigit,

		/// <summary>
		/// The level of a qualifier without braces, e.g. %PROPERTY_1002% (the same as ComplexDigit).
		/// </summary>
		Property = ComplexDigit,

		/// <summary>
		/// The level of a qualifier in braces, e.g. %PROPERTY_{PD.Stamp}% (the same as ComplexCurly).
		/// </summary>
		Resolved = ComplexCurly,

		/// <summary>
		/// The level of no qualifier, e.g. %OBJTITLE% (the same as Simple).
		/// </summary>
		SimpleWithoutQualifier = Simple,

		/// <summary>
		/// The level of a qualifier in braces, e.g. %PROPERTY_{PD.Stamp}% (the same as ComplexCurly).
		/// </summary>
		StringParameter = ComplexCurly,

		/// <summary>
		/// The level of no qualifier, e.g. %OBJTITLE% (the same as Simple).
		/// </summary>
		Vaf = Simple,

		/// <summary>
		/// The level of a qualifier in braces, e.g. %PROPERTY_{PD.Stamp}% (the same as ComplexCurly).
		/// </summary>
		WithQualifierDelimited = ComplexCurly,

		/// <summary>
		/// The level of a qualifier without braces, e.g. %PROPERTY_1002% (the same as ComplexDigit).
		/// </summary>
		WithQualifierNoDelimiter = ComplexDigit

	}
}
