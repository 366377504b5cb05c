using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Services.Protocols;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalObjectTypes;
using CyviRel.Host.Extensibility;
using CyviRel.JALMETRA.Salesforce;
using CyviRel.JALMETRA.Salesforce.SalesforcePartner;
using MFilesAPI;
using Newtonsoft.Json;
using Xunit;

namespace DataSources.Tests
{
	/// <summary>
	/// The CRM data source as the server drives it: its licensed application refuses to run
	/// without a licence; behind that check the server opens connections of the data source with
	/// the stored credentials, refreshes value lists and writes vault changes to the CRM
	/// organisation (in memory, reached through the SOAP proxy stand-in).
	/// </summary>
	public class CrmDataSourceTests : IDisposable
	{
		/// <summary>
		/// This folder is created only if the application uses it, hence the existence check in
		/// Dispose.
		/// </summary>
		private readonly string root = Path.Combine( Path.GetTempPath(), "ds-tests-" + Guid.NewGuid().ToString( "N" ) );
		/// <summary>
		/// A host unique to this instance, so organisations registered by different tests never
		/// share a host.
		/// </summary>
		private readonly string host = "t" + Guid.NewGuid().ToString( "N" ).Substring( 0, 12 ) + ".my.salesforce.com";
		private readonly Vault vault = HostVault.Create();
		private readonly CrmOrganization crm;
		private readonly string alpha, beta, gamma;

		/// <summary>
		/// Every access builds a fresh operation context on the same vault.
		/// </summary>
		private IOperationContext Operation => new HostOperationContext( this.vault );

		public CrmDataSourceTests()
		{
			// Register makes the organisation reachable by host. Dispose unregisters it.
			this.crm = CrmOrganization.FromJson( @"{
				'loginHosts': [ '" + this.host + @"' ], 'instanceHost': '" + this.host + @"',
				'users': [ { 'username': 'sync@acme.example', 'password': 'Secret1', 'token': 'TOKEN42' } ],
				'objects': [ { 'name': 'Account', 'keyPrefix': '001', 'fields': [
					{ 'name': 'Name', 'type': 'string', 'required': true },
					{ 'name': 'Industry', 'type': 'picklist', 'picklistValues': [ 'Banking', 'Energy', 'Retail' ] },
					{ 'name': 'Services', 'type': 'multipicklist', 'picklistValues': [ 'Audit', 'Hosting' ] },
					{ 'name': 'AnnualRevenue', 'type': 'currency' },
					{ 'name': 'Description', 'type': 'textarea' } ] } ] }" ).Register();
			// Records are last changed 20 days, 10 days and 30 minutes ago. The quick-refresh
			// windows below are chosen around these ages.
			this.alpha = this.crm.Insert( "Account", new Dictionary<string, string> { { "Name", "Alpha Oy" }, { "Industry", "Energy" }, { "AnnualRevenue", "1200000.0" } }, DateTime.UtcNow.AddDays( -20 ) );
			this.beta = this.crm.Insert( "Account", new Dictionary<string, string> { { "Name", "Beta Bank" }, { "Industry", "Banking" } }, DateTime.UtcNow.AddDays( -10 ) );
			this.gamma = this.crm.Insert( "Account", new Dictionary<string, string> { { "Name", "Gamma Retail" }, { "Industry", "Retail" } }, DateTime.UtcNow.AddMinutes( -30 ) );
		}

