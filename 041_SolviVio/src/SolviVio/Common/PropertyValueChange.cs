using System;
using System.Linq;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Configuration;
using MFilesDir = MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// A change to a property value.
	/// </summary>
	public class PropertyValueChange
	{
		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="oldValue">Old value of the property.</param>
		/// <param name="newValue">New value of the property.</param>
		public PropertyValueChange
		(
			MFilesDir.PropertyValue oldValue,
			MFilesDir.PropertyValue newValue
		)
			: this( oldValue, newValue, false )
		{
		}

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="oldValue">Old value of the property.</param>
		/// <param name="newValue">New value of the property.</param>
		/// <param name="caseSensitive">Tells if the text property values are case sensitive.</param>
		public PropertyValueChange
		(
			MFilesDir.PropertyValue oldValue,
			MFilesDir.PropertyValue newValue,
			bool caseSensitive
		)
		{
			// Store the value.
			this.caseSensitive = caseSensitive;

			// Ensure at least one value has been passed.
			if ( null == oldValue && null == newValue )
				throw new ArgumentException( Resources.TextResources.BothArgsNull );

			// Set the properties.
			this.OldValue = oldValue;
			// After the check above, at least one of OldValue and NewValue is non-null, which the
			// getters below rely on.
			this.NewValue = newValue;
		}

		/// <summary>
		/// Old value of the property.
		/// </summary>
		public MFilesDir.PropertyValue OldValue { get; private set; }

		/// <summary>
		/// New value of the property.
		/// </summary>
		public PropertyValue NewValue { get; private set; }

		/// <summary>
		/// The property definition ID.
		/// </summary>
		public int PropertyDef
		{
			get
			{
				// NewValue wins when both exist; OldValue is read only for a removal, and the
				// constructor ensures it is then non-null.
				return ( null != this.NewValue )
					? this.NewValue.PropertyDef
					: this.OldValue.PropertyDef;
			}
		}

		/// <summary>
		/// The data type of this property.
		/// </summary>
		public MFDataType DataType
		{
			get
			{
				// Same precedence as PropertyDef, so a change of data type reports the new type.
				return ( null != this.NewValue )
					? this.NewValue.Value.DataType
					: this.OldValue.Value.DataType;
			}
		}

		/// <summary>
		/// The type of the change being made.
		/// </summary>
		public PropertyValueChangeType ChangeType
		{
			// The null checks must run before ValuesMatch, which reads both values. Added and
			// Removed are decided without comparing anything.
			get
			{
				// If there was no old value, values have been added.
				if ( null == this.OldValue )
					return PropertyValueChangeType.Added;

				// If there is no new value, values have been removed.
				if ( null == this.NewValue )
					return PropertyValueChangeType.Removed;

				// If the values don't match, they've been modified.
				if ( false == this.ValuesMatch() )
					return PropertyValueChangeType.Modified;

				// Values haven't been changed.
				return PropertyValueChangeType.None;
			}
		}
		

		/// <summary>
		/// Set once in the constructor; it only affects text and multi-line text comparisons in
		/// ValuesMatch.
		/// </summary>
		private bool caseSensitive;

		/// <summary>
		/// Compares two properties to see if the values are the same.
		/// </summary>
		/// <returns>True, if the values are the same.</returns>
		private bool ValuesMatch()
		{
			// Case sensitive comparisons aren't handled by PropertyValue.CompareTo
			if ( true == this.caseSensitive &&
				this.OldValue.Value.DataType == this.OldValue.Value.DataType &&
				(this.OldValue.Value.DataType == MFDataType.MFDatatypeText ||
				this.OldValue.Value.DataType == MFDataType.MFDatatypeMultiLineText) )
			{
				// Culture-aware but case-sensitive comparison of the unlocalized text, so "abc"
				// against "ABC" reports Modified here.
				return 0 == string.Compare( this.OldValue.GetValueAsUnlocalizedText(),
					this.NewValue.GetValueAsUnlocalizedText() );
			}

			// For lookups, we need to call our own equality method.
			if (new [] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup }.Contains(this.OldValue.Value.DataType))
				return this.OldValue.IsEqual(this.NewValue, EqualityCompareOptions.None);
			else
			{
				// This method is 'Case insensitive' therefore use TypedValue.CompareTo method from the API.
				return 0 == this.OldValue.Value.CompareTo( this.NewValue.Value );
			}
		}
	}
}
