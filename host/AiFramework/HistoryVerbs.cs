using System;
using System.Linq;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Host.Extensibility;
using CyviRel.IntelligenceServices.Libs;
using MFilesAPI;

namespace CyviRel.Host.AiFramework
{
	/// <summary>
	/// History extractor (038): the user saves documents, and an intelligence service asks for
	/// suggestions from the user's own history for a new document.
	/// </summary>
	static class HistoryVerbs
	{
		/// <summary>The request the server hands to an intelligence service for a new document.</summary>
		class NewDocumentRequest : MetadataRequest
		{
			/// <summary>
			/// Only the existing property values are passed; the other two base arguments are null.
			/// </summary>
			public NewDocumentRequest( PropertyValues existing ) : base( existing, null, null ) { }
		}

		static Vault Vault => ExtensibilityVerbs.Vault;

		[Verb( "history-save", "the signed-in user saves a document: CLASS DAYS-AGO PROPERTY=VALUE (text properties, made when missing)" )]
		static void Save( string[] args )
		{
			// The pair is taken from the raw text, starting at the third argument, so its value
			// may contain spaces. Splitting stops at the first '='; with no '=', pair[ 1 ] throws.
			var pair = Program.Rest.Substring( Program.Rest.IndexOf( args[ 2 ], StringComparison.Ordinal ) ).Split( new[] { '=' }, 2 );
			// A DAYS-AGO of "3" gives a moment three days before now. It is used for both the
			// created and the last-modified timestamps.
			var when = DateTime.Now.AddDays( -int.Parse( args[ 1 ] ) );
			var props = new PropertyValues();
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, ClassId( args[ 0 ] ) ) );
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, pair[ 1 ] + " " + args[ 0 ] ) );
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, MFDataType.MFDatatypeTimestamp, when ) );
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, when ) );
			// The current user is set as the creator, so the document counts in that user's
			// history.
			props.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, Vault.CurrentLoggedInUserID ) );
			props.Add( -1, Value( PropertyId( pair[ 0 ] ), MFDataType.MFDatatypeText, pair[ 1 ] ) );
			var saved = Vault.ObjectOperations.CreateNewObjectEx( 0, props, null, false, true );
			Console.WriteLine( $"saved {saved.ObjVer} \"{saved.VersionData.Title}\" created {when:yyyy-MM-dd}" );
		}

		[Verb( "history-suggest", "suggest values of a property for a new document from the user's history: PROPERTY CLASS [MIN-FREQUENCY] [MAX-AGE-DAYS]" )]
		static void Suggest( string[] args )
		{
			var existing = new PropertyValues();
			existing.Add( -1, Value( (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, ClassId( args[ 1 ] ) ) );
			// MIN-FREQUENCY defaults to 2 and MAX-AGE-DAYS to 365. The arguments are positional,
			// so giving a maximum age requires giving a frequency too.
			var configuration = new HistoryExtractorLibConfiguration( true, args.Length > 2 ? int.Parse( args[ 2 ] ) : 2,
				HistoryExtractorLibConfiguration.SortKey.CreatedDate, true,
				HistoryExtractorLibConfiguration.ClassRestrictionPolicy.SameClassOnly, args.Length > 3 ? int.Parse( args[ 3 ] ) : 365 );
			var suggestions = new HistoryExtractor( new LoggableDashboardMessageData() )
				.GetUserHistorySuggestions( new NewDocumentRequest( existing ), Vault, PropertyId( args[ 0 ] ), configuration );
			foreach( var s in suggestions )
				Console.WriteLine( $"{s.GetStringValue()}: used {s.Frequency} times, last {s.RecencyDate:yyyy-MM-dd}, confidence {s.Confidence:0.00}" );
			if( suggestions.Count == 0 )
				Console.WriteLine( "no suggestions" );
		}

		static PropertyValue Value( int propertyDef, MFDataType type, object value )
		{
			var pv = new PropertyValue { PropertyDef = propertyDef };
			pv.Value.SetValue( type, value );
			return pv;
		}

		/// <summary>
		/// The first class with exactly this name is used. If none exists, a class is created with
		/// it.
		/// </summary>
		static int ClassId( string name ) =>
			Vault.ClassOperations.GetAllObjectClasses().Cast<ObjectClass>().FirstOrDefault( c => c.Name == name )?.ID
			?? Vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = name } ).ID;

		/// <summary>
		/// A missing property is created as a text property.
		/// </summary>
		static int PropertyId( string name ) =>
			Vault.PropertyDefOperations.GetPropertyDefs().Cast<PropertyDef>().FirstOrDefault( p => p.Name == name )?.ID
			?? Vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { Name = name, DataType = MFDataType.MFDatatypeText } } ).PropertyDef.ID;
	}
}