		public void Dispose()
		{
			CrmOrganization.Unregister( this.crm );
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		private VaultApplication Load( string licence = null )
		{
			// The application type is found by name and built through its non-public constructor.
			var type = typeof( DataSource ).Assembly.GetType( "CyviRel.JALMETRA.Salesforce.Application" );
			var app = (VaultApplication)Activator.CreateInstance( type, true );
			app.Initialize( this.Operation, new HostApplicationContext( this.vault, Guid.NewGuid(), type.Name, licence, this.root ) );
			return app;
		}

		/// <summary>The data source behind the licence check, as the application's CreateServices makes it.</summary>
		private DataSource Source() => new DataSource( this.Operation, Load() );

		private ExternalObjectTypeConfiguration<ConfigurationRoot> Config( object custom = null, bool insert = false ) =>
			JsonConvert.DeserializeObject<ExternalObjectTypeConfiguration<ConfigurationRoot>>( JsonConvert.SerializeObject( new
			{
				declaration = new { enabled = true, displayName = "Accounts", valueList = 100 },
				customConfiguration = custom ?? new { objectType = "Account", columnsToFetch = new[] { "Id", "Name", "Industry", "AnnualRevenue" }, token = "TOKEN42", allowDelete = true,
					myDomain = new { myDomainUrl = "https://" + this.host } },
				columnMapping = new object[] { new { sourceColumnName = "Id", valueListMappingType = 2 }, new { sourceColumnName = "Name", valueListMappingType = 4, insert, update = true } }
			} ) );

		/// <summary>
		/// Later tests pass these parameters by position. Columns replace the default list only
		/// when some are given.
		/// </summary>
		private static object Custom( string host, string filter = null, string picklist = null, bool skipConflicts = false, int batch = 1000, params string[] columns ) => new
		{
			objectType = "Account", columnsToFetch = columns.Length > 0 ? columns : new[] { "Id", "Name", "Industry", "AnnualRevenue" }, token = "TOKEN42", allowDelete = true,
			includeFilter = filter, picklist, skipConflicts, queryBatchSize = batch, myDomain = new { myDomainUrl = "https://" + host }
		};

		private static AuthenticationData Credentials( string password = "Secret1" ) =>
			new AuthenticationData( ConfigurationRoot.AuthenticationProviderName, new AuthenticationProperties( new Dictionary<string, string> { { "username", "sync@acme.example" }, { "password", password } } ) );

		private IExternalObjectTypeConnection Open( object custom = null, bool insert = false )
		{
			var connection = Source().OpenConnection( Config( custom, insert ), CancellationToken.None, Credentials() );
			// This must run before any items are read.
			connection.PrepareForDataRetrieval();
			return connection;
		}

		private static List<DataItem> Items( IExternalObjectTypeConnection connection )
		{
			var items = connection.GetFirstItems( 1000, out var more );
			while( more )
				items.AddRange( connection.GetMoreItems( 1000, out more ) );
			return items;
		}

		private static ColumnValue Column( IExternalObjectTypeConnection connection, string name, object value ) =>
			new ColumnValue { Definition = connection.GetAvailableColumns().First( c => c.Name == name ), Value = value };

		[Theory]
		[InlineData( null )]
		[InlineData( "" )]
		[InlineData( "{\"LicenseStatus\":2,\"IsValid\":true}" )]
		public void WithoutAValidLicenceTheApplicationRunsNoDataSource( string licence )
		{
			var app = Load( licence );

			// Services may hold null entries, so only non-null ones are counted.
			Assert.Empty( app.Services.Where( s => s != null ) );
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, ( (ILicensedApplication)app ).GetApplicationLicenseStatus() );
		}

		[Fact]
		public void ARefreshReadsTheCrmObjectsFieldsAsColumnsAndItsRecordsAsItems()
		{
			using( var connection = Open() )
			{
				// Ordinals start at 1 in columnsToFetch order. The currency field becomes Double,
				// the rest text.
				Assert.Equal( new[] { "1 Id DefaultText", "2 Name DefaultText", "3 Industry DefaultText", "4 AnnualRevenue Double" },
					connection.GetAvailableColumns().Select( c => $"{c.Ordinal} {c.Name} {c.Type}" ) );
				var items = Items( connection );

				Assert.Equal( new[] { "Alpha Oy", "Beta Bank", "Gamma Retail" }, items.Select( i => i.GetValue( 2 ) ) );
				Assert.Equal( this.alpha, items[ 0 ].GetValue( 1 ) );
				Assert.Equal( 1200000.0, items[ 0 ].GetValue( 4 ) );
				// An unset currency value is null, not zero.
				Assert.Null( items[ 1 ].GetValue( 4 ) );
				Assert.False( connection.IsPartialResultSet() );
				// 1 is the ordinal of the Id column.
				Assert.Equal( "Beta Bank", connection.GetOneItem( 1, this.beta ).GetValue( 2 ) );
			}
		}

