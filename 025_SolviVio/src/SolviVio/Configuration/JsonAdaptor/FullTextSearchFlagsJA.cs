namespace SolviVio.Configuration.JsonAdaptor
{
	using MFilesAPI;

	using Newtonsoft.Json;

	using System.Runtime.Serialization;

	/// <summary>
	/// Simple adapter for an <see cref="MFFullTextSearchFlags"/> value.
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class FullTextSearchFlagsJA : MFJsonObjectAdaptor<MFFullTextSearchFlags>
	{
		/// <summary>
		/// Specifies whether to search using word roots.
		/// </summary>
		[DataMember(Order = 1, Name = "stemming", EmitDefaultValue = false)]
		public bool Stemming
		{
			// Each bool member is a view onto a single bit of Value; it is not a separate field.
			get
			{
				// With EmitDefaultValue false, a flag that is not set is left out of the JSON, and
				// reading the JSON back leaves that bit unchanged.
				return IsFlagSet(MFFullTextSearchFlags.MFFullTextSearchFlagsStemming);
			}
			// The setter changes only this bit, so the order in which members are deserialized
			// does not affect the result.
			set
			{
				UpdateFlag(MFFullTextSearchFlags.MFFullTextSearchFlagsStemming, value);
			}
		}

		/// <summary>
		/// Specifies whether to search for all the words specified in the search string, in any order.
		/// </summary>
		[DataMember(Order = 2, Name = "allWords", EmitDefaultValue = false)]
		public bool AllWords
		{
			// All-words and any-words are independent bits here; nothing stops both from being set
			// at once.
			get
			{
				return IsFlagSet(MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords);
			}
			set
			{
				UpdateFlag(MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAllWords, value);
			}
		}

		/// <summary>
		/// Specifies whether to search for documents containing any of the words specified in the search string. 
		/// </summary>
		[DataMember(Order = 3, Name = "anyWords", EmitDefaultValue = false)]
		public bool AnyWords
		{
			get
			{
				return IsFlagSet(MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAnyWords);
			}
			set
			{
				UpdateFlag(MFFullTextSearchFlags.MFFullTextSearchFlagsTypeAnyWords, value);
			}
		}

		/// <summary>
		/// Specifies whether to search within the content of the files.
		/// </summary>
		[DataMember(Order = 4, Name = "lookInFileData", EmitDefaultValue = false)]
		public bool LookInFileData
		{
			// File data and metadata are separate bits and can be combined.
			get
			{
				return IsFlagSet(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData);
			}
			set
			{
				UpdateFlag(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInFileData, value);
			}
		}

		/// <summary>
		/// Specifies whether to search within the metadata of the objects.
		/// </summary>
		[DataMember(Order = 5, Name = "lookInMetaData", EmitDefaultValue = false)]
		public bool LookInMetaData
		{
			get
			{
				return IsFlagSet(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData);
			}
			set
			{
				UpdateFlag(MFFullTextSearchFlags.MFFullTextSearchFlagsLookInMetaData, value);
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="MFFullTextSearchFlags"/> value.
		/// </summary>
		[JsonIgnore]
		public MFFullTextSearchFlags Value
		{ get; set; }

		/// <summary>
		/// Initializes the <see cref="FullTextSearchFlagsJA"/> class.
		/// </summary>
		public FullTextSearchFlagsJA() : this(MFFullTextSearchFlags.MFFullTextSearchFlagsNone)
		{ }

		/// <summary>
		/// Initializes the <see cref="FullTextSearchFlagsJA"/> class.
		/// </summary>
		public FullTextSearchFlagsJA(MFFullTextSearchFlags fullTextSearchFlags) : base(fullTextSearchFlags)
		{ }

		/// <summary>
		/// Converts a value to its <see cref="FullTextSearchFlagsJA"/> representation.
		/// </summary>
		public static implicit operator FullTextSearchFlagsJA(MFFullTextSearchFlags fullTextSearchFlags)
		{
			// Lets a raw flags value be assigned wherever the adaptor type is expected, such as in
			// ExpressionJA.ToApiObject.
			return new FullTextSearchFlagsJA(fullTextSearchFlags);
		}

		/// <summary>
		/// Converts a value to its <see cref="MFFullTextSearchFlags"/> representation.
		/// </summary>
		public static implicit operator MFFullTextSearchFlags(FullTextSearchFlagsJA fullTextSearchFlags)
		{
			// A null adaptor throws NullReferenceException here; the conversion does not fall back
			// to None.
			return fullTextSearchFlags.Value;
		}

		/// <inheritdoc />
		public override void LoadApiObject(MFFullTextSearchFlags fullTextSearchFlags)
		{
			// The whole value is replaced, bits unknown to the bool members included, and those
			// bits survive a round trip only through Value.
			this.Value = fullTextSearchFlags;
		}

		/// <inheritdoc />
		public override MFFullTextSearchFlags ToApiObject(Vault vault = null)
		{
			return Value;
		}

		/// <summary>
		/// Sets or clears the specified flag.
		/// </summary>
		private void UpdateFlag(MFFullTextSearchFlags flag, bool set)
		{
			// Set ORs the bit in; clear ANDs with the complement, leaving every other bit as it
			// was.
			if (set)
				Value |= flag;
			else
				Value &= ~flag;
		}

		/// <summary>
		/// Checks whether flag is set.
		/// </summary>
		/// <param name="flag"></param>
		private bool IsFlagSet(MFFullTextSearchFlags flag)
		{
			// HasFlag(0) is always true, so None is only reported as set when no bits are set at
			// all.
			if (flag == MFFullTextSearchFlags.MFFullTextSearchFlagsNone)
				return Value == MFFullTextSearchFlags.MFFullTextSearchFlagsNone;

			return this.Value.HasFlag(flag);
		}
	}
}
