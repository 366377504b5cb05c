using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration.JsonAdaptor;
using Xunit;

namespace Vaf.Tests.Configuration
{
	public class JsonAdaptorTests
	{
		/// <summary>
		/// Creates a checked-in project object. The title comes from property 0, which the search
		/// test reads back.
		/// </summary>
		private static void AddProject( SampleVault sample, string title, string customer )
		{
			var values = new PropertyValues();
			// Index -1 appends. The collection is 1-based, so the first item added is [1] and the
			// second is [2].
			values.Add( -1, new PropertyValue { PropertyDef = 0 } );
			values[ 1 ].Value.SetValue( MFDataType.MFDatatypeText, title );
			values.Add( -1, new PropertyValue { PropertyDef = sample.Customer.PropertyDef.ID } );
			values[ 2 ].Value.SetValue( MFDataType.MFDatatypeText, customer );
			sample.Vault.ObjectOperations.CreateNewObjectEx( sample.Project.ObjectType.ID, values, null, false, true );
		}

		[Fact]
		public void SearchConditionsWrittenInConfigurationFindTheVaultsObjects()
		{
			var sample = new SampleVault();
			AddProject( sample, "Harbour", "ACME" );
			AddProject( sample, "Bridge", "Globex" );
			// Aliases such as PD.Customer and OT.Project are resolved against the vault by
			// ToApiObject.
			const string json = @"[
				{ ""conditionType"": ""equal"", ""expression"": { ""type"": ""propertyValue"", ""propertyDef"": ""PD.Customer"" },
				  ""typedValue"": { ""dataType"": ""text"", ""value"": { ""text"": ""ACME"" } } },
				{ ""conditionType"": ""equal"", ""expression"": { ""type"": ""statusValue"", ""statusType"": ""objectTypeID"" },
				  ""typedValue"": { ""dataType"": ""lookup"", ""value"": { ""lookup"": { ""item"": { ""objType"": ""OT.Project"" } } } } } ]";

			var conditions = JsonConvert.DeserializeObject<SearchConditionsJA>( json ).ToApiObject( sample.Vault );
			// Search conditions are 1-based too: [1] is the customer condition and [2] is the
			// object type condition.
			Assert.Equal( sample.Customer.PropertyDef.ID, conditions[ 1 ].Expression.DataPropertyValuePropertyDef );
			Assert.Equal( sample.Project.ObjectType.ID, conditions[ 2 ].TypedValue.GetLookupID() );

			// Of the two projects, only Harbour has customer ACME.
			var found = sample.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx( conditions, MFSearchFlags.MFSearchFlagNone, false );
			Assert.Equal( new[] { "Harbour" }, found.Select( o => o.Title ).ToArray() );
		}

		[Fact]
		public void LookupsTakeAListOfIDsOrASingleLookupObject()
		{
			// Lookups accepts a list of IDs or a single lookup object, and the getter gives
			// LookupsJA either way. Numeric IDs resolve without a vault, hence null.
			var list = new JsonValueAdaptor { Lookups = new List<int> { 3, 4 } };
			Assert.Equal( new[] { 3, 4 }, ( (LookupsJA)list.Lookups ).Select( l => l.Item.ResolveID( null ) ).ToArray() );

			var single = new JsonValueAdaptor { Lookups = JObject.Parse( "{\"item\":7}" ) };
			Assert.Equal( 7, ( (LookupsJA)single.Lookups ).Single().Item.ResolveID( null ) );
		}

		[Fact]
		public void AStaticValueSetterGivesTheValueWrittenInConfiguration()
		{
			var setter = JsonConvert.DeserializeObject<SolviVio.Configuration.TypedValueSetter>(
				"{\"Mode\":\"Static\",\"TypedValue\":{\"dataType\":\"integer\",\"value\":{\"integer\":5}}}" );

			// Converts the setter to a TypedValueClass; in Static mode the result is the value
			// written in configuration.
			TypedValueClass value = setter;

			Assert.Equal( SolviVio.Configuration.TypedValueSettingMode.Static, setter.Mode );
			Assert.Equal( MFDataType.MFDatatypeInteger, value.DataType );
			Assert.Equal( 5, value.Value );
		}

		[Fact]
		public void DatesSurviveTheRoundTripThroughConfiguration()
		{
			// DateTimeKind.Utc keeps the comparisons below from shifting by the local offset.
			var when = new DateTime( 2026, 3, 4, 5, 6, 7, DateTimeKind.Utc );

			var timestamp = new TypedValue();
			timestamp.SetValue( MFDataType.MFDatatypeTimestamp, when );
			var back = JsonConvert.DeserializeObject<TypedValueJA>( JsonConvert.SerializeObject( new TypedValueJA( timestamp ) ) ).ToApiObject();
			Assert.Equal( MFDataType.MFDatatypeTimestamp, back.DataType );
			Assert.Equal( when, back.GetValueAsTimestamp().UtcValue );

			var fileTime = new TypedValue();
			fileTime.SetValue( MFDataType.MFDatatypeFILETIME, when.ToFileTimeUtc() );
			var adaptor = new TypedValueJA( fileTime );
			// The FILETIME adaptor exposes a DateTime, which is compared in UTC.
			Assert.Equal( when, ( (DateTime)adaptor.Value ).ToUniversalTime() );
			var fileTimeBack = JsonConvert.DeserializeObject<TypedValueJA>( JsonConvert.SerializeObject( adaptor ) ).ToApiObject();
			Assert.Equal( MFDataType.MFDatatypeFILETIME, fileTimeBack.DataType );
			// Written back as FILETIME, the value is the Int64 count of the same instant.
			Assert.Equal( when.ToFileTimeUtc(), Convert.ToInt64( fileTimeBack.Value ) );
		}
	}
}