		[Fact]
		public void AQuickRefreshReadsOnlyRecentChangesAndReportsDeletedRecords()
		{
			using( var connection = Open() )
			{
				// With no time given, the change counts as made now.
				this.crm.Change( this.beta, new Dictionary<string, string> { { "Name", "Beta Bank Plc" } } );
				// A second connection deletes alpha, so this one sees alpha only as a deleted
				// record.
				Open().DeleteItem( new ColumnValue { Definition = new ColumnDefinition { Name = "Id" }, Value = this.alpha } );
				// With a start one hour back and no end, only the changed beta and the
				// 30-minute-old gamma fall inside.
				connection.SetTimestampRangeToRetrieve( true, DateTime.UtcNow.AddHours( -1 ), false, DateTime.MinValue );

				Assert.Equal( new[] { "Beta Bank Plc", "Gamma Retail" }, Items( connection ).Select( i => i.GetValue( 2 ) ).OrderBy( n => n ) );
				// A partial result set means records missing from it are not taken as deleted.
				Assert.True( connection.IsPartialResultSet() );
				Assert.Equal( new[] { this.alpha }, connection.GetDeletedItems( out var more ) );
				Assert.True( this.crm.Calls[ "retrieve" ] > 0 );
				// Changed records are read by id, not by a query.
				Assert.False( this.crm.Calls.ContainsKey( "query" ) );
			}
		}

		[Fact]
		public void AStartOlderThanTheCrmKeepsChangesForReadsAllRecords()
		{
			using( var connection = Open() )
			{
				// The start is older than the CRM keeps changes for, so all records are read with
				// no change lookup.
				connection.SetTimestampRangeToRetrieve( true, DateTime.UtcNow.AddDays( -40 ), false, DateTime.MinValue );

				Assert.Equal( 3, Items( connection ).Count );
				Assert.False( connection.IsPartialResultSet() );
				Assert.False( this.crm.Calls.ContainsKey( "getUpdated" ) );
			}
		}

		[Fact]
		public void TooManyChangedRecordsForOneCallAreReadByHalvingTheTimeRange()
		{
			// Each change lookup returns at most one id. Alpha and gamma both changed within the
			// hour, so the window is split: one call for the hour, then one for each half.
			this.crm.IdLimit = 1;
			this.crm.Change( this.alpha, new Dictionary<string, string>(), DateTime.UtcNow.AddMinutes( -50 ) );
			using( var connection = Open() )
			{
				connection.SetTimestampRangeToRetrieve( true, DateTime.UtcNow.AddHours( -1 ), false, DateTime.MinValue );

				Assert.Equal( new[] { "Alpha Oy", "Gamma Retail" }, Items( connection ).Select( i => i.GetValue( 2 ) ).OrderBy( n => n ) );
				Assert.True( this.crm.Calls[ "getUpdated" ] >= 3 );
			}
		}

		[Fact]
		public void ALargeResultIsReadInBatchesOfTheConfiguredSize()
		{
			// A batch of 2 means three records take one query plus one queryMore.
			using( var connection = Open( Custom( this.host, batch: 2 ) ) )
			{
				Assert.Equal( 3, Items( connection ).Count );
				// Each query of three records takes one more call for its second batch.
				Assert.Equal( this.crm.Calls[ "query" ], this.crm.Calls[ "queryMore" ] );
			}
		}

