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
		/// Array.
		/// </summary>
		Array = 17,

		/// <summary>
		/// Empty.
		/// </summary>
		Empty = 18,

		/// <summary>
		/// Float collection.
		/// </summary>
		FloatCollection = 19,

		/// <summary>
		/// Integer collection.
		/// </summary>
		IntegerCollection = 20,

		/// <summary>
		/// Lookup item context.
		/// </summary>
		LookupItemContext = 21,

		/// <summary>
		/// Normal text.
		/// </summary>
		NormalText = 22,

		/// <summary>
		/// Object collection.
		/// </summary>
		ObjectCollection = 23,

		/// <summary>
		/// Object context.
		/// </summary>
		ObjectContext = 24,

		/// <summary>
		/// Object reference.
		/// </summary>
		ObjectReference = 25,

		/// <summary>
		/// Objects.
		/// </summary>
		Objects = 26,

		/// <summary>
		/// Objver.
		/// </summary>
		Objver = 27,

		/// <summary>
		/// Parameterless.
		/// </summary>
		Parameterless = 28,

		/// <summary>
		/// String.
		/// </summary>
		String = 29,

		/// <summary>
		/// Typed value.
		/// </summary>
		TypedValue = 30,

		/// <summary>
		/// Unexpandable.
		/// </summary>
		Unexpandable = 31,

		/// <summary>
		/// Unformatted integer.
		/// </summary>
		UnformattedInteger = 32,

		/// <summary>
		/// Unique value.
		/// </summary>
		UniqueValue = 33,

		/// <summary>
		/// User reference.
		/// </summary>
		UserReference = 34,

		/// <summary>
		/// Value list.
		/// </summary>
		ValueList = 35,

		/// <summary>
		/// Vault.
		/// </summary>
		Vault = 36,

		/// <summary>
		/// Zero context.
		/// </summary>
		ZeroContext = 37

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
		/// Command.
		/// </summary>
		Command = 4,

		/// <summary>
		/// Complex string.
		/// </summary>
		ComplexString = 5,

		/// <summary>
		/// Indexed.
		/// </summary>
		Indexed = 6,

		/// <summary>
		/// Input.
		/// </summary>
		Input = 7,

		/// <summary>
		/// Parameter.
		/// </summary>
		Parameter = 8,

		/// <summary>
		/// Property.
		/// </summary>
		Property = 9,

		/// <summary>
		/// Resolved.
		/// </summary>
		Resolved = 10,

		/// <summary>
		/// Simple without qualifier.
		/// </summary>
		SimpleWithoutQualifier = 11,

		/// <summary>
		/// String parameter.
		/// </summary>
		StringParameter = 12,

		/// <summary>
		/// Vaf.
		/// </summary>
		Vaf = 13,

		/// <summary>
		/// With qualifier delimited.
		/// </summary>
		WithQualifierDelimited = 14,

		/// <summary>
		/// With qualifier no delimiter.
		/// </summary>
		WithQualifierNoDelimiter = 15

	}
}
