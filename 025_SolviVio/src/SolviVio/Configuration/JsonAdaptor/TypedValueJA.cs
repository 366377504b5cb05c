using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// JSON adaptor for M-Files API <see cref="MFilesAPI.TypedValue"/>.
	/// </summary>
	[Serializable]
	[DataContract]
	[JsonConfEditor(TypeEditor="typedValueAdapter", UsesAdapter=true)]
	public class TypedValueJA
		: MFJsonObjectAdaptor<TypedValue>
	{
		/// <summary>
		/// Signature of the Integer64 data type in an exported search string.
		/// </summary>
		private const string TypedValueSignature_Integer64 = "1C";

		/// <summary>
		/// Signature of the FILETIME data type in an exported search string.
		/// </summary>
		private const string TypedValueSignature_FILETIME = "1G";

		/// <summary>
		/// Indicates the value's data type.
		/// </summary>
		[DataMember(Name = "dataType", Order = 1)]
		[JsonConverter(typeof(MFEnumJsonConverter))]
		public MFDataType DataType { get; set; }

		/// <summary>
		/// Actual value of the typed value.
		/// </summary>
		[JsonIgnore]
		public object Value
		{
			// Setting Value stores it together with the current DataType, so DataType has to be
			// assigned before Value.
			get { return this.ValueAdaptor.Value; }
			set { this.ValueAdaptor.SetValue(this.DataType, value); }
		}

		/// <summary>
		/// Actual value of the typed value.
		/// </summary>
		[DataMember(Name = "value", Order = 2)]
		public JsonValueAdaptor ValueAdaptor { get; set; }

		/// <summary>
		/// Is the value set to null/empty?
		/// </summary>
		[DataMember(Name = "isNull", EmitDefaultValue = false, Order = 3)]
		[JsonIgnore]
		public bool IsNull => ValueAdaptor.IsNull;

		/// <summary>
		/// Localized display value for the value.
		/// </summary>
		[DataMember(Name = "displayValue", EmitDefaultValue = false, Order = 4)]
		[DefaultValue("(hidden)")]
		[JsonIgnore]
		public string DisplayValue { get; set; }

		/// <summary>
		/// The parameterless constructor loads an empty API value, which gives ValueAdaptor an
		/// instance so Value and IsNull can be used straight after construction.
		/// </summary>
		public TypedValueJA()
			: this(new TypedValue())
		{}

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="typedValue">TypedValue object whose information to store in this app object.</param>
		public TypedValueJA(TypedValue typedValue)
			: base(typedValue)
		{ }

		/// <summary>
		/// Returns null for JSON text "null".
		/// </summary>
		public static TypedValueJA FromJson(string json)
		{
			return JsonConvert.DeserializeObject<TypedValueJA>(json);
		}

		/// <summary>
		/// Loads the information from the specified API object and stores it in this app object.
		/// </summary>
		/// <param name="typedValue">The object whose values to load.</param>
		public override void LoadApiObject(TypedValue typedValue)
		{
			if(null == typedValue)
				throw new ArgumentNullException(nameof(typedValue));

			// DataType is set first because the Value setter below passes it on to the adaptor.
			DataType = typedValue.DataType;
			// A new adaptor is created on every load, so no value from an earlier load survives.
			this.ValueAdaptor = new JsonValueAdaptor();
			if(typedValue.IsNULL())
			{
				this.Value = null;
			}
			else if(typedValue.DataType == MFDataType.MFDatatypeLookup)
			{
				this.Value = new LookupJA(typedValue.GetValueAsLookup());
			}
			else if(typedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				this.Value = new LookupsJA(typedValue.GetValueAsLookups());
			}
			else if(typedValue.DataType == MFDataType.MFDatatypeTimestamp)
			{
				// Timestamps are kept as local DateTime values, and ToApiObject converts them back
				// with the same kind.
				this.Value = typedValue.GetValueAsTimestamp().ToDateTime(DateTimeKind.Local);
			}
			else if(typedValue.DataType == MFDataType.MFDatatypeFILETIME)
			{
				// A FILETIME value comes out of the API as a UTC DateTime.
				this.Value = FileTimeToDate(typedValue);
			}
			else
			{
				this.Value = typedValue.Value;
			}
		}

		/// <summary>
		/// Converts from the app object class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The vault connection, if needed.</param>
		/// <returns>An API adaptor object.</returns>
		public override TypedValue ToApiObject(Vault vault = null)
		{
			return ToApiObject(vault, false);
		}

		/// <summary>
		/// Converts from the app object class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The M-Files vault.</param>
		/// <param name="negateGroups">Whether to negate the group memberships.</param>
		/// <returns>The resulting <see cref="TypedValue"/>.</returns>
		public TypedValue ToApiObject(Vault vault, bool negateGroups)
		{
			TypedValue typedValue = new TypedValueClass();

			// An uninitialized type gives back an empty TypedValue and ignores any stored Value.
			if(this.DataType == MFDataType.MFDatatypeUninitialized)
			{
				return typedValue;
			}

			if(null == this.Value)
			{
				// Null is kept typed, so the data type survives a round trip with no value.
				typedValue.SetValueToNULL(this.DataType);
			}
			else if(this.DataType == MFDataType.MFDatatypeLookup)
			{
				// The casts assume Value matches DataType; a mismatch throws InvalidCastException.
				typedValue.SetValueToLookup(((LookupJA)this.Value).ToApiObject(vault, negateGroups));
			}
			else if(this.DataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				typedValue.SetValueToMultiSelectLookup(((LookupsJA)this.Value).ToApiObject(vault, negateGroups));
			}
			else if(this.DataType == MFDataType.MFDatatypeTimestamp)
			{
				typedValue.SetValue(this.DataType, ((DateTime)this.Value).ToTimestamp(DateTimeKind.Local));
			}
			else if(this.DataType == MFDataType.MFDatatypeFILETIME)
			{
				// The FILETIME value is rebuilt through the search-string toggle, so it replaces
				// the object created above.
				typedValue = DateToFileTimeValue((DateTime)this.Value);
			}
			else
			{
				// Other types pass the raw value to the API, which decides whether it fits the
				// data type.
				typedValue.SetValue(this.DataType, this.Value);
			}
			return typedValue;
		}

		/// <summary>
		/// Validates the item
		/// </summary>
		public override IEnumerable<ValidationFinding> Validate(Vault vault, string path)
		{
			// Collected into a list, so these checks run at once and do not wait for the caller to
			// enumerate.
			List<ValidationFinding> findings = new List<ValidationFinding>();
			findings.AddRange(base.Validate(vault, path));

			// If we have a lookup value, then validate it.
			var lookup = this.ValueAdaptor.Lookup as LookupJA;
			if(null != lookup)
				findings.AddRange(lookup.Validate(vault, path + ".value"));

			var lookups = this.ValueAdaptor.Lookups as LookupsJA;
			if(null != lookups)
				findings.AddRange(lookups.Validate(vault, path + ".value"));

			return findings;
		}

		/// <summary>
		/// Converts <see cref="TypedValue"/> to date, converting from the file time format
		/// that M-Files sets as the data type for MFDatatypeFILETIME-type typed values.
		/// </summary>
		/// <param name="typedValue">The typed value (set to file time data type).</param>
		/// <returns>The related <c>DateTime</c> value.</returns>
		private DateTime FileTimeToDate(TypedValue typedValue)
		{
			// The bare ArgumentException has no parameter name or message.
			if(null == typedValue || typedValue.IsNULL() || typedValue.DataType != MFDataType.MFDatatypeFILETIME)
			{
				throw new ArgumentException();
			}

			// The following extra steps ensure that the value we have originally processed using
			// the API, can be converted back into the API. Because the FILETIME likely was returned
			// to us in the Integer64 format, and this format has no corresponding method in the API
			// to read, we need to toggle the format.
			long timestampPlus = (long)ToggleTypedValueDataType(typedValue, TypedValueSignature_FILETIME, TypedValueSignature_Integer64).Value;

			// Finally, create a .NET DateTime value from the value.
			return DateTime.FromFileTimeUtc(timestampPlus);
		}

		private TypedValue DateToFileTimeValue(DateTime dateTime)
		{
			TypedValue tv = new TypedValue();
			// The tick count is stored as Integer64 first, and its type signature is then
			// rewritten to FILETIME.
			tv.SetValue(MFDataType.MFDatatypeInteger64, (ulong)dateTime.ToFileTimeUtc());
			return ToggleTypedValueDataType(tv, TypedValueSignature_Integer64, TypedValueSignature_FILETIME);
		}

		/// <summary>
		/// Sets the given typed value's data type by exporting the typed value as a string
		/// signature, replacing the data type signature in it and reading the value back
		/// from the modified search string.
		/// </summary>
		/// <param name="typedValue">The typed value.</param>
		/// <param name="fromSig">The data type signature to replace.</param>
		/// <param name="toSig">The data type signature to use instead.</param>
		/// <returns>A clone of <paramref name="typedValue"/> but with data type flipped.</returns>
		private TypedValue ToggleTypedValueDataType(TypedValue typedValue, string fromSig, string toSig)
		{
			SearchConditions sct = new SearchConditions();
			SearchCondition sc = new SearchCondition();
			sc.TypedValue = typedValue;
			sct.Add(-1, sc);
			// The single condition is written out as text that carries its data type signature.
			string str = sct.GetAsExportedSearchString(MFSearchFlags.MFSearchFlagNone);

			// Only the first match is replaced, so a later occurrence of the same two characters,
			// for example inside the value digits, is left alone.
			string modified = new Regex(Regex.Escape(fromSig)).Replace(str, toSig, 1);

			SearchConditions nSct = new SearchConditions();
			nSct.AppendFromExportedSearchString(modified);
			// Index 1 is used because the API collection is 1-based, and the new collection holds
			// just the one parsed condition.
			return nSct[1].TypedValue;
		}
	}
}