		[Fact]
		public void FiltersKeepIncludedAndDropExcludedRecords()
		{
			using( var connection = Open( new { objectType = "Account", columnsToFetch = new[] { "Id", "Name" }, token = "TOKEN42", includeFilter = "AnnualRevenue > 1000, Industry != 'Retail'",
				excludeFilter = "Name = 'Beta Bank'", myDomain = new { myDomainUrl = "https://" + this.host } } ) )
				Assert.Equal( new[] { "Alpha Oy" }, Items( connection ).Select( i => i.GetValue( 2 ) ) );

			// Excluded records are reported as deleted, so the vault drops them.
			using( var connection = Open( new { objectType = "Account", columnsToFetch = new[] { "Id", "Name" }, token = "TOKEN42", excludeFilter = "Industry = 'Retail'",
				myDomain = new { myDomainUrl = "https://" + this.host } } ) )
			{
				connection.SetTimestampRangeToRetrieve( true, DateTime.UtcNow.AddHours( -1 ), false, DateTime.MinValue );
				Assert.Empty( Items( connection ) );
				// Gamma changed within the window and matches the exclude, so it is reported as
				// deleted.
				Assert.Equal( new[] { this.gamma }, connection.GetDeletedItems( out var more ) );
			}

			// A condition the filter cannot read is refused.
			using( var connection = Open( Custom( this.host, filter: "Name ~ 'Alpha'" ) ) )
				Assert.Throws<ApplicationException>( () => Items( connection ) );
		}

		[Fact]
		public void ARecordMatchingAnyOneOfSeveralExcludesIsReportedAsDeleted()
		{
			// Touching beta brings it into the quick-refresh window.
			this.crm.Change( this.beta, new Dictionary<string, string>() );
			using( var connection = Open( new { objectType = "Account", columnsToFetch = new[] { "Id", "Name" }, token = "TOKEN42", excludeFilter = "Industry = 'Retail', Name = 'Beta Bank'",
				myDomain = new { myDomainUrl = "https://" + this.host } } ) )
			{
				connection.SetTimestampRangeToRetrieve( true, DateTime.UtcNow.AddHours( -1 ), false, DateTime.MinValue );
				Assert.Empty( Items( connection ) );
				// Matching either exclude condition is enough.
				Assert.Equal( new[] { this.beta, this.gamma }.OrderBy( id => id ), connection.GetDeletedItems( out var more ).OrderBy( id => id ) );
			}
		}

		[Fact]
		public void VaultChangesAreInsertedUpdatedAndDeletedInTheCrm()
		{
			using( var connection = Open( insert: true ) )
			{
				Assert.True( connection.CanInsert() && connection.CanUpdate() && connection.CanDelete() );
				// A null value is accepted. The double is written as "2500000.0".
				var id = connection.InsertItem( new List<ColumnValue> { Column( connection, "Name", "Delta Energy" ), Column( connection, "AnnualRevenue", 2500000.0 ), Column( connection, "Industry", null ) } );
				Assert.Equal( "Delta Energy", this.crm.Value( id, "Name" ) );
				Assert.Equal( "2500000.0", this.crm.Value( id, "AnnualRevenue" ) );

				// The last list holds the values as last read, and these are checked against the
				// CRM for conflicts.
				connection.UpdateItem( this.beta, new List<ColumnValue> { Column( connection, "Name", "Beta Group" ) }, new List<ColumnValue> { Column( connection, "Name", "Beta Bank" ) } );
				Assert.Equal( "Beta Group", this.crm.Value( this.beta, "Name" ) );

				connection.DeleteItem( Column( connection, "Id", this.gamma ) );
				// Deleting a record that is already gone counts as done.
				connection.DeleteItem( Column( connection, "Id", this.gamma ) );
				Assert.DoesNotContain( this.gamma, this.crm.Ids( "Account" ) );
			}
		}

