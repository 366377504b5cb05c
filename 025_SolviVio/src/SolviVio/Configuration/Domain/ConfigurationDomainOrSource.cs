using SolviVio.Configuration.Interfaces.Domain;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolviVio.Configuration.Domain
{

	/// <summary>
	/// Name value storage for either a value or value source.
	/// </summary>
	[JsonConverter(typeof(ValueOrValueSourceJsonConverter))]
	[Serializable]
	[System.Runtime.Serialization.DataContract]
	public class ConfigurationDomainOrSource
		: ValueOrValueSource<ConfigurationDomain>
	{

		/// <summary>
		/// Special handling for converting a <see cref="ConfigurationDomain"/> to
		/// the internally used <see cref="ValueOrValueSource{T}"/> type when necessary.
		/// </summary>
		/// <param name="domain">The value to be converted.</param>
		/// <returns>The converted <see cref="ValueOrValueSource{T}"/>.</returns>
		public static implicit operator ConfigurationDomainOrSource( ConfigurationDomain domain )
		{
			// Lets a ConfigurationDomain be passed wherever a ConfigurationDomainOrSource is
			// expected, stored as an inline value.
			return new ConfigurationDomainOrSource() { TypedValue = domain };
		}
		/// <summary>
		/// Special handling for converting a <see cref="SourceDefinition"/>
		/// to the internally used <see cref="ValueOrValueSource{T}"/> type when necessary.
		/// </summary>
		/// <param name="sourceDef">The value to be converted.</param>
		/// <returns>The converted <see cref="ValueOrValueSource{T}"/>.</returns>
		public static implicit operator ConfigurationDomainOrSource( SourceDefinition sourceDef )
		{
			// Stores only a reference; TypedValue is left unset.
			return new ConfigurationDomainOrSource() { Source = sourceDef };
		}
		/// <summary>
		/// Special handling for converting a <see cref="Source"/>
		/// to the internally used <see cref="ValueOrValueSource{T}"/> type when necessary.
		/// </summary>
		/// <param name="source">The value to be converted.</param>
		/// <returns>The converted <see cref="ValueOrValueSource{T}"/>.</returns>
		public static implicit operator ConfigurationDomainOrSource( Source source )
		{
			// A bare Source is wrapped in a SourceDefinition first, to match the shape that the
			// SourceDefinition conversion produces.
			return new ConfigurationDomainOrSource() { Source = new SourceDefinition() { Source = source } };
		}
	}
	/// <summary>
	/// Name value storage for either a value or value source.
	/// </summary>
	[JsonConverter(typeof(ValueOrValueSourceJsonConverter))]
	[Serializable]
	[System.Runtime.Serialization.DataContract]
	public class ConfigurationDomainsOrSource
		: ValueOrValueSource<List<ConfigurationDomainOrSource>>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ConfigurationDomainsOrSource()
		{
			// TypedValue starts as an empty list, so a new instance is an inline value rather than
			// a source reference.
			this.TypedValue = new List<ConfigurationDomainOrSource>();
		}
		/// <summary>
		/// Add an available domain to this folder.
		/// </summary>
		/// <param name="domain"></param>
		public void Add( ConfigurationDomain domain )
		{
			// Each overload normalizes its argument down to ConfigurationDomainOrSource before
			// appending.
			Add( new ConfigurationDomainOrSource() { TypedValue = domain } );
		}

		/// <summary>
		/// Adds a source domain.
		/// </summary>
		/// <param name="source"></param>
		public void Add( Source source )
		{
			Add( new SourceDefinition() { Source = source } );
		}

		/// <summary>
		/// Adds a source domain.
		/// </summary>
		/// <param name="sourceDef"></param>
		public void Add( SourceDefinition sourceDef )
		{
			Add( new ConfigurationDomainOrSource() { Source = sourceDef } );
		}

		/// <summary>
		/// Adds a domain (either a direct value or by reference)
		/// </summary>
		/// <param name="domainOrSource"></param>
		public void Add( ConfigurationDomainOrSource domainOrSource )
		{
			// TypedValue can be null again after deserialization or after assigning Source, so the
			// list is recreated here when needed.
			if ( this.TypedValue == null )
			{
				this.TypedValue = new List<ConfigurationDomainOrSource>();
			}

			// Items are appended in call order. Duplicates are not checked.
			this.TypedValue.Add( domainOrSource );
		}
	}

}
