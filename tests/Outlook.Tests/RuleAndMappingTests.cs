using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Host.Vaf;
using CyviRel.NewOutlook.VaultApplication.Configuration.EmailPropertyMappings;
using CyviRel.NewOutlook.VaultApplication.Data;
using CyviRel.NewOutlook.VaultApplication.Data.EmailPropertyMappings;
using MFilesAPI;
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using SolviVio.Common;
using SolviVio.Configuration;
using Xunit;
using JsonPropertyValue = CyviRel.NewOutlook.VaultApplication.JsonTypes.PropertyValue;

namespace Outlook.Tests
{
	/// <summary>
	/// The application's own rules that do not wait for the licence: how folder rules are checked
	/// when made and when read back from storage, and how a mail's fields fill the properties.
	/// </summary>
	public class RuleAndMappingTests
	{
		/// <summary>
		/// Any GUID string passes the subscription check. The stored rule also needs a user ID
		/// other than 0.
		/// </summary>
		private const string Subscription = "5f1c3a4e-0b7d-4c2e-9a8f-1d2e3f4a5b6c";

		[Fact]
		public void FolderRules_AreCheckedWhenMadeAndAgainWhenReadBackFromStorage()
		{
			var values = new JsonPropertyValue[ 0 ];
			// A subscription ID that is not a GUID is refused when the rule is made, and a stored
			// rule refuses user ID 0.
			Assert.Throws<ArgumentException>( () => new RuleDefinition( values, 1, false, "not a subscription" ) );
			Assert.Throws<ArgumentException>( () => new StoredRuleDefinition( new RuleDefinition( values, 1, false, Subscription ), 0 ) );

			var stored = JsonConvert.SerializeObject( new StoredRuleDefinition( new RuleDefinition( values, 1, true, Subscription ), 7 ) );
			var read = JsonConvert.DeserializeObject<StoredRuleDefinition>( stored );
			Assert.Equal( ( 7, Subscription, true ), ( read.MfilesUserId, read.SubscriptionId, read.SaveAttachments ) );
			// Reading back runs the same checks, so a stored rule edited to user 0 fails on load.
			// The Replace depends on Json.NET's default compact output; with spaces after the
			// colon it would match nothing and nothing would throw.
			Assert.ThrowsAny<Exception>( () => JsonConvert.DeserializeObject<StoredRuleDefinition>( stored.Replace( "\"MfilesUserId\":7", "\"MfilesUserId\":0" ) ) );
		}

		[Fact]
		public void EmailPropertyMapping_FillsTheMappedPropertiesFromTheMail_AndListsThemForTheAddIn()
		{
			var vault = VafServer.CreateVault();
			// Each name gets a distinct ID of 2000 + length × 10 + first character code. For
			// example, "To" gives 2000 + 20 + 84 = 2104 and "Cc" gives 2000 + 20 + 67 = 2087.
			var ids = new[] { "To", "From", "Cc", "Subject", "Importance" }.Select( name => vault.PropertyDefOperations.AddPropertyDefAdmin(
				new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = 2000 + name.Length * 10 + name[ 0 ], Name = name, DataType = MFDataType.MFDatatypeMultiLineText } } ).PropertyDef.ID ).ToArray();
			var mapping = new EmailPropertyMapping
			{
				ToField = new MFIdentifier( ids[ 0 ] ),
				FromField = new MFIdentifier( ids[ 1 ] ),
				CcField = new MFIdentifier( ids[ 2 ] ),
				SubjectField = new MFIdentifier( ids[ 3 ] ),
				ImportanceField = new MFIdentifier( ids[ 4 ] )
			};
			var message = new Message
			{
				ToRecipients = new List<Recipient> { Recipient( "anna@contoso.example" ), Recipient( "bob@fabrikam.example" ) },
				From = Recipient( "carol@contoso.example" ),
				CcRecipients = new List<Recipient>(),
				Subject = "Quarterly report",
				Importance = Importance.High
			};
			var builder = new MFPropertyValuesBuilder( vault );

			mapping.BuildPropertyValues( builder, message );

			var values = builder.Values.Cast<PropertyValue>().ToDictionary( v => v.PropertyDef, v => v.Value.DisplayValue );
			// Recipients are joined with ";" and no spaces, in list order.
			Assert.Equal( "anna@contoso.example;bob@fabrikam.example", values[ ids[ 0 ] ] );
			Assert.Equal( "carol@contoso.example", values[ ids[ 1 ] ] );
			// An empty Cc list sets no value at all, not an empty one.
			Assert.False( values.ContainsKey( ids[ 2 ] ) );
			Assert.Equal( "Quarterly report", values[ ids[ 3 ] ] );
			Assert.Equal( "High", values[ ids[ 4 ] ] );
			// The definitions are listed for the add-in in this fixed field order.
			Assert.Equal( new[] { FieldType.To, FieldType.From, FieldType.Cc, FieldType.Subject, FieldType.Importance },
				mapping.CollectPropertyDefinitions().Select( m => m.FieldType ).ToArray() );
		}

		private static Recipient Recipient( string address ) => new Recipient { EmailAddress = new EmailAddress { Address = address } };
	}
}
