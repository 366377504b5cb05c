using System;

namespace CyviRel.Extensibility.Terminologies
{
	/// <summary>
	/// A relation (predicate) between two terms.
	/// </summary>
	[Serializable]
	public class Relation
	{
		/// <summary>
		/// Private, so instances come only from Custom or the predefined fields below.
		/// </summary>
		private Relation( string value )
		{
			this.Value = value;
		}

		/// <summary>
		/// Relation value (qualified predicate name).
		/// </summary>
		public string Value { get; }

		/// <summary>
		/// Custom relation.
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Object for the relation</returns>
		public static Relation Custom( string value )
		{
			return new Relation( value );
		}

		public override string ToString()
		{
			return this.Value;
		}

		/// <summary>
		/// Equality and hash use Value alone, so a Custom relation with the same qualified name
		/// equals the predefined one and can stand in for it as a dictionary key.
		/// </summary>
		public override bool Equals( object obj )
		{
			Relation other = obj as Relation;
			return other != null && other.Value == this.Value;
		}

		public override int GetHashCode()
		{
			return this.Value.GetHashCode();
		}

		/// <summary>
		/// Each predefined value is a namespace prefix joined directly to a local name, with no
		/// separator added here.
		/// </summary>
		public static readonly Relation HasSpecialization = new Relation( Namespace.Skos + "narrower" );

		public static readonly Relation HasGeneralization = new Relation( Namespace.Skos + "broader" );

		public static readonly Relation HasSynonym = new Relation( Namespace.MFiles + "hasSynonym" );

		public static readonly Relation HasInstance = new Relation( Namespace.MFiles + "hasInstance" );

		public static readonly Relation InstanceOf = new Relation( Namespace.MFiles + "instanceOf" );

		public static readonly Relation HasAttribute = new Relation( Namespace.MFiles + "hasAttribute" );

		public static readonly Relation HasName = new Relation( Namespace.Skos + "prefLabel" );

		public static readonly Relation HasDescription = new Relation( Namespace.Skos + "definition" );

		public static readonly Relation HasValueDataType = new Relation( Namespace.MFiles + "hasValueDataType" );
	}
}
