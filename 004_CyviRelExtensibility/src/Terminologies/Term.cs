using MFilesAPI;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace CyviRel.Extensibility.Terminologies
{
	/// <summary>
	/// Namespace for terms
	/// </summary>
	[Serializable]
	public class Namespace
	{
		/// <summary>
		/// Private so that instances come only from Custom or the two predefined fields, which
		/// keeps the type immutable as the suppression notes claim.
		/// </summary>
		private Namespace( string value )
		{
			this.Value = value;
		}

		/// <summary>
		/// Namespace value
		/// </summary>
		public string Value { get; }

		/// <summary>
		/// Custom namespace
		/// </summary>
		/// <param name="value">Value</param>
		/// <returns>Object for the namespace</returns>
		public static Namespace Custom( string value )
		{
			return new Namespace( value );
		}

		/// <summary>
		/// String representation
		/// </summary>
		/// <returns>Namespace</returns>
		public override string ToString()
		{
			return this.Value;
		}

		/// <summary>
		/// Equality operator
		/// </summary>
		/// <param name="a">value 1</param>
		/// <param name="b">value 2</param>
		/// <returns>Values equal</returns>
		public static bool operator ==(Namespace a, Namespace b)
		{
			// The casts to object avoid calling this operator recursively; two null references
			// compare equal, and a null on one side only is unequal.
			if((object)a == null)
			{
				if((object)b == null)
				{
					return true;
				}
				return false;
			}

			// Equals compares Value strings ordinally, so two separately created namespaces with
			// the same text are equal.
			return a.Equals(b);
		}

		/// <summary>
		/// Inequality operator
		/// </summary>
		/// <param name="a">value 1</param>
		/// <param name="b">value 2</param>
		/// <returns>Values not equal</returns>
		public static bool operator !=(Namespace a, Namespace b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">value 2</param>
		/// <returns>Equal</returns>
		public override bool Equals(object obj)
		{
			Namespace other = obj as Namespace;
			// A null Value equals another null Value here, yet GetHashCode below throws when Value
			// is null.
			if(other != null && other.Value == this.Value)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Hash code
		/// </summary>
		/// <returns>Value</returns>
		public override int GetHashCode()
		{
			// Throws a NullReferenceException if the namespace was created through Custom with a
			// null value.
			return this.Value.GetHashCode();
		}

		/// <summary>
		/// Skos namespace
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "Immutable type" )]
		public static readonly Namespace Skos = new Namespace( "http://www.w3.org/2004/02/skos/core#" );

		/// <summary>
		/// Product-specific namespace
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "Immutable type" )]
		public static readonly Namespace MFiles = new Namespace( "http://www.m-files.com/schemas/extensions/skos/2017/01#" );

	}

	/// <summary>
	/// Single term
	/// </summary>
	[Serializable]
	[DataContract]
	public class Term
	{
		private string displayName;

		private string description;

		/// <summary>
		/// Qualified name (with namespace etc.)
		/// </summary>
		[DataMember( Name = "qualifiedName" )]
		public string QualifiedName { get; set; } = "";

		/// <summary>
		/// Constructs a new term by name.
		/// </summary>
		/// <param name="qualifiedName">Qualified name.</param>
		/// <param name="knownRelations">Known relations (if flags are known we can provide precise information).</param>
		/// <param name="displayName">Term display name, as used in the UI and by human users.</param>
		/// <param name="description">Term description.</param>
		/// <param name="valueDataType">Company-specific data type sent to the underlying system.</param>
		public Term( string qualifiedName, HashSet<Relation> knownRelations = null, string displayName = null, string description = null, string valueDataType = null )
		{
			// QualifiedName may be set to null here even though the property initializer defaults
			// it to an empty string.
			this.QualifiedName = qualifiedName;
			this.DisplayName = displayName;
			this.Description = description;
			this.ValueDataType = valueDataType;

			// Set flags knowing about the known concept relations. If we know the known relations then we are able to
			// resolve the concept relations coming from the vocabulary fully.
			if( knownRelations != null )
			{
				// Each relation only ever turns a flag on; relations missing from the set leave
				// the flags at false, so a null set and an empty set give the same result.
				if( knownRelations.Contains( Relation.HasAttribute ) )
					this.HasAttributeTerms = true;
				if( knownRelations.Contains( Relation.HasGeneralization ) )
					this.HasSuperTerms = true;
				if( knownRelations.Contains( Relation.HasSynonym ) )
					this.HasSynonymTerms = true;
				if( knownRelations.Contains( Relation.HasInstance ) )
					this.HasInstanceTerms = true;
				if( knownRelations.Contains( Relation.InstanceOf ) )
					this.HasTypeTerms = true;
				if( knownRelations.Contains( Relation.HasSpecialization ) )
					this.HasSubTerms = true;
			}
		}

		/// <summary>
		/// Name used in the user interface.
		/// </summary>
		/// <remarks>The client must return at least an empty string here.</remarks>
		[DataMember( Name = "displayName" )]
		public string DisplayName
		{
			get
			{
				// A null display name falls back to QualifiedName, so an empty string stays empty
				// and does not fall back.
				if( this.displayName == null )
				{
					return this.QualifiedName;
				}

				return this.displayName;
			}

			set
			{
				this.displayName = value;
			}
		}

		/// <summary>
		/// Actual description for the term.
		/// </summary>
		/// <remarks>The client may return an empty string here.</remarks>
		[DataMember( Name = "description" )]
		public string Description
		{
			get
			{
				// The fallback chains through DisplayName, so a term with neither a description
				// nor a display name reports QualifiedName as its description.
				if( this.description == null )
				{
					return this.DisplayName;
				}

				return this.description;
			}

			set
			{
				this.description = value;
			}
		}

		/// <summary>
		/// Value data type as provided by client.
		/// </summary>
		/// <remarks>The client may provide an empty string here.</remarks>
		[DataMember( Name = "valueDataType" )]
		public string ValueDataType { get; set; }

		/// <summary>
		/// Whether or not this term has subterms.
		/// </summary>
		[DataMember( Name = "hasSubTerms" )]
		public bool HasSubTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has superterms.
		/// </summary>
		[DataMember( Name = "hasSuperTerms" )]
		public bool HasSuperTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has instance terms.
		/// </summary>
		[DataMember( Name = "hasInstanceTerms" )]
		public bool HasInstanceTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has type terms.
		/// </summary>
		[DataMember( Name = "hasTypeTerms" )]
		public bool HasTypeTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has attribute terms.
		/// </summary>
		[DataMember( Name = "hasAttributeTerms" )]
		public bool HasAttributeTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has synonym terms.
		/// </summary>
		[DataMember( Name = "hasSynonymTerms" )]
		public bool HasSynonymTerms { get; set; } = false;

		/// <summary>
		/// String representation.
		/// </summary>
		/// <returns>Term fully specified.</returns>
		public override string ToString()
		{
			return this.QualifiedName;
		}

		/// <summary>
		/// Equality
		/// </summary>
		/// <param name="obj">Object.</param>
		/// <returns>Equality</returns>
		public override bool Equals( object obj )
		{
			Term other = obj as Term;
			if( other == null )
			{
				return false;
			}
			// Identity rests on QualifiedName alone; display name, description, data type and
			// relation flags are ignored, so terms that differ only in those count as duplicates
			// in sets.
			if( other.QualifiedName != this.QualifiedName )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets the hash code.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetHashCode()
		{
			// Matches Equals by hashing only QualifiedName; throws if QualifiedName is null.
			return QualifiedName.GetHashCode();
		}
	}

	/// <summary>
	/// Term flags
	/// </summary>
	[Serializable]
	public class TermRelationFlags
	{
		/// <summary>
		/// Whether or not this term has subterms.
		/// </summary>
		public bool HasSubTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has superterms.
		/// </summary>
		public bool HasSuperTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has instance terms.
		/// </summary>
		public bool HasInstanceTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has type terms.
		/// </summary>
		public bool HasTypeTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has attribute terms.
		/// </summary>
		public bool HasAttributeTerms { get; set; } = false;

		/// <summary>
		/// Whether or not this term has synonym terms.
		/// </summary>
		public bool HasSynonymTerms { get; set; } = false;

		/// <summary>
		/// Equality check
		/// </summary>
		/// <param name="obj">Check for equality with this.</param>
		/// <returns>Equality.</returns>
		public override bool Equals( object obj )
		{
			// This compares references, since the class defines no == operator.
			if( this == obj )
			{
				return true;
			}

			TermRelationFlags o = obj as TermRelationFlags;
			if( o == null )
			{
				return false;
			}

			// Every one of the six flags has to match; the hash below folds the same six flags.
			if( HasSubTerms == o.HasSubTerms && HasSuperTerms == o.HasSuperTerms && HasInstanceTerms == o.HasInstanceTerms && HasTypeTerms == o.HasTypeTerms && HasAttributeTerms == o.HasAttributeTerms && HasSynonymTerms == o.HasSynonymTerms )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Get hash code.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetHashCode()
		{
			// Each flag owns its own bit, so the hash is a distinct value from 0 to 63 for each
			// combination; for example, sub terms plus synonyms give 1 + 32 = 33.
			int hashCode = 0;

			if( HasSubTerms )
				hashCode += 1;
			if( HasSuperTerms )
				hashCode += 1 << 1;
			if( HasInstanceTerms )
				hashCode += 1 << 2;
			if( HasTypeTerms )
				hashCode += 1 << 3;
			if( HasAttributeTerms )
				hashCode += 1 << 4;
			if( HasSynonymTerms )
				hashCode += 1 << 5;

			return hashCode;
		}
	}
}