		[Fact]
		public void AnUpdateOfARecordChangedInTheCrmMeanwhileIsRefusedUnlessConflictsAreIgnored()
		{
			// The CRM name no longer matches the "last read" value given below.
			this.crm.Change( this.beta, new Dictionary<string, string> { { "Name", "Beta Holding" } } );
			using( var connection = Open() )
			{
				var e = Assert.Throws<Exception>( () => connection.UpdateItem( this.beta,
					new List<ColumnValue> { Column( connection, "Name", "Beta Group" ) }, new List<ColumnValue> { Column( connection, "Name", "Beta Bank" ) } ) );
				Assert.Contains( "changed since it was last read", e.Message );
				Assert.Equal( "Beta Holding", this.crm.Value( this.beta, "Name" ) );
			}
			// The fourth argument, skipConflicts, writes over the newer CRM value.
			using( var connection = Open( Custom( this.host, skipConflicts: true ) ) )
			{
				connection.UpdateItem( this.beta, new List<ColumnValue> { Column( connection, "Name", "Beta Group" ) }, new List<ColumnValue> { Column( connection, "Name", "Beta Bank" ) } );
				Assert.Equal( "Beta Group", this.crm.Value( this.beta, "Name" ) );
			}
		}

		[Fact]
		public void ValuesBeyondTheCrmsLimitsAreRefusedBeforeTheyAreSent()
		{
			// Conflicts are skipped here, so only the limit checks can refuse.
			using( var connection = Open( Custom( this.host, null, null, true, 1000, "Id", "Name", "AnnualRevenue", "Description" ) ) )
			{
				// 2e12 is beyond what the currency field takes, and 3501 characters is beyond what
				// the text area takes.
				var e = Assert.Throws<ApplicationException>( () => connection.UpdateItem( this.alpha, new List<ColumnValue> { Column( connection, "AnnualRevenue", 2e12 ) }, new List<ColumnValue>() ) );
				Assert.Contains( "AnnualRevenue", e.Message );
				e = Assert.Throws<ApplicationException>( () => connection.UpdateItem( this.alpha, new List<ColumnValue> { Column( connection, "Description", new string( 'x', 3501 ) ) }, new List<ColumnValue>() ) );
				Assert.Contains( "Description", e.Message );
				// Both refusals happen before any update call.
				Assert.False( this.crm.Calls.ContainsKey( "update" ) );
			}
		}

		[Fact]
		public void APicklistServesItsValuesAsAValueListAndTakesNoWrites()
		{
			using( var connection = Open( Custom( this.host, picklist: "Industry" ) ) )
			{
				// Picklist values come in CRM order as the single column.
				Assert.Equal( new[] { "Banking", "Energy", "Retail" }, Items( connection ).Select( i => i.GetValue( 1 ) ) );
				Assert.False( connection.CanInsert() || connection.CanUpdate() );
				Assert.Throws<InvalidOperationException>( () => connection.UpdateItem( this.alpha, new List<ColumnValue>(), new List<ColumnValue>() ) );
			}
		}

		[Fact]
		public void AMultiPicklistValueGivesOneItemPerValue()
		{
			// A multi-picklist value separated by ";" gives one item per entry.
			this.crm.Change( this.alpha, new Dictionary<string, string> { { "Services", "Audit;Hosting" } } );
			using( var connection = Open( Custom( this.host, "Name = 'Alpha Oy'", null, false, 1000, "Id", "Services" ) ) )
				Assert.Equal( new[] { "Audit", "Hosting" }, Items( connection ).Select( i => i.GetValue( 2 ) ) );
		}

