namespace SolviVio.Configuration.Nvs
{
	using MFilesAPI;

	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Provides a key for values stored in a <see cref="NamedValues"/> collection.
	/// </summary>
	public class NvsKey : EqualityComparer<NvsKey>
	{
		/// <summary>
		/// Specifies the location of the local data.
		/// </summary>
		public NvsLocation Location
		{ get; }

		/// <summary>
		/// Specifies the type for the location of the local data.
		/// </summary>
		public MFNamedValueType Type => this.Location.Type;

		/// <summary>
		/// Specifies the namespace for the location of the local data.
		/// </summary>
		public string Namespace => this.Location.Namespace;

		/// <summary>
		/// Specifies the overall key for the local data being stored.
		/// </summary>
		public string Name
		{ get; }

		/// <summary>
		/// Initializes the <see cref="NvsKey"/> class.
		/// </summary>
		public NvsKey(NvsLocation location, string name)
		{
			// A key always has a location, so Type and Namespace never dereference null.
			if (null == location)
				throw new ArgumentNullException(nameof(location));
			// Blank names are refused as well as null; ArgumentNullException is thrown in both
			// cases.
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException(nameof(name));

			this.Location = location;
			this.Name = name;
		}


		/// <summary>
		/// Initializes the <see cref="NvsKey"/> class.
		/// </summary>
		public NvsKey(MFNamedValueType type, string ns, string name) : this(new NvsLocation(type, ns), name)
		{ }

		/// <inheritdoc />
		public override string ToString() =>
			$"{Location}::{Name}";

		/// <inheritdoc />
		public override bool Equals(object obj) =>
			Equals(obj as NvsKey);

		/// <inheritdoc />
		public bool Equals(NvsKey other)
		{
			// The object cast compares by reference here; testing with == would call the
			// overloaded operator, which calls Equals again.
			if (null == (object)other) return false;
			if (ReferenceEquals(this, other)) return true;

			// Location is compared by value through the NvsLocation operator, so two keys built
			// from separate but equal locations are equal.
			return
				this.Location == other.Location &&
				this.Name == other.Name;
		}

		/// <inheritdoc />
		public override int GetHashCode() =>
			ToString().GetHashCode();

		/// <inheritdoc />
		public override bool Equals(NvsKey x, NvsKey y) =>
			x?.Equals(y) ?? (null == (object)y);

		/// <inheritdoc />
		public static bool operator ==(NvsKey l, NvsKey r) =>
			l?.Equals(r) ?? (null == (object)r);

		/// <inheritdoc />
		public static bool operator !=(NvsKey l, NvsKey r) =>
			!(l == r);

		/// <inheritdoc />
		public override int GetHashCode(NvsKey obj) =>
			(null == obj) ? throw new ArgumentNullException() : obj.GetHashCode();

		/// <summary>
		/// Returns a boolean value that specifies whether this key exists in the local data provided.
		/// </summary>
		public bool IsSet(NamedValues namedValues) =>
			namedValues.Contains(Name);

		/// <summary>
		/// Returns the data from the location specified.
		/// </summary>
		public string Read(NamedValues namedValues) =>
			namedValues.get_Value(Name) as string;
	}

	/// <summary>
	/// Provides the namespace and type for some <see cref="NamedValues"/> collection in M-Files.
	/// </summary>
	public class NvsLocation : EqualityComparer<NvsLocation>
	{
		/// <summary>
		/// Specifies the type for the location.
		/// </summary>
		public MFNamedValueType Type
		{ get; }

		/// <summary>
		/// Specifies the namespace for the location.
		/// </summary>
		public string Namespace
		{ get; }

		/// <summary>
		/// Initializes the <see cref="NvsLocation"/> class.
		/// </summary>
		public NvsLocation(MFNamedValueType type, string ns)
		{
			// Whitespace-only namespaces are refused, which keeps ToString and hashing stable for
			// every location that exists.
			if (string.IsNullOrWhiteSpace(ns))
			{
				throw new ArgumentNullException(nameof(ns));
			}

			Type = type;
			Namespace = ns;
		}

		/// <inheritdoc />
		public override string ToString() =>
			$"{Type}::{Namespace}";

		/// <inheritdoc />
		public override bool Equals(object obj) =>
			Equals(obj as NvsLocation);

		/// <inheritdoc />
		public bool Equals(NvsLocation other)
		{
			// Cast to object so this null test does not go back through the overloaded ==
			// operator.
			if (null == (object)other) return false;
			if (ReferenceEquals(this, other)) return true;

			// Type and Namespace are the only fields, so this matches the string used by
			// GetHashCode: "Type::Namespace".
			return
				this.Type == other.Type	&&
				this.Namespace == other.Namespace;
		}

		/// <inheritdoc />
		public override int GetHashCode() =>
			ToString().GetHashCode();

		/// <inheritdoc />
		public override bool Equals(NvsLocation x, NvsLocation y) =>
			x?.Equals(y) ?? (null == (object)y);

		/// <inheritdoc />
		public override int GetHashCode(NvsLocation obj) =>
			(null == obj) ? throw new ArgumentNullException() : obj.GetHashCode();

		/// <inheritdoc />
		public static bool operator ==(NvsLocation l, NvsLocation r) =>
			l?.Equals(r) ?? (null == (object)r);

		/// <inheritdoc />
		public static bool operator !=(NvsLocation l, NvsLocation r) =>
			!(l == r);
	}

	/// <summary>
	/// Provides a simple way to store a collection of local data in a structured format.
	/// </summary>
	public class NvsValues : Dictionary<NvsKey, object>
	{
		/// <summary>
		/// Extracts a series of current location values from the <see cref="Keys"/> property.
		/// </summary>
		public IEnumerable<NvsLocation> GetLocations() =>
			this.Keys.Select(k => k.Location).Distinct();

		/// <summary>
		/// Creates a <see cref="NamedValues"/> collection for a location.
		/// </summary>
		public NamedValues GetNamedValuesForLocation(NvsLocation location)
		{
			// With a null location nothing would match, and the caller would get back an empty
			// collection without any sign of the mistake.
			if (null == location)
				throw new ArgumentNullException(nameof(location));

			// A fresh collection is built on each call; changes made to it do not flow back into
			// this dictionary.
			NamedValues result = new NamedValuesClass();
			// This is a linear scan of every entry, so calling it once per location costs
			// locations × entries in total.
			foreach (var kvp in this)
				if (kvp.Key.Location == location)
					result.set_Value(kvp.Key.Name, kvp.Value);

			return result;
		}

		/// <summary>
		/// Populates a dictionary of <see cref="NamedValues"/> for each location in the data.
		/// </summary>
		public Dictionary<NvsLocation, NamedValues> GetNamedValuesByLocation()
		{
			// Keys come from the distinct locations, so each location appears once even when it
			// holds many names.
			Dictionary<NvsLocation, NamedValues> result =
				new Dictionary<NvsLocation, NamedValues>();

			// A location only appears if at least one key uses it, so an empty dictionary yields
			// an empty result.
			foreach (var location in GetLocations())
				result[location] = GetNamedValuesForLocation(location);

			return result;
		}
	}


}