		[Fact]
		public void ThePickListOfAValueListConfigurationMayNotBeInserted()
		{
			var source = Source();
			var config = Config( Custom( this.host, picklist: "Industry" ), insert: true );
			( (IExtensionMethodTarget)source ).ExecuteExtensionMethod( this.Operation, "accounts", "AddConfiguration", "{}" );

			var findings = source.RunCustomValidation( this.Operation, "accounts", config ).ToList();

			Assert.Contains( findings, f => f.Type == SolviVio.Configuration.ValidationFindingType.Error && f.Reference == "Target Object Type" && f.Description.Contains( "picklist" ) );
		}

		[Fact]
		public void SignInNeedsStoredCredentialsAndThePasswordWithTheSecurityToken()
		{
			var source = Source();
			var withoutPassword = new AuthenticationData( ConfigurationRoot.AuthenticationProviderName, new AuthenticationProperties( new Dictionary<string, string> { { "username", "sync@acme.example" } } ) );
			// A missing password fails before any sign-in.
			var e = Assert.Throws<Exception>( () => source.OpenConnection( Config(), CancellationToken.None, withoutPassword ) );
			Assert.Contains( "isn't authenticated", e.Message );

			// The configured token is appended to the password, so a password already ending with
			// it fails the sign-in.
			var fault = Assert.Throws<SoapException>( () => source.OpenConnection( Config(), CancellationToken.None, Credentials( "Secret1TOKEN42" ) ) );
			Assert.Equal( "INVALID_LOGIN", fault.Code.Name );
		}

		[Fact]
		public void AnOlderObjectTypeConnectionStringIsUpgradedWithColumnTypesReadFromTheCrm()
		{
			var app = Load();
			var source = new DataSource( this.Operation, app );
			// The upgrade signs in through the standard login host, so that host is added and the
			// organisation registered again.
			this.crm.LoginHosts.Add( "login.salesforce.com" );
			this.crm.Register();
			var legacy = new ObjTypeAdmin
			{
				ObjectType = new ObjType { NameSingular = "Account", NamePlural = "Accounts", RealObjectType = false, External = true },
				ConnectionString = "Service=" + source.Guid.ToString( "B" ) + ";username=sync@acme.example;password=Secret1;token=TOKEN42",
				SelectStatement = "type=Account;columns=Id,AnnualRevenue;includefilter=Industry = 'Energy'"
			};
			legacy.ColumnMappings.Add( -1, new ObjTypeColumnMapping { SourceField = "AnnualRevenue", Ordinal = 2, TargetPropertyDef = 0 } );
			var admin = this.vault.ValueListOperations.AddValueListAdmin( legacy );

			( (IExtensionMethodTarget)source ).ExecuteExtensionMethod( this.Operation, "legacy", "AddConfiguration", JsonConvert.SerializeObject( new { ot = admin.ObjectType.ID.ToString() } ) );

			var config = app.ConfigurationManager.LoadConfiguration<ExternalObjectTypeConfiguration<ConfigurationRoot>>( this.Operation, source, "legacy" );
			Assert.Equal( "Account", config.CustomConfiguration.ObjectType );
			Assert.Equal( new[] { "Id", "AnnualRevenue" }, config.CustomConfiguration.ColumnsToFetch );
			Assert.Equal( "Industry = 'Energy'", config.CustomConfiguration.IncludeFilter );
			Assert.Equal( "TOKEN42", config.CustomConfiguration.Token );
			// The CRM reports the field as currency, which maps to a floating-point column.
			Assert.Equal( (int)ColumnType.FloatingPointNumber, config.ColumnMapping.Single( m => m.SourceColumnName == "AnnualRevenue" ).SourceType );
		}

		[Fact]
		public void TheTimeZoneOptionsStartWithTheServersOwnZone()
		{
			var options = new TimeZoneAttribute().GetOptions( null ).ToList();

			Assert.Equal( TimeZoneInfo.Local.Id, options[ 0 ].Value );
			// Every system zone is listed, plus the server's own zone placed first.
			Assert.Equal( TimeZoneInfo.GetSystemTimeZones().Count + 1, options.Count );
		}
	}
}
